namespace Riptide.Demos.Steam.PlayerHosted
{
    using UnityEngine;

    /// <summary>
    /// Grants coins to the ServerPlayer who entered the trigger via ServerTriggerRelay.
    /// Only runs on the server.
    /// </summary>
    public class AwardCoinsOnServerTrigger : MonoBehaviour, IServerTriggerAction
    {
        /// <summary>How many coins to add on enter.</summary>
        public int coinAmount = 1;

        public void OnServerTriggerEnter(Collider other, NetworkSpawnLink link)
        {
            // The entering collider may be a child of the player, so the search walks up the
            // hierarchy; colliders with no ServerPlayer above them are ignored.
            var sp = other.GetComponentInParent<ServerPlayer>();
            if (sp == null) return;

            var bank = sp.GetComponent<ServerPlayerCoins>();
            if (bank != null)
            {
                bank.AddCoins(coinAmount);
                // The total is read after AddCoins, so the broadcast carries the new value.
                ServerCoinsService.Instance?.BroadcastPublicCoinUpdate(
                    bank.ConnectionId,
                    bank.ConnectionUserName,
                    bank.Current
                );
            }

            // Despawn this host object after pickup
            if (link != null && link.NetId != 0)
            {
                // The pickup is despawned even when the player has no coin bank.
                NetworkSpawnServer.Instance?.Despawn(link.NetId);
            }
        }

        // No logic needed on exit for a coin pickup; we leave OnTriggerExit empty.
        public void OnServerTriggerExit(Collider other, NetworkSpawnLink link) { }
    }
}
