using Riptide;
using Steamworks;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Riptide.Demos.Steam.PlayerHosted
{
    /// <summary>
    /// Creates Steam lobbies (Public/FriendsOnly) BEFORE showing the waiting room.
    /// Put this on a DontDestroyOnLoad GameObject (e.g., in MainMenu if persisted, otherwise on a persistent Services root).
    /// </summary>
    public class HostSessionService : MonoBehaviour
    {
        /// <summary>
        /// Single instance per process; Awake destroys any later copy, so only the first one loaded
        /// survives scene changes.
        /// </summary>
        public static HostSessionService Instance { get; private set; }

        [Header("Scene Flow")]
        [Tooltip("Load a 'Bridge' scene immediately when hosting begins.")]
        [SerializeField] private bool loadBridgeOnCreate = true;
        [SerializeField] private string bridgeSceneName = "Bridge";
        [SerializeField] private string waitingRoomSceneName = "WaitingRoom";
        [SerializeField] private string mainMenuSceneName = "MainMenu";

        [Tooltip("After LobbyEnter (host path), automatically load WaitingRoom.")]
        [SerializeField] private bool goToWaitingRoomOnLobbyEnter = true;

        [Header("Lobby Metadata")]
        [Tooltip("Set lobby \"ver\" to Application.version so browsers can filter.")]
        [SerializeField] private bool setVersionKey = true;
        [SerializeField] private string versionKey = "ver";

        [Tooltip("If sessionName is empty, use Steam persona name.")]
        [SerializeField] private bool fallbackToPersonaName = true;

        [Header("Refresh")]
        [Tooltip("How often to update lobby data 'cur' (current member count).")]
        [SerializeField] private float memberRefreshInterval = 2f;

        // Track pending request in case scene loads async
        private bool _hostingRequested;
        private string _pendingName = "";
        private bool _pendingFriendsOnly = true;
        private CSteamID _lobbyId = CSteamID.Nil;
        private Coroutine _curRefresh;

        // Optional UI events
        public event Action OnCreateStarted;
        public event Action OnCreateFailed;
        public event Action OnCreateSucceeded;
        public event Action OnEnteredLobby;

        private Callback<LobbyCreated_t> _onLobbyCreated;
        private Callback<LobbyEnter_t> _onLobbyEnter;

        void Awake()
        {
            // A second copy (e.g. a scene reloaded with its own service) removes itself before
            // touching Instance, so event subscribers keep the original.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        void OnEnable()
        {
            // Without Steam no callbacks are registered, so OnLobbyCreated and OnLobbyEnter never
            // run and a pending request would never clear; StartHostSession guards the same
            // condition.
            if (!SteamManager.Initialized)
            {
                Debug.LogWarning("[HostSessionService] Steam not initialized; service active but callbacks will be skipped.");
                return;
            }

            // Held in fields so OnDisable can dispose them; Steam keeps a callback registered until
            // it is disposed.
            _onLobbyCreated = Callback<LobbyCreated_t>.Create(OnLobbyCreated);
            _onLobbyEnter = Callback<LobbyEnter_t>.Create(OnLobbyEnter);
        }

        void OnDisable()
        {
            // Disposing stops delivery while disabled.
            _onLobbyCreated?.Dispose();
            _onLobbyEnter?.Dispose();
            _onLobbyCreated = null;
            _onLobbyEnter = null;
            StopCurRefresh();
            _lobbyId = CSteamID.Nil;
        }

        /// <summary>
        /// Public API: create a session (lobby) and later move to WaitingRoom when entered.
        /// If 'sessionName' is empty and fallbackToPersonaName is true, we publish Steam persona name.
        /// </summary>
        public void StartHostSession(string sessionName, bool friendsOnly)
        {
            if (!SteamManager.Initialized)
            {
                Debug.LogWarning("[HostSessionService] Steam not initialized.");
                OnCreateFailed?.Invoke();
                return;
            }
            // Guards against double clicks; the flag is cleared only by failure, by LobbyEnter, or
            // by the missing-LobbyManager path.
            if (_hostingRequested) return; // already in progress

            // Name and visibility are kept because the lobby result arrives later in a callback,
            // possibly after the Bridge scene has loaded.
            _pendingName = sessionName ?? "";
            _pendingFriendsOnly = friendsOnly;
            _hostingRequested = true;

            // (1) Show brief Bridge scene if configured
            if (loadBridgeOnCreate && !string.IsNullOrEmpty(bridgeSceneName))
                SceneManager.LoadScene(bridgeSceneName);

            OnCreateStarted?.Invoke();

            // (2) Delegate lobby creation to LobbyManager
            if (LobbyManager.Singleton != null)
            {
                // We'll extend the metadata in OnLobbyCreated.
                LobbyManager.Singleton.CreateLobby();
            }
            else
            {
                Debug.LogError("[HostSessionService] LobbyManager.Singleton is null. Place LobbyManager in the scene or make it DDOL.");
                // Reset so a later attempt is not rejected as already in progress.
                _hostingRequested = false;
                OnCreateFailed?.Invoke();
                // Only leave the Bridge scene when one was actually loaded for this attempt.
                if (loadBridgeOnCreate && !string.IsNullOrEmpty(mainMenuSceneName))
                    SceneManager.LoadScene(mainMenuSceneName);
            }
        }

        /// <summary>
        /// Fires for any LobbyCreated_t in the process, including lobbies created by other callers
        /// of LobbyManager.
        /// </summary>
        private void OnLobbyCreated(LobbyCreated_t cb)
        {
            if (cb.m_eResult != EResult.k_EResultOK)
            {
                Debug.LogWarning($"[HostSessionService] Lobby creation failed: {cb.m_eResult}");
                // Clearing the flag lets the user retry; LobbyEnter will not follow a failed
                // create.
                _hostingRequested = false;
                OnCreateFailed?.Invoke();

                // go back to MainMenu from Bridge
                if (loadBridgeOnCreate && !string.IsNullOrEmpty(mainMenuSceneName))
                    SceneManager.LoadScene(mainMenuSceneName);
                return;
            }

            // Lobby data can only be set after this id exists, so all metadata is written here
            // rather than in StartHostSession.
            _lobbyId = new CSteamID(cb.m_ulSteamIDLobby);

            // (3) Decide visibility
            ELobbyType type = _pendingFriendsOnly ? ELobbyType.k_ELobbyTypeFriendsOnly : ELobbyType.k_ELobbyTypePublic;
            SteamMatchmaking.SetLobbyType(_lobbyId, type);

            // (4) Extra metadata
            string lobbyName = _pendingName;
            // Whitespace-only names count as empty here; if the fallback is off, an empty "name"
            // is published and browsers substitute the owner's persona.
            if (string.IsNullOrWhiteSpace(lobbyName) && fallbackToPersonaName)
            {
                lobbyName = SteamFriends.GetPersonaName();
            }
            // Keep "name" simple; browsers read this
            SteamMatchmaking.SetLobbyData(_lobbyId, "name", lobbyName);

            // Browsers with matchAppVersion only list lobbies whose version string equals theirs
            // exactly.
            if (setVersionKey && !string.IsNullOrEmpty(versionKey))
                SteamMatchmaking.SetLobbyData(_lobbyId, versionKey, Application.version);

            // Start announcing as active
            SteamMatchmaking.SetLobbyData(_lobbyId, "active", "1");

            // Provide a sane max from Steam (no harm re-set)
            int max = SteamMatchmaking.GetLobbyMemberLimit(_lobbyId);
            // Published as text because lobby data values are strings; browsers show "?" when it
            // is missing.
            SteamMatchmaking.SetLobbyData(_lobbyId, "max", max.ToString());

            // Start a small loop to maintain 'cur' (current member count)
            RestartCurRefresh();

            // Clear pending name; we keep waiting for LobbyEnter to load WaitingRoom
            _pendingName = "";
            OnCreateSucceeded?.Invoke();
        }

        /// <summary>
        /// Runs for every lobby entered, including ones joined from the browser; only a pending
        /// host request triggers the scene load.
        /// </summary>
        private void OnLobbyEnter(LobbyEnter_t _)
        {
            OnEnteredLobby?.Invoke();

            if (_hostingRequested && goToWaitingRoomOnLobbyEnter && !string.IsNullOrEmpty(waitingRoomSceneName))
                SceneManager.LoadScene(waitingRoomSceneName);

            // Cleared on every enter so a later join does not reuse a stale host request.
            _hostingRequested = false;
        }

        private void RestartCurRefresh()
        {
            StopCurRefresh();
            if (!_lobbyId.IsValid()) return;
            // Interval is clamped to at least 0.25 s, so 0 or negative settings still give a
            // 4-per-second ceiling.
            _curRefresh = StartCoroutine(RefreshCurLoop(_lobbyId, Mathf.Max(0.25f, memberRefreshInterval)));
        }

        private void StopCurRefresh()
        {
            if (_curRefresh != null)
            {
                StopCoroutine(_curRefresh);
                _curRefresh = null;
            }
        }

        private IEnumerator RefreshCurLoop(CSteamID lobbyId, float interval)
        {
            var wait = new WaitForSeconds(interval);

            while (true)
            {
                // Stops once StopAnnouncing or OnDisable resets the id, or the component is
                // destroyed; `!this` uses Unity's destroyed-object check.
                if (!_lobbyId.IsValid() || !this) { _curRefresh = null; yield break; }
                // Uses the captured id, not the field, so a restart for a new lobby cannot make an
                // old loop write into it.
                int num = SteamMatchmaking.GetNumLobbyMembers(lobbyId);
                SteamMatchmaking.SetLobbyData(lobbyId, "cur", num.ToString());
                yield return wait;
            }
        }

        /// <summary>Optional: expose a method to hide/close from UI.</summary>
        public void StopAnnouncing()
        {
            // Marks the lobby inactive but does not leave it; membership stays as is.
            if (_lobbyId.IsValid())
            {
                SteamMatchmaking.SetLobbyData(_lobbyId, "active", "0");
            }
            StopCurRefresh();
            _lobbyId = CSteamID.Nil;
        }
    }
}
