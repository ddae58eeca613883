/*
 * Keeps one server and one client for the whole session: they are created in Awake, kept across
 * scenes, pumped each FixedUpdate and stopped when this instance is destroyed. When the client
 * finishes connecting, it sends its Steam persona name as a Name message, which the server answers
 * by spawning a player for that client.
 */
using Riptide;
using Steamworks;
using UnityEngine;

namespace Riptide.Demos.Steam.PlayerHosted
{
    /// <summary>
    /// Owns the server and the local client; kept across scenes and ticked every FixedUpdate.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        [Header("Connection")]
        public ushort port = 7777;
        public ushort maxClientCount = 4;
        [Tooltip("Address joiners are told to connect to.")]
        public string hostAddress = "localhost";

        [Header("Players")]
        public GameObject serverPlayerPrefab;
        public GameObject clientPlayerPrefab;

        public Server Server { get; private set; }
        public Client Client { get; private set; }

        void Awake()
        {
            // A duplicate returns before creating a Server and Client, which is why OnDestroy
            // checks Singleton before stopping them.
            if (Singleton != null && Singleton != this) { Destroy(gameObject); return; }
            Singleton = this;
            DontDestroyOnLoad(gameObject);

            // Created here so components can subscribe to ClientConnected before anyone hosts.
            Server = new Server();
            Client = new Client();
            Client.Connected += DidConnect;
        }

        void FixedUpdate()
        {
            Server.Update();
            Client.Update();
        }

        void OnDestroy()
        {
            if (Singleton != this) return;
            Server.Stop();
            Client.Disconnect();
        }

        void DidConnect(object sender, System.EventArgs e)
        {
            var m = Message.Create(MessageSendMode.Reliable, PlayerClientToServerId.Name);
            m.AddString(SteamFriends.GetPersonaName());
            Client.Send(m);
        }
    }
}
