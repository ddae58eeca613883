using Riptide;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Riptide.Demos.Steam.PlayerHosted
{
    /// <summary>
    /// Client half of the level change: loads the scene the host names, then asks for game state
    /// and reports the scene ready.
    /// </summary>
    public class ClientSceneCoordinator : MonoBehaviour
    {
        public static ClientSceneCoordinator I { get; private set; }

        [Header("Events")]
        public UnityEvent<string> onSceneLoadedClientSide;

        void Awake()
        {
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
            DontDestroyOnLoad(gameObject);
        }

        [MessageHandler((ushort)SceneServerToClientId.LoadScene)]
        static void OnLoadScene(Message msg)
        {
            string scene = msg.GetString();
            // Ignored if no instance exists yet, so a LoadScene arriving before Awake is dropped.
            if (I != null) I.StartCoroutine(I.LoadAndAck(scene));
        }

        System.Collections.IEnumerator LoadAndAck(string sceneName)
        {
            // On the host, ServerSceneCoordinator loads the scene already (a second load would drop
            // the objects the first one spawned), so the ack only waits for that load.
            if (NetworkManager.Singleton.Server.IsRunning)
                while (ServerSceneCoordinator.I.CurrentScene != sceneName) yield return null;
            else
            {
                var op = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Single);
                while (!op.isDone) yield return null;
            }

            onSceneLoadedClientSide?.Invoke(sceneName);

            // The state request goes before SceneReady so the snapshot request is queued before
            // the host can respawn players.
            var request = Message.Create(MessageSendMode.Reliable, SceneClientToServerId.RequestGameState);
            NetworkManager.Singleton.Client.Send(request);
            var ready = Message.Create(MessageSendMode.Reliable, SceneClientToServerId.SceneReady);
            // The host drops this ack unless the name matches the scene it loads or has loaded.
            ready.AddString(sceneName);
            NetworkManager.Singleton.Client.Send(ready);
        }

        [MessageHandler((ushort)SceneServerToClientId.GameStateSnapshot)]
        static void OnGameState(Message msg)
        {
            // Consume so no leftover bytes remain.
            msg.GetInt();               // totalMoney
            // Reads must mirror the writer's order: money, count, then count id/health pairs.
            int count = msg.GetInt();   // pairs
            for (int i = 0; i < count; i++)
            {
                msg.GetUShort();        // id
                msg.GetInt();           // health
            }
        }
        

    }
}
