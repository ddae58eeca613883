using UnityEngine;
using Steamworks;

namespace Riptide.Demos.Steam.PlayerHosted
{
    /// <summary>
    /// Host-side: publish lobby metadata after a lobby is created so browsers can filter/list your session.
    /// </summary>
    public class SteamLobbyAnnouncer : MonoBehaviour
    {
        [Header("Publish")]
        [Tooltip("Lobby display name; empty = Steam persona name")]
        public string lobbyDisplayName = "";

        [Tooltip("Lobby data key for app version; browsers can filter on this")]
        public string versionKey = "ver";

        [Tooltip("Update member count every (seconds)")]
        public float refreshInterval = 2f;

        [Header("Lifetime")]
        [Tooltip("Keep this component alive when changing scenes.")]
        public bool dontDestroyOnLoad = true;


        Callback<LobbyCreated_t> _onLobbyCreated;
        CSteamID _lobbyId;
        Coroutine _refreshRoutine;

        void Awake()
        {
            if (dontDestroyOnLoad) DontDestroyOnLoad(gameObject);
        }

        void OnEnable()
        {
            // Without Steam no handler is registered and no metadata is ever published.
            if (!SteamManager.Initialized) return;
            _onLobbyCreated = Callback<LobbyCreated_t>.Create(OnLobbyCreated);
        }

        void OnDisable()
        {
            _onLobbyCreated?.Dispose();
            _onLobbyCreated = null;
            if (_refreshRoutine != null)
            {
                StopCoroutine(_refreshRoutine);
                _refreshRoutine = null;
            }

            // mark inactive in discovery data
            if (_lobbyId.IsValid())
            {
                // Lets browsers tell the lobby is closing even though the lobby itself is not
                // left.
                SteamMatchmaking.SetLobbyData(_lobbyId, "active", "0");
            }

            _lobbyId = CSteamID.Nil;
        }

        /// <summary>
        /// Unity's overloaded bool is false for destroyed objects, and isActiveAndEnabled is false
        /// while deactivated.
        /// </summary>
        bool IsAlive()
        {
            // true if this component is attached to an (active) GameObject
            return this && gameObject && isActiveAndEnabled;
        }

        /// <summary>
        /// Handles every lobby creation in the process; HostSessionService also writes the same
        /// keys, so the last writer wins.
        /// </summary>
        void OnLobbyCreated(LobbyCreated_t e)
        {
            if (e.m_eResult != EResult.k_EResultOK) return;

            // IMPORTANT: Steam callbacks can arrive after teardown.
            if (!IsAlive()) return; // don't touch Unity after Destroy() or deactivate

            _lobbyId = new CSteamID(e.m_ulSteamIDLobby);

            // Metadata consumers: name, ver, active, cur (live member count), max (limit)
            string display = string.IsNullOrWhiteSpace(lobbyDisplayName) ? SteamFriends.GetPersonaName() : lobbyDisplayName;
            SteamMatchmaking.SetLobbyData(_lobbyId, "name", display);
            // versionKey is not checked here; an empty key is passed to Steam as is.
            SteamMatchmaking.SetLobbyData(_lobbyId, versionKey, Application.version);
            SteamMatchmaking.SetLobbyData(_lobbyId, "active", "1");

            int max = SteamMatchmaking.GetLobbyMemberLimit(_lobbyId);
            SteamMatchmaking.SetLobbyData(_lobbyId, "max", max.ToString());

            // Cancel previous refresh before starting a new one
            if (_refreshRoutine != null)
            {
                StopCoroutine(_refreshRoutine);
                _refreshRoutine = null;
            }

            // Only start if we're still alive (paranoia)
            if (IsAlive())
                _refreshRoutine = StartCoroutine(RefreshLoop());
        }

        System.Collections.IEnumerator RefreshLoop()
        {
            // At least 0.25 s between writes no matter what refreshInterval is set to.
            var wait = new WaitForSeconds(Mathf.Max(0.25f, refreshInterval));
            while (IsAlive() && _lobbyId.IsValid())
            {
                int num = SteamMatchmaking.GetNumLobbyMembers(_lobbyId);
                SteamMatchmaking.SetLobbyData(_lobbyId, "cur", num.ToString());

                yield return wait;
            }

            // Clearing the handle lets OnDisable and OnLobbyCreated see that no loop is running.
            _refreshRoutine = null;
        }
    }
}
