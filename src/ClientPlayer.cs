/*
 * Mirrors each spawned player on a client: the PlayerSpawned handler reads id, name, position and
 * rotation, instantiates the client prefab there and files it by id in a static table. A second
 * spawn for the same id replaces the entry, and OnDestroy removes an entry only while it still
 * points at this object, so a stale copy cannot remove its replacement.
 */
using System.Collections.Generic;
using Riptide;
using UnityEngine;

namespace Riptide.Demos.Steam.PlayerHosted
{
    /// <summary>
    /// Client-side view of a player, keyed by its client id.
    /// </summary>
    public class ClientPlayer : MonoBehaviour
    {
        public static Dictionary<ushort, ClientPlayer> list = new Dictionary<ushort, ClientPlayer>();

        public ushort Id { get; private set; }
        public string Username { get; private set; }

        void OnDestroy()
        {
            if (list.TryGetValue(Id, out var player) && ReferenceEquals(player, this))
                list.Remove(Id);
        }

        [MessageHandler((ushort)PlayerServerToClientId.PlayerSpawned)]
        static void OnPlayerSpawned(Message message)
        {
            ushort id = message.GetUShort();
            string username = message.GetString();
            Vector3 pos = message.GetVector3();
            Quaternion rot = message.GetQuaternion();

            var player = Instantiate(NetworkManager.Singleton.clientPlayerPrefab, pos, rot).GetComponent<ClientPlayer>();
            player.name = $"[CLI] Player {id} ({username})";
            player.Id = id;
            player.Username = username;
            list[id] = player;
        }
    }
}
