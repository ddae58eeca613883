namespace Riptide.Demos.Steam.PlayerHosted
{
    using UnityEngine;
    using UnityEngine.SceneManagement;
    using Riptide;

    // Requests the server's current spawn snapshot once after joining.
    public class RequestSpawnSnapshotOnJoin : MonoBehaviour
    {
        // Wait until a ClientPlayer is spawned before requesting (recommended).
        public bool waitForLocalPlayer = true;

        // How often to poll for connection/local player while waiting (seconds).
        public float pollInterval = 0.2f;

        private bool _sent;

        /// <summary>
        /// Runs on every enable, and disabling stops the coroutine. _sent stops a re-enable after
        /// sending from asking again.
        /// </summary>
        private void OnEnable()
        {
            StartCoroutine(WaitThenSend());
        }

        private System.Collections.IEnumerator WaitThenSend()
        {
            // One wait object is reused. A non-positive interval falls back to 0.2 s.
            var wait = new WaitForSeconds(pollInterval <= 0f ? 0.2f : pollInterval);

            // 1) Wait for client/connection
            while (!IsClientConnected())
                yield return wait;

            // 2) (Optional) Wait for local player object to exist (ensures you’re “in scene”)
            if (waitForLocalPlayer)
            {
                // Our entry in ClientPlayer.list appears once the local ClientPlayer is built
                // under our client id.
                while (!HasLocalPlayer())
                    yield return wait;
            }

            // 3) Fire the request once
            if (!_sent)
            {
                // The request carries no payload.
                var msg = Message.Create(MessageSendMode.Reliable, ObjClientToServerId.RequestSpawnSnapshot);
                NetworkManager.Singleton.Client.Send(msg);
                _sent = true;
            }
        }

        private bool IsClientConnected()
        {
            return NetworkManager.Singleton != null
                   && NetworkManager.Singleton.Client != null
                   && NetworkManager.Singleton.Client.IsConnected;
        }

        private bool HasLocalPlayer()
        {
            // Once the client builds its own ClientPlayer, ClientPlayer.list holds our connection id.
            var cli = NetworkManager.Singleton.Client;
            return ClientPlayer.list != null && cli != null && ClientPlayer.list.ContainsKey(cli.Id);
        }
    }
}
