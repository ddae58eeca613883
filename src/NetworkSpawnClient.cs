/*
 * Mirrors server-spawned objects on the client. Each spawn message carries a network id, a prefab
 * id, a position and a rotation. The handler instantiates the registry's client prefab, gives it a
 * link component and records it by network id. A despawn message destroys that object and drops
 * the entry. The map is static, so it outlives this component.
 */
using System.Collections.Generic;
using UnityEngine;
using Riptide;

namespace Riptide.Demos.Steam.PlayerHosted
{
    public class NetworkSpawnClient : MonoBehaviour
    {
        [Header("Assign registry asset")]
        [SerializeField] private NetworkSpawnRegistry registry;
        public static NetworkSpawnClient Instance { get; private set; }
        /// <summary>
        /// Unlike the other singletons in this code, this one is not marked DontDestroyOnLoad.
        /// </summary>
        void Awake() { if (Instance && Instance != this) { Destroy(gameObject); return; } Instance = this; }
        static readonly Dictionary<uint, GameObject> instances = new Dictionary<uint, GameObject>();

        [MessageHandler((ushort)ObjServerToClientId.SpawnObject)]
        static void OnSpawn(Message m)
        {
            uint netId = m.GetUInt();
            ushort prefabId = m.GetUShort();
            Vector3 pos = m.GetVector3();
            Quaternion rot = m.GetQuaternion();

            // A repeated netId (e.g. a second snapshot) keeps the object already there.
            if (instances.TryGetValue(netId, out var existing) && existing) return;

            // Instance must be set and have a registry assigned before any spawn message arrives,
            // because neither is checked here.
            if (Instance.registry.TryGetClientPrefab(prefabId, out var prefab))
            {
                var go = GameObject.Instantiate(prefab, pos, rot);
                go.name = $"[CLI] NetObj {netId} (id {prefabId})";
                var link = go.GetComponent<ClientNetObjectLink>();
                if (link == null) link = go.AddComponent<ClientNetObjectLink>();
                link.Init(netId, prefabId);
                // Only objects that were instantiated are recorded, so after a missing prefab a
                // later despawn for that id finds nothing.
                instances[netId] = go;
            }
            else
            {
                Debug.LogError($"[NetworkSpawnClient] Missing client prefab for {prefabId}");
            }
        }

        [MessageHandler((ushort)ObjServerToClientId.DespawnObject)]
        static void OnDespawn(Message m)
        {
            uint netId = m.GetUInt();
            if (instances.TryGetValue(netId, out var go))
            {
                // The Unity null check skips an object already destroyed elsewhere, for example by
                // a scene load, while still removing its stale entry.
                if (go) Destroy(go);
                instances.Remove(netId);
            }
        }

        /// <summary>
        /// Registered so the end-of-snapshot marker has a handler; it reads no payload.
        /// </summary>
        [MessageHandler((ushort)ObjServerToClientId.SnapshotDone)]
        static void OnSnapshotDone(Message m) { }
    }
}
