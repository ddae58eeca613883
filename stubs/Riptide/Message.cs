// Replacement for the Riptide networking library, written for this project: only the members the scripts call, over TCP.
using System;
using System.Text;

namespace Riptide
{
    // Both go over the same TCP stream: every message arrives whole and in order.
    public enum MessageSendMode
    {
        Unreliable,
        Reliable
    }

    // Payload [ushort id][values], read back in the order they were written (both ends on this machine's byte order).
    public class Message
    {
        private byte[] _bytes;
        private int _writePos;
        private int _readPos = 2;

        private Message(byte[] bytes)
        {
            _bytes = bytes;
            _writePos = bytes.Length;
        }

        internal ushort Id => BitConverter.ToUInt16(_bytes, 0);

        public static Message Create(MessageSendMode sendMode, ushort id) => new Message(new byte[0]).AddUShort(id);

        public static Message Create(MessageSendMode sendMode, Enum id) => Create(sendMode, Convert.ToUInt16(id));

        internal static Message FromPayload(byte[] payload) => new Message(payload);

        // Frame [int32 length][payload]
        internal byte[] ToFrame()
        {
            var frame = new byte[4 + _writePos];
            BitConverter.TryWriteBytes(frame, _writePos);
            Array.Copy(_bytes, 0, frame, 4, _writePos);
            return frame;
        }

        public Message AddUShort(ushort value) => Add(BitConverter.GetBytes(value));
        public Message AddInt(int value) => Add(BitConverter.GetBytes(value));
        public Message AddUInt(uint value) => Add(BitConverter.GetBytes(value));
        public Message AddFloat(float value) => Add(BitConverter.GetBytes(value));

        public Message AddString(string value)
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(value ?? "");
            return AddInt(utf8.Length).Add(utf8);
        }

        public ushort GetUShort() => BitConverter.ToUInt16(Take(2));
        public int GetInt() => BitConverter.ToInt32(Take(4));
        public uint GetUInt() => BitConverter.ToUInt32(Take(4));
        public float GetFloat() => BitConverter.ToSingle(Take(4));
        public string GetString() => Encoding.UTF8.GetString(Take(GetInt()));

        private Message Add(byte[] bytes)
        {
            // Grows without limit, unlike Riptide, which throws once a message would pass its
            // maximum size.
            if (_writePos + bytes.Length > _bytes.Length)
                Array.Resize(ref _bytes, (_writePos + bytes.Length) * 2);
            bytes.CopyTo(_bytes, _writePos);
            _writePos += bytes.Length;
            return this;
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            // Throws here, unlike Riptide, which logs an error and returns a default value when
            // too few unread bits are left.
            if (count < 0 || _readPos + count > _writePos)
                throw new InvalidOperationException($"[Riptide] Read past the end of message {Id}");
            _readPos += count;
            return _bytes.AsSpan(_readPos - count, count);
        }
    }

    public static class MessageExtensions
    {
        public static Message AddVector3(this Message message, UnityEngine.Vector3 value)
            => message.AddFloat(value.x).AddFloat(value.y).AddFloat(value.z);

        public static UnityEngine.Vector3 GetVector3(this Message message)
            => new UnityEngine.Vector3(message.GetFloat(), message.GetFloat(), message.GetFloat());

        public static Message AddQuaternion(this Message message, UnityEngine.Quaternion value)
            => message.AddFloat(value.x).AddFloat(value.y).AddFloat(value.z).AddFloat(value.w);

        public static UnityEngine.Quaternion GetQuaternion(this Message message)
            => new UnityEngine.Quaternion(message.GetFloat(), message.GetFloat(), message.GetFloat(), message.GetFloat());
    }
}
