/*
 * Relays coin totals on the server. It broadcasts one player's id, username and coin count to all
 * clients. On each new connection it sends that client a leaderboard snapshot built from every
 * ServerPlayerCoins component found in the scene. It subscribes to the connect event only while
 * enabled, and only if a server exists at enable time.
 */
using UnityEngine;
using Riptide;

namespace Riptide.Demos.Steam.PlayerHosted
{
    public class ServerCoinsService : MonoBehaviour
    {
        public static ServerCoinsService Instance { get; private set; }

        

        void Awake()
        {
            if (Instance && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        void OnEnable()
        {
            if (NetworkManager.Singleton?.Server != null)
                NetworkManager.Singleton.Server.ClientConnected += OnClientConnected;
        }

        void OnDisable()
        {
            if (NetworkManager.Singleton?.Server != null)
                NetworkManager.Singleton.Server.ClientConnected -= OnClientConnected;
        }

        void OnClientConnected(object sender, Riptide.ServerConnectedEventArgs e)
        {
            // Send a snapshot when someone new *actually* connects
            SendSnapshot(e.Client.Id);
        }

        public void BroadcastPublicCoinUpdate(ushort playerId, string playerUsername,int coin)
        {
            var pub = Message.Create(MessageSendMode.Reliable, ObjServerToClientId.PlayerCoinPublicUpdate);
            pub.AddUShort(playerId);
            pub.AddString(playerUsername);
            pub.AddInt(coin);
            NetworkManager.Singleton.Server.SendToAll(pub);
        }

        public void SendSnapshot(ushort toClientId)
        {
            // Scans the scene on each call instead of keeping a list, so components on inactive
            // objects are not included.
            var all = FindObjectsOfType<ServerPlayerCoins>();
            var snap = Message.Create(MessageSendMode.Reliable, ObjServerToClientId.LeaderboardSnapshot);
            // The layout is the count, then a connection id and a coin count per entry; unlike the
            // public update, it carries no username.
            snap.AddInt(all.Length);
            foreach (var pc in all)
            {
                // A coins component without a ServerPlayer reports id 0.
                snap.AddUShort(pc.ConnectionId);
                snap.AddInt(pc.Current);
            }
            NetworkManager.Singleton.Server.Send(snap, toClientId);
        }
    }
}
