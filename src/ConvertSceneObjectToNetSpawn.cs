/*
 * Replaces a placeholder scene object at Start. On a running server with a spawner, it asks the
 * spawner to create the registered prefab at the placeholder's position and rotation. On every
 * other peer it only removes the placeholder, so the instance that remains comes from the server's
 * spawn.
 */
namespace Riptide.Demos.Steam.PlayerHosted
{
    using UnityEngine;

    /// <summary>
    /// The negative execution order runs this component's Start before components left at the
    /// default order of zero.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class ConvertSceneObjectToNetSpawn : MonoBehaviour
    {
        [Tooltip("Unique prefabId from your NetworkSpawnRegistry (the CLIENT/SERVER pair you want to appear here).")]
        public ushort prefabId;

        [Tooltip("Add a small random yaw at spawn (optional).")]
        public bool randomizeYaw = false;
        [Range(0f, 180f)]
        public float yawRange = 15f;

        [Tooltip("Log a warning if NetworkSpawnServer/Server isn't ready.")]
        public bool warnIfNotServerReady = true;

        private void Start()
        {
            var nm = NetworkManager.Singleton;
            var isServer = nm != null && nm.Server != null && nm.Server.IsRunning;

            if (isServer && NetworkSpawnServer.Instance != null)
            {
                var rot = transform.rotation;

                if (randomizeYaw)
                {
                    float j = Random.Range(-yawRange, yawRange);
                    // Keeps only the yaw and adds the jitter, so pitch and roll are dropped. With
                    // yawRange 15 and a placeholder at yaw 90, the result lies between 75 and 105
                    // degrees.
                    rot = Quaternion.Euler(0f, rot.eulerAngles.y + j, 0f);
                }

                NetworkSpawnServer.Instance.Spawn(prefabId, transform.position, rot);

                Destroy(gameObject); // replaced by networked instance
                return;
            }

            if (warnIfNotServerReady)
            {
                if (nm == null || nm.Server == null || !nm.Server.IsRunning)
                {
                    Debug.Log($"[ConvertSceneObjectToNetSpawn] Not server; placeholder '{name}' removed. " +
                              $"Networked instance will come from the server's spawn.");
                }
            }

            Destroy(gameObject);
        }
    }
}
