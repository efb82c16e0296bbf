// Stand-in for Unity Netcode's FastBufferWriter/Reader and CustomMessagingManager (and Unity.Collections.Allocator): bytes really written and read; messages to this machine run its handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    static class Size<T> where T : unmanaged { public static readonly int N = MemoryMarshal.AsBytes(new T[1].AsSpan()).Length; }

    public class FastBufferWriter : IDisposable
    {
        byte[] buf;
        readonly int max;
        public int Position { get; private set; }
        public int Length { get; private set; }

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buf = new byte[size];
            max = Math.Max(size, maxSize);
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int end = Position + Size<T>.N;
            if (end > max) throw new OverflowException("Writing past the end of the buffer");
            if (end > buf.Length) Array.Resize(ref buf, Math.Min(max, Math.Max(end, buf.Length * 2)));
            T v = value;
            MemoryMarshal.Write(buf.AsSpan(Position), ref v);
            Position = end;
            Length = Math.Max(Length, end);
        }

        public byte[] ToArray() => buf.AsSpan(0, Length).ToArray();
        /// <summary>
        /// There is nothing to free here, because the bytes are a managed array. Netcode's writer
        /// holds native memory that Dispose releases.
        /// </summary>
        public void Dispose() { }
    }

    public class FastBufferReader : IDisposable
    {
        readonly byte[] buf;
        public int Position { get; private set; }
        public int Length => buf.Length;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
            => buf = buffer.AsSpan(offset, length < 0 ? buffer.Length - offset : length).ToArray();

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int n = Size<T>.N;
            if (Position + n > buf.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(buf.AsSpan(Position, n));
            Position += n;
        }

        public void Dispose() { }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        /// <summary>Host hook: (name, client id, bytes) of each named message sent to a connected remote peer.</summary>
        public event Action<string, ulong, byte[]> SentToPeer;

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => SendNamedMessage(messageName, new[] { clientId }, messageStream, networkDelivery);

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // The delivery argument is ignored here, unlike Netcode, which picks the transport
            // channel by it.
            byte[] data = messageStream.ToArray();
            foreach (ulong id in clientIds)
            {
                if (!manager.ConnectedClientsIds.Contains(id)) continue;
                if (id == manager.LocalClientId) ReceiveFromPeer(messageName, id, data);
                else SentToPeer?.Invoke(messageName, id, data);
            }
        }

        /// <summary>Host hook: a named message from client senderClientId arrives at this machine; its handler reads the bytes.</summary>
        public void ReceiveFromPeer(string name, ulong senderClientId, byte[] data)
        {
            if (!handlers.TryGetValue(name, out var h)) return;
            using var reader = new FastBufferReader(data, Allocator.Temp);
            try { h(senderClientId, reader); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }
    }
}
