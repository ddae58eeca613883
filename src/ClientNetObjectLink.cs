namespace Riptide.Demos.Steam.PlayerHosted
{
    using UnityEngine;

    // Attach to CLIENT prefabs so they know who they are.
    public class ClientNetObjectLink : MonoBehaviour
    {
        public uint NetId { get; private set; }
        public ushort PrefabId { get; private set; }

        /// <summary>
        /// Until this runs, NetId is 0, and RequestInteract would send 0 as the target id.
        /// </summary>
        public void Init(uint netId, ushort prefabId)
        {
            NetId = netId;
            PrefabId = prefabId;
        }

        // For a button or UnityEvent of the client prefab: asks the host to interact with this object.
        public void RequestInteract()
        {
            var m = Message.Create(MessageSendMode.Reliable, ObjClientToServerId.PlayerTryInteract);
            m.AddUInt(NetId);
            NetworkManager.Singleton.Client.Send(m);
        }
    }
}
