// Replacement for the Riptide networking library, written for this project: only the members the scripts call, over TCP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Riptide
{
    public class Client
    {
        private Connection _connection;
        private ConcurrentQueue<Message> _received;
        private Dictionary<ushort, Action<Message>> _handlers;

        // Set when Update takes the server's welcome.
        public bool IsConnected { get; private set; }
        public ushort Id { get; private set; }

        public event EventHandler Connected;

        // hostAddress is "host:port".
        public bool Connect(string hostAddress, byte messageHandlerGroupId = 0)
        {
            Disconnect();
            _handlers = Handlers.Find<Action<Message>>(messageHandlerGroupId);
            var tcp = new TcpClient();
            try
            {
                int colon = hostAddress.LastIndexOf(':');
                if (colon < 1)
                    throw new FormatException("expected host:port");
                // TcpClient.Connect blocks this call until the link is up or fails, so a failure
                // shows at once as false; Riptide's own Client.Connect returns after starting the
                // attempt and reports success later.
                tcp.Connect(hostAddress.Substring(0, colon).Trim('[', ']'), ushort.Parse(hostAddress.Substring(colon + 1)));
            }
            catch (Exception e)
            {
                tcp.Close();
                UnityEngine.Debug.LogError($"[Riptide] Could not connect to '{hostAddress}': {e.Message}");
                return false;
            }
            var queue = _received = new ConcurrentQueue<Message>();
            _connection = new Connection(tcp, (from, message) => queue.Enqueue(message));
            return true;
        }

        public void Disconnect()
        {
            _connection?.Close();
            _connection = null;
            _received = null;
            IsConnected = false;
            Id = 0;
        }

        // Dispatches what arrived, one message at a time.
        public void Update()
        {
            var queue = _received;
            while (queue != null && queue == _received && queue.TryDequeue(out Message message))
            {
                if (message == null)
                {
                    Disconnect();
                }
                else if (!IsConnected && message.Id == Server.WelcomeId)
                {
                    Id = message.GetUShort();
                    IsConnected = true;
                    Handlers.Run("Connected", () => Connected?.Invoke(this, EventArgs.Empty));
                }
                else
                {
                    Handlers.Dispatch(_handlers, message, handler => handler(message));
                }
            }
        }

        public void Send(Message message)
        {
            if (IsConnected)
                _connection.Send(message);
            else
                UnityEngine.Debug.LogWarning("[Riptide] Client not connected; message dropped");
        }
    }
}
