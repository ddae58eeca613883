namespace Riptide.Demos.Steam.PlayerHosted
{
    using UnityEngine;

    /// <summary>
    /// Put this on every prefab that should be server-synced.
    /// Assigned by server at spawn time; find on clients to despawn correctly.
    /// </summary>
    public class NetworkSpawnLink : MonoBehaviour
    {
        public uint NetId { get; private set; }
        public ushort PrefabId { get; private set; }

        /// <summary>
        /// Until this runs, NetId is 0, which the trigger components treat as unassigned and skip.
        /// </summary>
        public void Init(uint netId, ushort prefabId)
        {
            NetId = netId;
            PrefabId = prefabId;
        }
    }
}
