/*
 * Holds a money total and per-player health keyed by connection id on one persistent singleton,
 * and writes both into a reliable snapshot message. Server code fills the health map through
 * EnsurePlayer and SetHealth. The snapshot goes to one client when that client sends a game-state
 * request, or to every client through BroadcastSnapshot. The layout is money, then the pair count,
 * then an id and a health value for each pair, and readers must consume the fields in that order.
 */
using System.Collections.Generic;
using UnityEngine;
using Riptide;

namespace Riptide.Demos.Steam.PlayerHosted
{
    public class GameSessionManager : MonoBehaviour
    {
        public static GameSessionManager I { get; private set; }

        [Header("State")]
        public int totalMoney = 0;
        public int defaultHealth = 100;
        /// <summary>
        /// Keyed by connection id; an id missing here reads as defaultHealth through GetHealth
        /// instead of failing.
        /// </summary>
        readonly Dictionary<ushort, int> _healthByPlayer = new Dictionary<ushort, int>();

        void Awake()
        {
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
            DontDestroyOnLoad(gameObject);
        }

        // ---------- Server API ----------
        public void EnsurePlayer(ushort id)
        {
            // An existing entry is left alone, so a repeated call after damage does not reset
            // health.
            if (!_healthByPlayer.ContainsKey(id)) _healthByPlayer[id] = defaultHealth;
        }

        public void RemovePlayer(ushort id) => _healthByPlayer.Remove(id);

        public int GetHealth(ushort id) => _healthByPlayer.TryGetValue(id, out var hp) ? hp : defaultHealth;
        public void SetHealth(ushort id, int hp) => _healthByPlayer[id] = hp;

        public void AddMoney(int delta) { totalMoney += delta; }

        public void SendSnapshotTo(ushort toClient)
        {
            // Returns without sending when there is no server object, as on a pure client.
            if (NetworkManager.Singleton?.Server == null) return;
            var m = Message.Create(MessageSendMode.Reliable, SceneServerToClientId.GameStateSnapshot);
            m.AddInt(totalMoney);
            m.AddInt(_healthByPlayer.Count);
            // Dictionary enumeration order is not fixed, so receivers must match pairs by id, not
            // by position.
            foreach (var kv in _healthByPlayer) { m.AddUShort(kv.Key); m.AddInt(kv.Value); }
            NetworkManager.Singleton.Server.Send(m, toClient);
        }

        public void BroadcastSnapshot()
        {
            if (NetworkManager.Singleton?.Server == null) return;
            var m = Message.Create(MessageSendMode.Reliable, SceneServerToClientId.GameStateSnapshot);
            m.AddInt(totalMoney);
            m.AddInt(_healthByPlayer.Count);
            foreach (var kv in _healthByPlayer) { m.AddUShort(kv.Key); m.AddInt(kv.Value); }

            // Always send house to everyone (even if empty)
            NetworkManager.Singleton.Server.SendToAll(m);
        }

        [MessageHandler((ushort)SceneClientToServerId.RequestGameState)]
        static void OnRequest(ushort fromClientId, Message _)
        {
            I?.SendSnapshotTo(fromClientId);
        }
    }
}
