/*
 * Forwards trigger enter and exit events on a server-side object to every IServerTriggerAction
 * component on the same GameObject. Events pass only while the server is running and only for
 * colliders that pass the tag filter. The actions are gathered once in Awake, together with the
 * optional spawn link, which is passed to each action so it can despawn the object by NetId.
 */
using UnityEngine;

namespace Riptide.Demos.Steam.PlayerHosted
{
    /// <summary>
    /// Server-only trigger relay: forwards OnTriggerEnter/Exit to your IServerTriggerAction components.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class ServerTriggerRelay : MonoBehaviour
    {
        [Tooltip("If set, only colliders with this tag will be relayed.")]
        public string requiredTag = "Player";

        private IServerTriggerAction[] _actions;

        private NetworkSpawnLink _link; // optional; allows actions to know their netId

        void Awake()
        {
            var col = GetComponent<Collider>();
            col.isTrigger = true;

            // Collected once, so action components added after Awake are never called.
            _actions = GetComponents<IServerTriggerAction>();
            _link = GetComponent<NetworkSpawnLink>(); // optional; exists on spawnable server prefabs
            if (_link == null)
                Debug.LogWarning($"[ServerTriggerRelay] Missing NetworkSpawnLink; actions may not have a netId.");
        }

        void OnTriggerEnter(Collider other)
        {
            Debug.Log("[ServerTriggerRelay] OnTriggerEnter: " + other.name);
            if (!IsServerRunning()) return;
            Debug.Log("[ServerTriggerRelay] On server: " + other.name);

            if (!PassesTag(other)) return;
            Debug.Log("[ServerTriggerRelay] Tag passed: " + other.name);

            for (int i = 0; i < _actions.Length; i++)
                _actions[i].OnServerTriggerEnter(other, _link);
        }

        void OnTriggerExit(Collider other)
        {
            if (!IsServerRunning()) return;
            if (!PassesTag(other)) return;

            for (int i = 0; i < _actions.Length; i++)
                _actions[i].OnServerTriggerExit(other, _link);
        }

        private bool PassesTag(Collider other)
        {
            // A null or empty tag relays every collider; otherwise CompareTag must match.
            return string.IsNullOrEmpty(requiredTag) || other.CompareTag(requiredTag);
        }

        /// <summary>
        /// Checking on every event means the same object can exist on a client without its actions
        /// running there.
        /// </summary>
        private bool IsServerRunning()
        {
            return NetworkManager.Singleton != null
                && NetworkManager.Singleton.Server != null
                && NetworkManager.Singleton.Server.IsRunning;
        }
    }
}
