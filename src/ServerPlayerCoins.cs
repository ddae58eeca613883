/*
 * Counts coins on the server for one player object. It takes the connection id and username from
 * the ServerPlayer on the same object. On Start and on each AddCoins it sends the total privately
 * to that player and publicly to everyone through ServerCoinsService.
 */
using UnityEngine;
using Riptide;

namespace Riptide.Demos.Steam.PlayerHosted
{
    public class ServerPlayerCoins : MonoBehaviour
    {
        [SerializeField] private int coinCount;

        ServerPlayer _player;
        /// <summary>
        /// Makes sure the initial announcement goes out only once for each component.
        /// </summary>
        bool _initialBroadcastSent;

        public ushort ConnectionId
        {
            get
            {
                // Without a ServerPlayer it falls back to id 0, and the username falls back to
                // "Unknown", so messages go to connection 0.
                return _player ? _player.Id : (ushort)0;
            }
        }
        public string ConnectionUserName
        {
            get
            {
                return _player ? _player.Username : "Unknown";
            }
        }
        public int Current
        {
            get
            {
                return coinCount;
            }
        }
        void Awake()
        {
            _player = GetComponent<ServerPlayer>();
            if (_player == null) Debug.LogError("[ServerPlayerCoins] Must be on same GameObject as ServerPlayer.");
        }

        void Start()
        {
            BroadcastInitialIfNeeded();
        }

        void BroadcastInitialIfNeeded()
        {
            if (_initialBroadcastSent) return;
            _initialBroadcastSent = true;

            // To self
            var self = Message.Create(MessageSendMode.Reliable, ObjServerToClientId.PlayerCoinUpdateSelf);
            self.AddInt(coinCount);
            // Needs a running server by Start, since the server is used here without a null check.
            NetworkManager.Singleton.Server.Send(self, ConnectionId);

            // To all
            ServerCoinsService.Instance?.BroadcastPublicCoinUpdate(ConnectionId, ConnectionUserName, coinCount);
        }

        public void AddCoins(int amount)
        {
            // The amount is not clamped, so a negative value lowers the total and can push it
            // below zero; for example, 3 plus -5 gives -2.
            coinCount += amount;

            // Self
            var self = Message.Create(MessageSendMode.Reliable, ObjServerToClientId.PlayerCoinUpdateSelf);
            self.AddInt(coinCount);
            NetworkManager.Singleton.Server.Send(self, ConnectionId);

            // Everyone
            ServerCoinsService.Instance?.BroadcastPublicCoinUpdate(ConnectionId, ConnectionUserName, coinCount);
        }
    }
}
