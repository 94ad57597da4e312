// Stand-in for Unity Netcode's named messages: CustomMessagingManager (named handlers; a message's
// bytes handed to the peer it is addressed to), NetworkDelivery and the byte buffers FastBufferWriter
// and FastBufferReader (copies of one buffer share its position, as the native handle's do).
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkDelivery { UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class CustomMessagingManager : Il2CppSystem.Object
    {
        /// <summary>The largest message a delivery that does not fragment carries.</summary>
        internal const int NonFragmentedMax = 1300;

        public sealed class HandleNamedMessageDelegate : Il2CppSystem.Delegate
        {
            internal HandleNamedMessageDelegate(Delegate target) : base(target) { }
            public void Invoke(ulong senderClientId, FastBufferReader messagePayload) =>
                ((Action<ulong, FastBufferReader>)Target)(senderClientId, messagePayload);
            public static implicit operator HandleNamedMessageDelegate(Action<ulong, FastBufferReader> handler) =>
                DelegateSupport.ConvertDelegate<HandleNamedMessageDelegate>(handler);
        }

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();

        internal CustomMessagingManager(NetworkManager manager) { _manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        /// <summary>Hands the written bytes to the remote peer <paramref name="clientId"/>; a message to
        /// anyone else (not connected, or another client of a client's host) goes nowhere.</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (networkDelivery != NetworkDelivery.ReliableFragmentedSequenced && messageStream.Length > NonFragmentedMax)
                throw new OverflowException($"Given message size ({messageStream.Length} bytes) is greater than the maximum allowed for the selected delivery method ({NonFragmentedMax} bytes). Try using ReliableFragmentedSequenced delivery method instead.");
            if (_manager.Peers.TryGetValue(clientId, out var peer))
                peer.Received.Add(new StandInHost.NamedMessage(messageName, messageStream.ToArray(), networkDelivery));
        }

        /// <summary>A message from a remote peer reaches the handler registered under its name, if any.</summary>
        internal void Deliver(ulong sender, string name, byte[] bytes)
        {
            if (_handlers.TryGetValue(name, out var handler)) handler.Invoke(sender, new FastBufferReader(bytes));
        }
    }

    /// <summary>A remote game of the session: the character and skin its player picked, and what the local game
    /// sent it, in order.</summary>
    internal sealed class RemotePeer
    {
        internal readonly ulong ClientId;
        internal readonly CharacterId Character;
        internal readonly SkinId Skin;
        internal readonly List<StandInHost.NamedMessage> Received = new();
        internal RemotePeer(ulong clientId, CharacterId character, SkinId skin) { ClientId = clientId; Character = character; Skin = skin; }
    }

    public struct FastBufferWriter : IDisposable
    {
        private sealed class Buffer { internal byte[] Bytes; internal int Position, MaxSize; }
        private readonly Buffer _b;

        /// <summary>Holds <paramref name="size"/> bytes, growing up to <paramref name="maxSize"/> when that is larger.</summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _b = new Buffer { Bytes = new byte[size], MaxSize = Math.Max(size, maxSize) };
        }

        /// <summary>The bytes written so far.</summary>
        public int Length => _b.Position;

        public void WriteByteSafe(byte value)
        {
            Room(1);
            _b.Bytes[_b.Position++] = value;
        }

        public void WriteBytesSafe(Il2CppStructArray<byte> value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length - offset;
            Room(size);
            for (int i = 0; i < size; i++) _b.Bytes[_b.Position++] = value[offset + i];
        }

        public void Dispose() => _b.Bytes = null;

        internal byte[] ToArray() => _b.Bytes.AsSpan(0, _b.Position).ToArray();

        private void Room(int n)
        {
            var need = _b.Position + n;
            if (need <= _b.Bytes.Length) return;
            if (need > _b.MaxSize) throw new OverflowException("Writing past the end of the buffer");
            Array.Resize(ref _b.Bytes, Math.Min(_b.MaxSize, Math.Max(need, 2 * _b.Bytes.Length)));
        }
    }

    public struct FastBufferReader
    {
        private sealed class Buffer { internal byte[] Bytes; internal int Position; }
        private readonly Buffer _b;

        internal FastBufferReader(byte[] bytes) { _b = new Buffer { Bytes = bytes }; }

        public void ReadByteSafe(out byte value)
        {
            Have(1);
            value = _b.Bytes[_b.Position++];
        }

        /// <summary>Reads <paramref name="size"/> bytes into <paramref name="value"/> from <paramref name="offset"/> on.</summary>
        public void ReadBytesSafe(ref Il2CppStructArray<byte> value, int size, int offset = 0)
        {
            Have(size);
            for (int i = 0; i < size; i++) value[offset + i] = _b.Bytes[_b.Position++];
        }

        private void Have(int n)
        {
            if (n < 0 || _b.Position + n > _b.Bytes.Length) throw new OverflowException("Reading past the end of the buffer");
        }
    }
}
