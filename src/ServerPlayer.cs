/*
 * Creates the server side of each player once its client names itself. The Name handler first
 * sends the newcomer a PlayerSpawned for every player already listed, then Spawn places the new
 * player at a spawn pose, files it by client id and broadcasts its PlayerSpawned to all clients,
 * the newcomer included. Messages carry id, name, position and rotation in the order ClientPlayer
 * reads them.
 */
using System.Collections.Generic;
using Riptide;
using UnityEngine;

namespace Riptide.Demos.Steam.PlayerHosted
{
    /// <summary>
    /// Host-side player object, one per connected client.
    /// </summary>
    public class ServerPlayer : MonoBehaviour
    {
        public static Dictionary<ushort, ServerPlayer> List { get; } = new Dictionary<ushort, ServerPlayer>();

        public ushort Id { get; private set; }
        public string Username { get; private set; }

        void OnDestroy()
        {
            if (List.TryGetValue(Id, out var player) && ReferenceEquals(player, this))
                List.Remove(Id);
        }

        public static void Spawn(ushort id, string username)
        {
            // Fallback pose when the scene has no ServerSpawnPoints: one unit above the origin,
            // unrotated.
            var pos = new Vector3(0f, 1f, 0f);
            var rot = Quaternion.identity;
            if (ServerSpawnPoints.Instance != null)
                ServerSpawnPoints.Instance.TryGetSpawnPose(out pos, out rot);

            var player = Instantiate(NetworkManager.Singleton.serverPlayerPrefab, pos, rot).GetComponent<ServerPlayer>();
            player.name = $"[SRV] Player {id} ({username})";
            player.Id = id;
            player.Username = username;
            // A repeated id replaces the older entry; OnDestroy removes an entry only while it
            // still points at its own object.
            List[id] = player;

            NetworkManager.Singleton.Server.SendToAll(SpawnedMessage(player));
        }

        static Message SpawnedMessage(ServerPlayer player)
        {
            var m = Message.Create(MessageSendMode.Reliable, PlayerServerToClientId.PlayerSpawned);
            m.AddUShort(player.Id).AddString(player.Username);
            m.AddVector3(player.transform.position).AddQuaternion(player.transform.rotation);
            return m;
        }

        [MessageHandler((ushort)PlayerClientToServerId.Name)]
        static void OnName(ushort fromClientId, Message message)
        {
            // The newcomer first learns of everyone already here, then everyone learns of it.
            foreach (var other in List.Values)
                NetworkManager.Singleton.Server.Send(SpawnedMessage(other), fromClientId);

            Spawn(fromClientId, message.GetString());
        }
    }
}
