namespace Riptide.Demos.Steam.PlayerHosted
{
    using UnityEngine;

    // Called by ServerTriggerRelay on the server for each relayed trigger enter and exit.
    public interface IServerTriggerAction
    {
        void OnServerTriggerEnter(Collider other, NetworkSpawnLink link);
        void OnServerTriggerExit(Collider other, NetworkSpawnLink link);
    }
}
