using System.Collections.Generic;
using Riptide;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Riptide.Demos.Steam.PlayerHosted
{
    /// <summary>
    /// Host-side level change: despawns everything, tells clients to load, then respawns players
    /// once every remembered client has acked.
    /// </summary>
    public class ServerSceneCoordinator : MonoBehaviour
    {
        public static ServerSceneCoordinator I { get; private set; }
        public string CurrentScene { get; private set; } = "";
        string _loadingScene; // set while the host loads it

        readonly HashSet<ushort> _awaiting = new HashSet<ushort>();
        readonly Dictionary<ushort, string> _usernamesToRespawn = new Dictionary<ushort, string>();

        void Awake()
        {
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
            DontDestroyOnLoad(gameObject); // lives across loads
            
        }

        /// <summary>Call this (server only) to change scenes for everyone.</summary>
        public void StartLevel(string sceneName)
        {
            if (NetworkManager.Singleton?.Server == null || !NetworkManager.Singleton.Server.IsRunning)
            {
                Debug.LogWarning("No server running.");
                return;
            }

            // Remember who was connected (we’ll respawn them after load)
            _usernamesToRespawn.Clear();
            // Snapshot taken before player objects are destroyed, since ServerPlayer.List is read
            // here.
            foreach (var kv in ServerPlayer.List)
                _usernamesToRespawn[kv.Key] = kv.Value.Username;


            // 0) Despawn any server-spawned net objects so they transit cleanly.
            if (NetworkSpawnServer.Instance != null)
            {
                // Clients get DespawnObject for each object before LoadScene, so old objects never
                // outlive the scene.
                NetworkSpawnServer.Instance.DespawnAll();
            }


            // destroy the server-side player objects for the old scene
            foreach (var player in new List<ServerPlayer>(ServerPlayer.List.Values))
                if (player) Destroy(player.gameObject);

            // Who must confirm the new scene is ready
            _awaiting.Clear();
            // Only players present now are waited on; a client joining mid-load is not.
            foreach (var pid in _usernamesToRespawn.Keys) _awaiting.Add(pid);

            // 1) Tell everyone to change scene
            var m = Message.Create(MessageSendMode.Reliable, SceneServerToClientId.LoadScene);
            m.AddString(sceneName);
            NetworkManager.Singleton.Server.SendToAll(m);

            // Host also loads the scene
            _loadingScene = sceneName;
            StartCoroutine(LoadOnHost(sceneName));
        }

        System.Collections.IEnumerator LoadOnHost(string sceneName)
        {
            var op = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Single);
            while (!op.isDone) yield return null;
            _loadingScene = null;
            CurrentScene = sceneName;
            // With no one awaiting, players are respawned as soon as the host finishes loading.
            CheckAllReady(); // if no clients connected, respawn right away
        }

        [MessageHandler((ushort)SceneClientToServerId.SceneReady)]
        static void OnClientSceneReady(ushort fromClientId, Message msg)
        {
            string scene = msg.GetString();
            // Acks for another scene are ignored and that client stays awaited; one that arrives
            // while the host still loads is counted, and the host's load finishes the check.
            if (I == null || (I._loadingScene ?? I.CurrentScene) != scene) return;

            I._awaiting.Remove(fromClientId);
            if (I._loadingScene == null) I.CheckAllReady();
        }


        void CheckAllReady()
        {
            // Stays blocked while any remembered client has not acked, including one that
            // disconnected.
            if (_awaiting.Count > 0) return;

            // Respawn fresh players ONLY after the target scene is live
            foreach (var kv in _usernamesToRespawn)
                ServerPlayer.Spawn(kv.Key, kv.Value);

            // Ensure health state exists and broadcast snapshot
            if (GameSessionManager.I != null)
            {
                // Make sure all current players exist in the dictionary
                foreach (var kv in _usernamesToRespawn)
                    GameSessionManager.I.EnsurePlayer(kv.Key);

                // Send every client the canonical house state now
                GameSessionManager.I.BroadcastSnapshot();   // always send (so UI updates to 0)
            }
        }
    }
}
