/*
 * Looks up the client or server prefab for a prefab id by scanning the entry list; with duplicate
 * ids the first entry wins. An unknown id or an empty prefab slot gives false and a null prefab.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Riptide.Demos.Steam.PlayerHosted
{
    /// <summary>
    /// Maps a prefabId to its client and server prefabs.
    /// </summary>
    public class NetworkSpawnRegistry : ScriptableObject
    {
        [System.Serializable]
        public class Entry
        {
            public ushort prefabId;
            public GameObject clientPrefab;
            public GameObject serverPrefab;
        }

        public List<Entry> entries = new List<Entry>();

        public bool TryGetClientPrefab(ushort prefabId, out GameObject prefab)
        {
            prefab = Find(prefabId)?.clientPrefab;
            return prefab != null;
        }

        public bool TryGetServerPrefab(ushort prefabId, out GameObject prefab)
        {
            prefab = Find(prefabId)?.serverPrefab;
            return prefab != null;
        }

        Entry Find(ushort prefabId) => entries.Find(e => e.prefabId == prefabId);
    }
}
