/*
 * Listens for Steam lobby entries while enabled. After an optional delay it hides the listed
 * objects and raises onJoined. It can skip lobbies this user owns and can be limited to firing
 * once.
 */
using UnityEngine;
using UnityEngine.Events;
using Steamworks;

namespace Riptide.Demos.Steam.PlayerHosted
{
    public class OnLobbyJoined : MonoBehaviour
    {
        [Header("Filter")]
        [Tooltip("If ON, only fires when you joined someone else's lobby (not when you host your own).")]
        public bool requireNotOwner = false;

        [Header("Event")]
        public UnityEvent onJoined;

        [Header("Optional Auto-Close")]
        [Tooltip("UI objects to hide when joined (set inactive). Leave empty if you’ll wire the event yourself.")]
        public GameObject[] deactivateOnJoin;

        [Tooltip("Fire only once per session.")]
        public bool fireOnce = true;

        [Tooltip("Extra delay (seconds) before firing (e.g., to let your connect UI finish).")]
        public float invokeDelay = 0f;

        Callback<LobbyEnter_t> _cbEnter;
        bool _fired;

        void OnEnable()
        {
            _cbEnter = Callback<LobbyEnter_t>.Create(OnLobbyEnter);
        }

        void OnDisable()
        {
            _cbEnter?.Dispose();
            _cbEnter = null;
        }

        void OnLobbyEnter(LobbyEnter_t cb)
        {
            // _fired is never reset, so with fireOnce this fires once for the lifetime of the
            // component, not once per lobby.
            if (fireOnce && _fired) return;

            var lobby = new CSteamID(cb.m_ulSteamIDLobby);
            if (requireNotOwner && SteamMatchmaking.GetLobbyOwner(lobby) == SteamUser.GetSteamID())
                return; // you're hosting (you are owner)

            // Invoke calls Fire by name after invokeDelay seconds. Zero or a negative delay runs
            // it at once.
            if (invokeDelay > 0f)
                Invoke(nameof(Fire), invokeDelay);
            else
                Fire();
        }

        void Fire()
        {
            // Rechecked here because two entries inside the delay window can each schedule Fire;
            // only the first gets through.
            if (fireOnce && _fired) return;
            _fired = true;

            if (deactivateOnJoin != null)
            {
                foreach (var go in deactivateOnJoin)
                    if (go) go.SetActive(false);
            }

            onJoined?.Invoke();
        }
    }
}
