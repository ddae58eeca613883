/*
 * Shows the browser's results as rows under contentRoot, each with a name, member counts and a
 * join action. It asks for a fresh list when enabled or when Refresh is pressed.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Steamworks;

namespace Riptide.Demos.Steam.PlayerHosted
{
    public class SteamLobbyListUI : MonoBehaviour
    {
        [Header("Hookups")]
        public SteamLobbyBrowser browser;
        public Transform contentRoot;
        public LobbyRowUI rowPrefab;
        public Button refreshButton;

        private readonly List<LobbyRowUI> _rows = new List<LobbyRowUI>();

        void Awake()
        {
            if (refreshButton) refreshButton.onClick.AddListener(() => browser?.RefreshNow());
        }

        void OnEnable()
        {
            if (browser != null)
            {
                browser.OnResults += Rebuild;
                browser.RefreshNow();
            }
        }

        void OnDisable()
        {
            if (browser != null) browser.OnResults -= Rebuild;
        }

        /// <summary>
        /// Each rebuild destroys every child of contentRoot, not just the tracked rows; Destroy
        /// takes effect at the end of the frame.
        /// </summary>
        void Rebuild(IReadOnlyList<SteamLobbyBrowser.LobbyInfo> results)
        {
            // Clear
            foreach (Transform child in contentRoot) Destroy(child.gameObject);
            _rows.Clear();

            foreach (var info in results)
            {
                var row = Instantiate(rowPrefab, contentRoot);
                // Activated explicitly so the prefab may be stored inactive.
                row.gameObject.SetActive(true);
                row.Bind(info.name, info.cur, info.max, () => Join(info.lobbyId));
                _rows.Add(row);
            }
        }

        void Join(CSteamID lobbyId)
        {
            // Steam answers with a LobbyEnter callback, which components such as OnLobbyJoined and
            // LoadWaitingRoomOnLobbyEnter react to.
            SteamMatchmaking.JoinLobby(lobbyId);
        }
    }
}
