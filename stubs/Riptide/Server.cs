// Replacement for the Riptide networking library, written for this project: only the members the scripts call, over TCP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Riptide
{
    public class ServerConnectedEventArgs(Connection client) : EventArgs
    {
        public Connection Client { get; } = client;
    }

    public class Server
    {
        // Internal first message to each client, carrying its id.
        internal const ushort WelcomeId = ushort.MaxValue;

        private readonly Dictionary<ushort, Connection> _clients = new Dictionary<ushort, Connection>();
        private ConcurrentQueue<(Connection From, Message Message)> _received;
        private Dictionary<ushort, Action<ushort, Message>> _handlers;
        private TcpListener _listener;
        private ushort _maxClientCount;

        public bool IsRunning => _listener != null;

        public event EventHandler<ServerConnectedEventArgs> ClientConnected;

        public void Start(ushort port, ushort maxClientCount, byte messageHandlerGroupId = 0)
        {
            Stop();
            _handlers = Handlers.Find<Action<ushort, Message>>(messageHandlerGroupId);
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            _listener = listener;
            _maxClientCount = maxClientCount;
            _received = new ConcurrentQueue<(Connection, Message)>();
        }

        public void Stop()
        {
            _listener?.Stop();
            _listener = null;
            foreach (Connection client in _clients.Values)
                client.Close();
            _clients.Clear();
            _received = null;
        }

        // Accepts waiting clients (ids from 1), then dispatches what arrived, one message at a time.
        public void Update()
        {
            while (_listener != null && _listener.Pending())
            {
                TcpClient tcp = _listener.AcceptTcpClient();
                if (_clients.Count >= _maxClientCount)
                {
                    // A client beyond the limit is closed with no reason given, unlike Riptide,
                    // which rejects it as server full.
                    tcp.Close();
                    continue;
                }
                ushort id = 1;
                while (_clients.ContainsKey(id))
                    id++;
                var queue = _received;
                var client = _clients[id] = new Connection(tcp, (from, message) => queue.Enqueue((from, message))) { Id = id };
                client.Send(Message.Create(MessageSendMode.Reliable, WelcomeId).AddUShort(id));
                Handlers.Run("ClientConnected", () => ClientConnected?.Invoke(this, new ServerConnectedEventArgs(client)));
            }
            var received = _received;
            while (received != null && received == _received && received.TryDequeue(out var item))
            {
                if (item.Message != null)
                {
                    Handlers.Dispatch(_handlers, item.Message, handler => handler(item.From.Id, item.Message));
                    continue;
                }
                // A closed connection leaves with no event, unlike Riptide, which raises
                // ClientDisconnected.
                _clients.Remove(item.From.Id);
                item.From.Close();
            }
        }

        // Sending to an unknown id does nothing.
        public void Send(Message message, ushort toClientId)
        {
            // The message stays usable after sending, unlike Riptide, which returns it to its pool
            // unless shouldRelease is false.
            if (_clients.TryGetValue(toClientId, out Connection client))
                client.Send(message);
        }

        public void SendToAll(Message message)
        {
            foreach (Connection client in _clients.Values)
                client.Send(message);
        }
    }
}
