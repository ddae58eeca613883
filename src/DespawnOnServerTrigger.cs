namespace Riptide.Demos.Steam.PlayerHosted
{
    using UnityEngine;

    /// <summary>
    /// Despawns the parent server net object when touched by a tagged collider.
    /// Server-only. Works with ServerTriggerRelay when this component sits on the same GameObject.
    /// </summary>
    public class DespawnOnServerTrigger : MonoBehaviour, IServerTriggerAction
    {
        [Tooltip("If true, only despawn the first time; subsequent enters ignored.")]
        public bool onlyOnce = true;
        private bool _consumed;

        public void OnServerTriggerEnter(Collider other, NetworkSpawnLink link)
        {
            Debug.Log("[DespawnOnServerTrigger] OnServerTriggerEnter: " + other.name);
            // _consumed is set only after a despawn attempt, so enters rejected for a missing id
            // do not use up the single shot.
            if (_consumed && onlyOnce) return;
            // A NetId of 0 means no id has been assigned.
            if (link == null || link.NetId == 0) return;

            // Server instigator semantics: despawn actually happens on server.
            if (NetworkSpawnServer.Instance != null)
                NetworkSpawnServer.Instance.Despawn(link.NetId);

            _consumed = true;
        }

        public void OnServerTriggerExit(Collider other, NetworkSpawnLink link)
        {
            // Nothing on exit for self-despawning trigger.
        }
    }
}
