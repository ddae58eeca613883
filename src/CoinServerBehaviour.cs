/*
 * Makes a server-side object a trigger that despawns itself through the network spawner when a
 * collider with the required tag enters it. Awake forces the collider to be a trigger and caches
 * the spawn link, whose NetId names the object to despawn.
 */
namespace Riptide.Demos.Steam.PlayerHosted
{
    using UnityEngine;

    // Attach to SERVER prefabs that should self-despawn when touched.
    [RequireComponent(typeof(Collider))]
    public class CoinServerBehaviour : MonoBehaviour
    {
        [Tooltip("Only react to colliders with this tag (leave empty to allow any).")]
        public string requiredTag = "Player";

        private NetworkSpawnLink link;

        void Awake()
        {
            var col = GetComponent<Collider>();
            col.isTrigger = true;
            link = GetComponent<NetworkSpawnLink>();
            if (link == null)
                Debug.LogWarning("[CoinServerBehaviour] Missing NetworkSpawnLink on server coin prefab.");
        }

        void OnTriggerEnter(Collider other)
        {
            // A null or empty tag lets any collider through. Otherwise a collider with a
            // non-matching tag ends the handler with nothing done.
            if (!string.IsNullOrEmpty(requiredTag) && !other.CompareTag(requiredTag))
                return;

            if (link == null || link.NetId == 0)
            {
                Debug.LogWarning("[CoinServerBehaviour] No netId set yet; cannot despawn.");
                return;
            }

            // Self-instigated despawn – server removes and broadcasts.
            if (NetworkSpawnServer.Instance != null)
                NetworkSpawnServer.Instance.Despawn(link.NetId);
        }
    }
}
