namespace Riptide.Demos.Steam.PlayerHosted
{
    using UnityEngine;

    // Attach to CLIENT prefabs so they know who they are.
    public class ClientNetObjectLink : MonoBehaviour
    {
        public uint NetId { get; private set; }
        public ushort PrefabId { get; private set; }

        public void Init(uint netId, ushort prefabId)
        {
            NetId = netId;
            PrefabId = prefabId;
        }
    }
}
