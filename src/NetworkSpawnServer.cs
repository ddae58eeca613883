/*
 * Acts as the server authority for networked objects. Spawn assigns increasing network ids,
 * records each object's prefab id and pose, can instantiate a server prefab, and broadcasts a
 * spawn message. Despawn removes the record, broadcasts a despawn message and destroys the server
 * copy. A client that connects later gets the recorded set again through SendSnapshot, which runs
 * on the server's connect event or when the client asks for it. IsReady follows whether this
 * component is enabled, and other scripts poll it before spawning.
 */
using System.Collections.Generic;
using UnityEngine;
using Riptide;

namespace Riptide.Demos.Steam.PlayerHosted
{
    public class NetworkSpawnServer : MonoBehaviour
    {
        [Header("Registry (single source of truth for IDs & prefabs)")]
        [Tooltip("ScriptableObject that maps prefabId -> (clientPrefab, serverPrefab)")]
        [SerializeField] private NetworkSpawnRegistry registry;

        [Header("Options")]
        [Tooltip("Instantiate the server-side prefab too (for physics/AI).")]
        [SerializeField] private bool alsoSpawnOnServer = true;
        [Tooltip("Send a SnapshotDone marker after sending all spawns on client connect.")]
        [SerializeField] private bool sendSnapshotDoneMarker = true;

        public static NetworkSpawnServer Instance { get; private set; }
        public static bool IsReady { get; private set; }
        /// <summary>
        /// Starts at 1, which keeps 0 free as the value Spawn returns when no server exists. Ids
        /// are not reused while this component lives.
        /// </summary>
        uint _nextNetId = 1;

        /// <summary>
        /// Only the pose at spawn time is stored, so a snapshot recreates objects where they first
        /// appeared, not where they are now.
        /// </summary>
        struct SpawnState { public uint netId; public ushort prefabId; public Vector3 pos; public Quaternion rot; }
        /// <summary>
        /// Holds records of live objects and is the source of snapshots; _serverInstances holds
        /// only the objects that got a server copy.
        /// </summary>
        readonly Dictionary<uint, SpawnState> _states = new Dictionary<uint, SpawnState>();
        readonly Dictionary<uint, GameObject> _serverInstances = new Dictionary<uint, GameObject>();

        void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        void OnEnable()
        {
            // Subscribes only if the server object exists at enable time, yet IsReady becomes true
            // either way.
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.Server != null)
                NetworkManager.Singleton.Server.ClientConnected += OnClientConnected;

            IsReady = true;
        }

        void OnDisable()
        {
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.Server != null)
                NetworkManager.Singleton.Server.ClientConnected -= OnClientConnected;

            IsReady = false;
        }

        public uint Spawn(ushort prefabId, Vector3 position, Quaternion rotation)
        {
            if (NetworkManager.Singleton == null || NetworkManager.Singleton.Server == null)
            { Debug.LogError("[NetworkSpawnServer] No NetworkManager/Server present!"); return 0; }


            // The first call yields 1 and the next yields 2.
            uint netId = _nextNetId++;
            var st = new SpawnState { netId = netId, prefabId = prefabId, pos = position, rot = rotation };
            _states[netId] = st;

            // Optional server-side instantiate (for physics/AI)
            if (alsoSpawnOnServer && registry != null && registry.TryGetServerPrefab(prefabId, out var serverPrefab) && serverPrefab != null)
            {
                // Reached only with the option on, a registry set and a non-null server prefab;
                // otherwise clients still receive the object, but no server copy exists.
                var srvGo = Object.Instantiate(serverPrefab, position, rotation);
                srvGo.name = $"[SRV] NetObj {netId} (id {prefabId})";
                _serverInstances[netId] = srvGo;

                var link = srvGo.GetComponent<NetworkSpawnLink>();
                // The link, when present, gets the same ids the clients receive, which pairs the
                // server copy with the client copies.
                if (link != null) link.Init(netId, prefabId);
            }

            // Notify clients
            var m = Message.Create(MessageSendMode.Reliable, ObjServerToClientId.SpawnObject);
            // The field order must match the reads in the client spawn handler: uint, ushort,
            // Vector3, Quaternion.
            m.AddUInt(netId); m.AddUShort(prefabId); m.AddVector3(position); m.AddQuaternion(rotation);
            NetworkManager.Singleton.Server.SendToAll(m);
            return netId;
        }

        public void Despawn(uint netId)
        {
            if (NetworkManager.Singleton == null || NetworkManager.Singleton.Server == null)
            { Debug.LogError("[NetworkSpawnServer] No NetworkManager/Server present!"); return; }

            // Only an id that is still recorded produces a despawn message, so calling Despawn
            // again for it sends nothing to clients.
            if (_states.Remove(netId))
            {
                var m = Message.Create(MessageSendMode.Reliable, ObjServerToClientId.DespawnObject);
                m.AddUInt(netId);
                NetworkManager.Singleton.Server.SendToAll(m);
            }

            if (_serverInstances.TryGetValue(netId, out var go))
            {
                if (go) Destroy(go);
                _serverInstances.Remove(netId);
            }
        }

        [ContextMenu("Despawn ALL")]
        public void DespawnAll()
        {
            // The keys are copied first because Despawn removes entries from _states, which would
            // break enumeration of the live collection.
            foreach (var id in new List<uint>(_states.Keys))
                Despawn(id);
        }

        [ContextMenu("Spawn Test (prefabId=100)")]
        void SpawnTest()
        {
            ushort id = 100;
            // Random x and z in the range -5 to 5, at height 1.
            var pos = new Vector3(Random.Range(-5f, 5f), 1f, Random.Range(-5f, 5f));
            Spawn(id, pos, Quaternion.identity);
        }

        public void SendSnapshot(ushort toClientId)
        {
            // Sends one reliable spawn message per record to this client only, in the same layout
            // as Spawn, followed by the optional marker after the last one.
            foreach (var kv in _states)
            {
                var s = kv.Value;
                var m = Message.Create(MessageSendMode.Reliable, ObjServerToClientId.SpawnObject);
                m.AddUInt(s.netId); m.AddUShort(s.prefabId); m.AddVector3(s.pos); m.AddQuaternion(s.rot);
                NetworkManager.Singleton.Server.Send(m, toClientId);
            }

            if (sendSnapshotDoneMarker)
            {
                var done = Message.Create(MessageSendMode.Reliable, ObjServerToClientId.SnapshotDone);
                NetworkManager.Singleton.Server.Send(done, toClientId);
            }
        }

        /// <summary>
        /// Both this handler and the request handler can run for the same client, which produces
        /// duplicate spawn messages; the client keeps its existing object for a repeated id.
        /// </summary>
        void OnClientConnected(object sender, Riptide.ServerConnectedEventArgs e)
        {
            // This fires when a client finishes connecting at net layer.
            SendSnapshot(e.Client.Id);
        }

        [MessageHandler((ushort)ObjClientToServerId.RequestSpawnSnapshot)]
        static void OnRequestSnapshot(ushort fromClientId, Message m)
        {
            if (Instance != null) Instance.SendSnapshot(fromClientId);
        }
    }
}
