/*
 * Runs Steam lobby setup for both sides of a session. CreateLobby asks Steam for a friends-only
 * lobby; when the creation callback succeeds, the host writes its address and port into the lobby
 * data, starts the server and connects its own client. A joiner's lobby-enter callback reads those
 * two keys and connects to them. Callbacks exist only while the component is enabled, and one
 * instance is kept across scenes.
 */
using Steamworks;
using UnityEngine;

namespace Riptide.Demos.Steam.PlayerHosted
{
    /// <summary>
    /// Creates and enters Steam lobbies and starts the network for them: the host publishes its
    /// address in the lobby data, joiners read it there.
    /// </summary>
    public class LobbyManager : MonoBehaviour
    {
        public static LobbyManager Singleton { get; private set; }

        const string HostAddressKey = "HostAddress";
        const string HostPortKey = "HostPort";

        private Callback<LobbyCreated_t> _lobbyCreated;
        private Callback<LobbyEnter_t> _lobbyEnter;

        void Awake()
        {
            // A second copy destroys itself, leaving one set of Steam callbacks.
            if (Singleton != null && Singleton != this) { Destroy(gameObject); return; }
            Singleton = this;
            DontDestroyOnLoad(gameObject);
        }

        void OnEnable()
        {
            // If Steam is not initialized at enable time, no callback is registered, so lobby
            // creation and entry start no network until the component is enabled again.
            if (!SteamManager.Initialized) return;
            _lobbyCreated = Callback<LobbyCreated_t>.Create(OnLobbyCreated);
            _lobbyEnter = Callback<LobbyEnter_t>.Create(OnLobbyEnter);
        }

        void OnDisable()
        {
            _lobbyCreated?.Dispose();
            _lobbyEnter?.Dispose();
            _lobbyCreated = null;
            _lobbyEnter = null;
        }

        public void CreateLobby()
        {
            // Friends-only first; HostSessionService sets the visibility the user chose.
            SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, NetworkManager.Singleton.maxClientCount);
        }

        void OnLobbyCreated(LobbyCreated_t callback)
        {
            if (callback.m_eResult != EResult.k_EResultOK)
            {
                Debug.LogError($"[LobbyManager] Lobby creation failed: {callback.m_eResult}");
                return;
            }

            var nm = NetworkManager.Singleton;
            var lobby = new CSteamID(callback.m_ulSteamIDLobby);
            SteamMatchmaking.SetLobbyData(lobby, HostAddressKey, nm.hostAddress);
            SteamMatchmaking.SetLobbyData(lobby, HostPortKey, nm.port.ToString());
            // The server and the host's client share nm.port; with the defaults the client
            // connects to localhost:7777.
            nm.Server.Start(nm.port, nm.maxClientCount);
            nm.Client.Connect($"{nm.hostAddress}:{nm.port}");
        }

        void OnLobbyEnter(LobbyEnter_t callback)
        {
            // The host's own client is already connecting.
            if (NetworkManager.Singleton.Server.IsRunning) return;

            var lobby = new CSteamID(callback.m_ulSteamIDLobby);
            string address = SteamMatchmaking.GetLobbyData(lobby, HostAddressKey);
            string port = SteamMatchmaking.GetLobbyData(lobby, HostPortKey);
            NetworkManager.Singleton.Client.Connect($"{address}:{port}");
        }
    }
}
