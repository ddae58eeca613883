/*
 * Checks interaction requests on the server. Interactables register under their network id. Each
 * client request is rate-limited per sender and resolved to the target and to the sender's
 * ServerPlayer. It then reaches the target only if the target accepts that player. Both maps are
 * static, so they are shared by every instance of this component.
 */
using System.Collections.Generic;
using UnityEngine;
using Riptide;

namespace Riptide.Demos.Steam.PlayerHosted
{
    public class ServerInteractSystem : MonoBehaviour
    {
        [SerializeField] private float perClientCooldown = 0.1f;

        static readonly Dictionary<uint, InteractableServerBase> _byNetId = new();
        static readonly Dictionary<ushort, float> _nextAllowedTime = new(); // anti-spam

        void OnEnable()
        {
        }

        public static void Register(uint netId, InteractableServerBase obj)
        {
            // Id 0 is refused, and the spawner never hands out that id.
            if (netId == 0 || obj == null) return;
            _byNetId[netId] = obj;
        }

        public static void Unregister(uint netId, InteractableServerBase obj)
        {
            if (netId == 0) return;
            // Removes the entry only when the stored object is the caller, so a stale object
            // unregistering cannot remove a newer one registered under the same id.
            if (_byNetId.TryGetValue(netId, out var cur) && cur == obj)
                _byNetId.Remove(netId);
        }

        [MessageHandler((ushort)ObjClientToServerId.PlayerTryInteract)]
        static void TryInteract(ushort fromClientId, Message msg)
        {
            uint targetNetId = msg.GetUInt();

            // simple rate-limit by client id
            float now = Time.time;
            // A request within 0.1 seconds of the last stamped one is dropped; for example, after
            // a stamp at 5.00 a request at 5.05 is dropped and one at 5.10 passes.
            if (_nextAllowedTime.TryGetValue(fromClientId, out float next) && now < next) return;
            // The stamp is set before the target lookup, so a request naming an unknown target
            // still starts the cooldown.
            _nextAllowedTime[fromClientId] = now + 0.1f;

            if (!_byNetId.TryGetValue(targetNetId, out var obj) || obj == null) return;

            // Get server-authoritative ServerPlayer instance
            if (!ServerPlayer.List.TryGetValue(fromClientId, out var player) || player == null) return;

            // Validate server-side
            if (!obj.CanInteract(player)) return;

            // Let the object decide
            obj.OnInteract(player);
        }
    }
}
