using UnityEngine;
using Riptide;
using System.Collections;

namespace Riptide.Demos.Steam.PlayerHosted
{
    /// <summary>
    /// Place this in your scene. When a server/host is running,
    /// it will spawn the specified prefab automatically via NetworkSpawnServer.
    /// </summary>
    public class SpawnOnServerWhenReady : MonoBehaviour
    {
        [Header("What to spawn")]
        public ushort prefabId = 500;          // registry ID to spawn

        [Header("Where/How")]
        public bool useRandomYaw = false;
        public float extraDelayAfterReady = 0f;  // optional manual delay

        [Header("Polling")]
        public float checkInterval = 0.1f;

        bool _spawned;
        Coroutine _waitRoutine;

        void OnEnable()
        {
            if (!_spawned)
                _waitRoutine = StartCoroutine(WaitAndSpawn());
        }

        void OnDisable()
        {
            if (_waitRoutine != null) StopCoroutine(_waitRoutine);
            _waitRoutine = null;
        }

        /// <summary>
        /// Polls until the server is running and the spawn system is enabled, then spawns once.
        /// </summary>
        IEnumerator WaitAndSpawn()
        {
            // Wait until the server says the spawn system is up
            while (!IsServerRunning() || !NetworkSpawnServer.IsReady)
                yield return new WaitForSeconds(checkInterval <= 0 ? 0.1f : checkInterval);

            if (extraDelayAfterReady > 0f)
                yield return new WaitForSeconds(extraDelayAfterReady);


            while (NetworkSpawnServer.Instance == null) { yield return null; }


            // Re-checked because a disable and re-enable could overlap runs.
            if (!_spawned)
            {
                Quaternion rot = useRandomYaw
                    ? Quaternion.Euler(0, Random.Range(0f, 360f), 0)
                    : transform.rotation;

                NetworkSpawnServer.Instance.Spawn(prefabId, transform.position, rot);
                _spawned = true;
            }

            _waitRoutine = null;
        }

        bool IsServerRunning()
        {
            return NetworkManager.Singleton != null
                && NetworkManager.Singleton.Server != null
                && NetworkManager.Singleton.Server.IsRunning;
        }
    }
}
