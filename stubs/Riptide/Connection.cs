// Replacement for the Riptide networking library, written for this project: only the members the scripts call, over TCP.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Riptide
{
    // One TCP link. A background thread hands on each whole frame it reads, then null once the link is closed.
    public class Connection
    {
        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private readonly Action<Connection, Message> _received;

        public ushort Id { get; internal set; }

        internal Connection(TcpClient tcp, Action<Connection, Message> received)
        {
            _tcp = tcp;
            _tcp.NoDelay = true;
            _stream = tcp.GetStream();
            _received = received;
            new Thread(Read) { IsBackground = true }.Start();
        }

        private void Read()
        {
            var header = new byte[4];
            try
            {
                while (true)
                {
                    _stream.ReadExactly(header);
                    var payload = new byte[BitConverter.ToInt32(header)];
                    _stream.ReadExactly(payload);
                    _received(this, Message.FromPayload(payload));
                }
            }
            catch (Exception) { } // any failure ends the link
            _received(this, null);
        }

        // A broken link is noticed by the reader.
        internal void Send(Message message)
        {
            lock (_stream)
            {
                try { _stream.Write(message.ToFrame()); }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            }
        }

        internal void Close() => _tcp.Close();
    }
}
