/*
 * Loads the waiting-room scene whenever Steam reports a lobby entry, whether hosting or joining.
 * The Steam callback lives only while the component is enabled, and the object can persist across
 * scene loads.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Steamworks;

namespace Riptide.Demos.Steam.PlayerHosted
{
    public class LoadWaitingRoomOnLobbyEnter : MonoBehaviour
    {
        [SerializeField] private string waitingRoomSceneName = "WaitingRoom";
        [SerializeField] private bool onlyIfInBridge = true;
        [SerializeField] private string bridgeSceneName = "Bridge";
        [SerializeField] private bool dontDestroyOnLoad = true;

        private Callback<LobbyEnter_t> _cb;

        void Awake()
        {
            if (dontDestroyOnLoad)
                DontDestroyOnLoad(gameObject);
        }

        void OnEnable()
        {
            _cb = Callback<LobbyEnter_t>.Create(OnEnter);
        }

        void OnDisable()
        {
            _cb?.Dispose();
            _cb = null;
        }

        void OnEnter(LobbyEnter_t _)
        {
            // With the filter on, only an entry that happens while the Bridge scene is active
            // moves on. The name comparison is exact and case-sensitive.
            if (onlyIfInBridge)
            {
                var active = SceneManager.GetActiveScene().name;
                if (!string.Equals(active, bridgeSceneName))
                    return;
            }

            SceneManager.LoadScene(waitingRoomSceneName);
        }
    }
}
