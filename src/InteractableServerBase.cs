namespace Riptide.Demos.Steam.PlayerHosted
{
    using UnityEngine;

    /// <summary>
    /// Server object that players can interact with; registers with ServerInteractSystem by netId.
    /// </summary>
    public abstract class InteractableServerBase : MonoBehaviour
    {
        protected NetworkSpawnLink Link { get; private set; }
        uint _registeredNetId;

        protected virtual void Start()
        {
            // NetworkSpawnServer sets the netId after Instantiate, so it is known only from Start.
            Link = GetComponent<NetworkSpawnLink>();
            if (Link == null) return;
            _registeredNetId = Link.NetId;
            ServerInteractSystem.Register(_registeredNetId, this);
        }

        protected virtual void OnDestroy()
        {
            ServerInteractSystem.Unregister(_registeredNetId, this);
        }

        public abstract bool CanInteract(ServerPlayer player);
        public abstract void OnInteract(ServerPlayer player);
    }
}
