namespace Riptide.Demos.Steam.PlayerHosted
{
    using UnityEngine;

    /// <summary>
    /// Enable this object only on the client whose ClientPlayer matches our local connection id.
    /// Useful for HUD/nameplate “myPlayerUI” children on a spawned player's head.
    /// </summary>
    public class EnableOnlyForLocalClient : MonoBehaviour
    {
        /// <summary>
        /// Visibility is decided once in Start and is not checked again if the local player
        /// registers later.
        /// </summary>
        void Start()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.Client == null || !nm.Client.IsConnected)
            {
                gameObject.SetActive(false); // not in a session; hide just in case
                return;
            }

            ushort myId = nm.Client.Id;

            // Find nearest ClientPlayer up the hierarchy (should be our holder)
            var holder = GetComponentInParent<ClientPlayer>();
            // Hidden unless the nearest ClientPlayer above is the one registered under our own
            // client id.
            if (holder == null || !ClientPlayer.list.TryGetValue(myId, out var mine) || holder != mine)
            {
                gameObject.SetActive(false);   // hide for non-owners
            }
        }
    }
}
