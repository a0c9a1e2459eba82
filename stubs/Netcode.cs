// Stand-in for Unity Netcode for GameObjects: a host's and a client's managers in one process passing named
// messages at once, byte buffers of unmanaged values, and spawned-object ids.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager
    {
        private static readonly Dictionary<ulong, NetworkManager> Peers = new();

        // Host side: a peer in this process; client id 0 is the host.
        public NetworkManager(ulong clientId)
        {
            LocalClientId = clientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            Peers[clientId] = this;
        }

        // Host side: the side this process plays now.
        public static NetworkManager Singleton { get; set; }
        public ulong LocalClientId { get; }
        public bool IsServer => LocalClientId == 0;
        public CustomMessagingManager CustomMessagingManager { get; }
        public NetworkSpawnManager SpawnManager { get; } = new();
        internal static NetworkManager Peer(ulong clientId) => Peers.GetValueOrDefault(clientId);
    }

    public class NetworkSpawnManager
    {
        internal ulong lastId;
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
    }

    // Ids count up per manager, so a host and a client that spawn in the same order agree on them.
    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        /// <summary>
        /// Unlike Netcode, which lets only the server spawn and gives clients the server's ids,
        /// this stub spawns on whichever side Singleton is and takes the next number from that
        /// side's own counter, so a client that spawns gets an id of its own.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkSpawnManager spawns = NetworkManager.Singleton.SpawnManager;
            NetworkObjectId = ++spawns.lastId;
            IsSpawned = true;
            spawns.SpawnedObjects[NetworkObjectId] = this;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();

        internal CustomMessagingManager(NetworkManager owner) => _owner = owner;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        // Delivered at once; while the receiver handles it, NetworkManager.Singleton is the receiving side.
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            NetworkManager to = NetworkManager.Peer(clientId);
            if (to == null || !to.CustomMessagingManager._handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) return;
            NetworkManager current = NetworkManager.Singleton;
            NetworkManager.Singleton = to;
            try { handler(_owner.LocalClientId, new FastBufferReader(messageStream.ToArray())); }
            finally { NetworkManager.Singleton = current; }
        }
    }

    // Grows from its size up to maxSize; writing past that throws.
    public class FastBufferWriter(int size, Allocator allocator, int maxSize = -1) : IDisposable
    {
        private readonly int _maxSize = Math.Max(size, maxSize);
        private byte[] _buffer = new byte[size];
        private int _length;

        public void WriteValueSafe<T>(ref T value) where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            if (_length + n > _maxSize) throw new OverflowException("Writing past the end of the buffer");
            if (_length + n > _buffer.Length) Array.Resize(ref _buffer, Math.Min(_maxSize, Math.Max(_buffer.Length * 2, _length + n)));
            MemoryMarshal.Write(_buffer.AsSpan(_length), in value);
            _length += n;
        }

        public byte[] ToArray() => _buffer[.._length];
        /// <summary>
        /// Disposing frees nothing here, and the allocator argument is ignored; in Netcode the
        /// writer holds native memory that Dispose releases.
        /// </summary>
        public void Dispose() { }
    }

    public class FastBufferReader(byte[] data)
    {
        private int _position;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            if (_position + n > data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(data.AsSpan(_position));
            _position += n;
        }
    }
}
