/*
 * Tracks a player's item counts keyed by prefab id. Adds ignore amounts that are not positive, and
 * a consume either takes the whole amount or nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using Riptide;

namespace Riptide.Demos.Steam.PlayerHosted
{
    public class ServerPlayerInventory : MonoBehaviour
    {
        // prefabId -> count
        private readonly Dictionary<ushort, int> _counts = new();

        private ServerPlayer _player;
        /// <summary>
        /// Looks up the ServerPlayer on the same object on first access and caches it.
        /// </summary>
        public ServerPlayer Player => _player ??= GetComponent<ServerPlayer>();

        public int GetCount(ushort prefabId) =>
            _counts.TryGetValue(prefabId, out int n) ? n : 0;

        public void Add(ushort prefabId, int amount = 1)
        {
            if (amount <= 0) return;
            _counts[prefabId] = GetCount(prefabId) + amount;
        }

        public bool TryConsume(ushort prefabId, int amount = 1)
        {
            // A request of zero or less succeeds without changing any count; otherwise, with 3 in
            // stock, consuming 5 returns false and the count stays 3.
            if (amount <= 0) return true;
            int have = GetCount(prefabId);
            if (have < amount) return false;
            _counts[prefabId] = have - amount;
            return true;
        }
    }
}
