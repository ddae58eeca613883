namespace Riptide.Demos.Steam.PlayerHosted
{
    using System.Reflection;
    using Riptide;
    using UnityEngine;

    /// <summary>
    /// Minimal server placement: receives {prefabId + pose}, does optional checks, then spawns+broadcasts.
    /// </summary>
    public class ServerPlacementSystemSimple : MonoBehaviour
    {
        [Header("Optional sanity checks (can be all OFF)")]
        public bool checkMaxDistanceFromPlayer = false; // if true, uses maxDistanceFromPlayer
        public float maxDistanceFromPlayer = 12f;

        public bool checkBlockingOverlap = false;       // if true, uses Placeable.boundsCollider + blockers
        public LayerMask blockingMask = ~0;             // set to "Blockers" etc.
        public bool requirePlaceableOnServerPrefab = false;

        /// <summary>
        /// Static as Riptide handlers require, so the settings come from the first
        /// ServerPlacementSystemSimple found in the scene.
        /// </summary>
        [MessageHandler((ushort)PlaceClientToServerId.TryPlace)]
        private static void OnTryPlace(ushort fromClientId, Message msg)
        {
            // --- read the fixed send order ---
            ushort prefabId = msg.GetUShort();
            // The read order must match the client's TryPlace: ushort, then Vector3, then
            // Quaternion.
            Vector3 pos = msg.GetVector3();
            Quaternion rot = msg.GetQuaternion();

            // --- locate a server manager to access the server-side registry ---
            var spawner = UnityEngine.Object.FindFirstObjectByType<ServerPlacementSystemSimple>();
            // Rejections here and below drop the request without any reply to the client.
            if (spawner == null || NetworkSpawnServer.Instance == null)
                return;

            // --- optional: distance limit from the player’s current position ---
            if (spawner.checkMaxDistanceFromPlayer)
            {
                // With the check on, a client that has no ServerPlayer is rejected. Distance is
                // measured from the player's transform to the requested position.
                if (!ServerPlayer.List.TryGetValue(fromClientId, out var sp) || sp == null)
                    return;
                if (Vector3.Distance(sp.transform.position, pos) > spawner.maxDistanceFromPlayer)
                    return;
            }

            // --- optional: basic overlap test using the SERVER prefab’s Placeable.boundsCollider ---
            if (spawner.checkBlockingOverlap)
            {
                // pull the registry via reflection
                if (!spawner.TryGetRegistry(out var reg) ||
                    !reg.TryGetServerPrefab(prefabId, out var serverPrefab) ||
                    serverPrefab == null)
                    return;

                var placeable = serverPrefab.GetComponent<Placeable>();
                // When Placeable is required, a missing box rejects. Otherwise a prefab without
                // one skips the overlap test and spawns.
                if (spawner.requirePlaceableOnServerPrefab || (placeable != null && placeable.boundsCollider != null))
                {
                    if (placeable == null || placeable.boundsCollider == null)
                        return;

                    placeable.GetOverlapBoxParams(pos, rot, out var centerWS, out var halfWS, out var wRot);
                    // Any non-trigger collider on blockingMask inside the box rejects. The new
                    // object is not spawned yet, so it cannot block itself.
                    var hits = Physics.OverlapBox(centerWS, halfWS, wRot, spawner.blockingMask, QueryTriggerInteraction.Ignore);
                    if (hits != null && hits.Length > 0)
                        return; // spot blocked → reject silently
                }
            }

            // --- spawn + broadcast ---
            NetworkSpawnServer.Instance.Spawn(prefabId, pos, rot);
        }

        /// <summary>
        /// Reads the private field named "registry" by name. If it is not found, this returns
        /// false, and every placement is rejected while checkBlockingOverlap is on.
        /// </summary>
        private bool TryGetRegistry(out NetworkSpawnRegistry reg)
        {
            reg = null;
            var srv = NetworkSpawnServer.Instance;
            if (srv == null) return false;

            // NetworkSpawnServer has: [SerializeField] NetworkSpawnRegistry registry;
            var f = typeof(NetworkSpawnServer).GetField("registry",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (f == null) return false;

            reg = f.GetValue(srv) as NetworkSpawnRegistry;
            return reg != null;
        }
    }
}
