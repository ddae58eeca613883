/*
 * Queries Steam for lobbies, optionally only those whose version key equals this build's
 * Application.version. Each match becomes a LobbyInfo holding id, owner, name and the cur/max
 * strings the host publishes. RefreshNow sends one request, and while the component is enabled
 * with autoRefresh on, a coroutine repeats it. OnMatchList fills a reused list and passes it to
 * OnResults listeners.
 */
using UnityEngine;
using Steamworks;
using System.Collections.Generic;

namespace Riptide.Demos.Steam.PlayerHosted
{
    public class SteamLobbyBrowser : MonoBehaviour
    {
        [Header("Filters")]
        public bool matchAppVersion = true;
        public string versionKey = "ver";
        public int maxResults = 50;

        [Header("Auto Refresh")]
        public bool autoRefresh = true;
        public float refreshInterval = 5f;

        public System.Action<IReadOnlyList<LobbyInfo>> OnResults; // server row models

        private CallResult<LobbyMatchList_t> _matchList;
        private List<LobbyInfo> _results = new List<LobbyInfo>();
        private Coroutine _loop;

        public IReadOnlyList<LobbyInfo> LastResults => _results;

        void OnEnable()
        {
            _matchList ??= CallResult<LobbyMatchList_t>.Create(OnMatchList);
            if (autoRefresh)
                _loop = StartCoroutine(AutoLoop());
        }
        void OnDisable() { if (_loop != null) StopCoroutine(_loop); _loop = null; }

        public void RefreshNow()
        {
            // Steam applies list filters only to the next RequestLobbyList, so they are added
            // again on every refresh.
            if (matchAppVersion)
                SteamMatchmaking.AddRequestLobbyListStringFilter(versionKey, Application.version, ELobbyComparison.k_ELobbyComparisonEqual);

            SteamMatchmaking.AddRequestLobbyListResultCountFilter(maxResults);
            var call = SteamMatchmaking.RequestLobbyList();
            (_matchList ??= CallResult<LobbyMatchList_t>.Create(OnMatchList)).Set(call, null);
        }

        System.Collections.IEnumerator AutoLoop()
        {
            // The interval is floored at one second: 0.5 becomes 1.
            var wait = new WaitForSeconds(Mathf.Max(1f, refreshInterval));
            while (true)
            {
                RefreshNow();
                yield return wait;
            }
        }

        void OnMatchList(LobbyMatchList_t cb, bool failed)
        {
            // The same list object is handed to listeners and exposed as LastResults, and it is
            // cleared on the next result, so a caller must copy it to keep it. A failed request
            // still notifies listeners, with an empty list.
            _results.Clear();
            if (failed) { OnResults?.Invoke(_results); return; }

            for (int i = 0; i < (int)cb.m_nLobbiesMatching; i++)
            {
                var cid = SteamMatchmaking.GetLobbyByIndex(i);
                var steamOwner = SteamMatchmaking.GetLobbyOwner(cid);
                string name = SteamMatchmaking.GetLobbyData(cid, "name");
                
                // An unnamed lobby is shown under its owner's persona name.
                if (string.IsNullOrWhiteSpace(name)) name = SteamFriends.GetFriendPersonaName(steamOwner);

                var cur = SteamMatchmaking.GetLobbyData(cid, "cur");
                var max = SteamMatchmaking.GetLobbyData(cid, "max");
                // Missing counts become "?" so every row has text for both fields.
                if (string.IsNullOrEmpty(max)) max = "?";
                if (string.IsNullOrEmpty(cur)) cur = "?";

                _results.Add(new LobbyInfo { lobbyId = cid, owner = steamOwner, name = name, cur = cur, max = max });
            }
            OnResults?.Invoke(_results);
        }

        public class LobbyInfo
        {
            public CSteamID lobbyId;
            public string name;
            public string cur;
            public string max;
            public CSteamID owner;
        }
    }
}
