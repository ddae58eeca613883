namespace Riptide.Demos.Steam.PlayerHosted
{
    using UnityEngine;

    // Server pickup: goes into the player's inventory under its prefabId and despawns.
    public class PickupInteractable : InteractableServerBase
    {
        public override bool CanInteract(ServerPlayer player)
        {
            return player.GetComponent<ServerPlayerInventory>() != null;
        }

        public override void OnInteract(ServerPlayer player)
        {
            player.GetComponent<ServerPlayerInventory>().Add(Link.PrefabId);
            NetworkSpawnServer.Instance?.Despawn(Link.NetId);
        }
    }
}
