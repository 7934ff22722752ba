// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and the allocator enum of Unity.Collections:
// the network manager, named messages carried between a host and its clients over TCP, buffers that
// really serialize, and spawned network objects. Only named messages cross; RPCs run locally.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkBehaviour : MonoBehaviour { }

    public class NetworkObject : MonoBehaviour
    {
        internal static readonly Dictionary<ulong, NetworkObject> Spawned = new Dictionary<ulong, NetworkObject>();
        static ulong lastId;

        public ulong NetworkObjectId { get; private set; }

        public void Spawn()
        {
            NetworkObjectId = ++lastId;
            Spawned[NetworkObjectId] = this;
        }

        public void Despawn() => Spawned.Remove(NetworkObjectId);
    }

    public struct NetworkObjectReference
    {
        readonly ulong id;

        public NetworkObjectReference(NetworkObject networkObject) { id = networkObject.NetworkObjectId; }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        /// <summary>False once the object is despawned.</summary>
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
            => NetworkObject.Spawned.TryGetValue(id, out networkObject);
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public NetworkManager(bool isServer)
        {
            IsServer = isServer;
            CustomMessagingManager = new CustomMessagingManager(this);
            Singleton = this;
        }

        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; }
        public event Action<ulong> OnClientConnectedCallback;

        /// <summary>The peers by client id: a host's clients, or a client's host.</summary>
        internal readonly Dictionary<ulong, Peer> Peers = new Dictionary<ulong, Peer>();

        /// <summary>
        /// Listens for clients. Each gets the next client id; what arrives is handled under a lock
        /// on this manager, which the game's own loop takes too.
        /// </summary>
        public void StartHost(string address, int port)
        {
            var listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            new Thread(() =>
            {
                for (ulong id = 1; ; id++)
                {
                    var peer = new Peer(this, listener.AcceptTcpClient(), id);
                    peer.Write(BitConverter.GetBytes(id));
                    lock (this) Peers[id] = peer;
                    peer.Listen();
                    lock (this) OnClientConnectedCallback?.Invoke(id);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Connects to a host, which tells this client its id.</summary>
        public void StartClient(string address, int port)
        {
            var peer = new Peer(this, new TcpClient(address, port), ServerClientId);
            LocalClientId = BitConverter.ToUInt64(peer.Read(), 0);
            Peers[ServerClientId] = peer;
            peer.Listen();
        }
    }

    /// <summary>One TCP connection; each frame is a message name and its payload.</summary>
    internal sealed class Peer
    {
        readonly NetworkManager manager;
        readonly ulong id;
        readonly BinaryReader reader;
        readonly BinaryWriter writer;

        internal Peer(NetworkManager manager, TcpClient tcp, ulong id)
        {
            this.manager = manager;
            this.id = id;
            reader = new BinaryReader(tcp.GetStream());
            writer = new BinaryWriter(tcp.GetStream());
        }

        internal void Send(string messageName, byte[] payload)
        {
            lock (writer)
            {
                writer.Write(messageName);
                Write(payload);
            }
        }

        internal void Write(byte[] bytes)
        {
            lock (writer)
            {
                writer.Write(bytes.Length);
                writer.Write(bytes);
                writer.Flush();
            }
        }

        internal byte[] Read() => reader.ReadBytes(reader.ReadInt32());

        /// <summary>Hands each message to the handler registered under its name, until the peer goes.</summary>
        internal void Listen() => new Thread(() =>
        {
            try
            {
                while (true)
                {
                    string name = reader.ReadString();
                    byte[] payload = Read();
                    lock (manager) manager.CustomMessagingManager.Deliver(name, id, payload);
                }
            }
            catch (IOException) { }
            lock (manager) manager.Peers.Remove(id);
        }) { IsBackground = true }.Start();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>To this process's own client id, its own handler; else to that peer, if connected.</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientId == manager.LocalClientId) Deliver(messageName, clientId, messageStream.ToArray());
            else if (manager.Peers.TryGetValue(clientId, out Peer peer)) peer.Send(messageName, messageStream.ToArray());
        }

        internal void Deliver(string messageName, ulong senderClientId, byte[] payload)
        {
            if (handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler))
                using (var reader = new FastBufferReader(payload)) handler(senderClientId, reader);
        }
    }

    /// <summary>A struct over a shared buffer, as Unity's is over native memory, so copies write to one buffer.</summary>
    public struct FastBufferWriter : IDisposable
    {
        readonly MemoryStream buffer;
        readonly int capacity;

        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1)
        {
            buffer = new MemoryStream();
            capacity = Math.Max(size, maxSize);
        }

        public void WriteValueSafe(in byte value) => Write(new[] { value });

        /// <summary>The length, then each character in two bytes.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            Write(BitConverter.GetBytes((uint)s.Length));
            Write(Encoding.Unicode.GetBytes(s));
        }

        void Write(byte[] bytes)
        {
            if (buffer.Length + bytes.Length > capacity) throw new OverflowException("Writing past the end of the buffer");
            buffer.Write(bytes, 0, bytes.Length);
        }

        public byte[] ToArray() => buffer.ToArray();

        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly BinaryReader reader;

        public FastBufferReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            int length = (int)reader.ReadUInt32();
            s = Encoding.Unicode.GetString(reader.ReadBytes(length * 2));
        }

        public void Dispose() { }
    }
}
