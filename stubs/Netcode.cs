// Stand-in for Unity Netcode, the game's network: a host and its clients over loopback TCP, each message sent as
// its name, its length and its bytes. What arrives is queued by a thread a connection and handed to the registered
// handlers on the main thread, in NetworkManager's Update, as the real one does each frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        private readonly Dictionary<ulong, NetworkStream> peers = new Dictionary<ulong, NetworkStream>();
        private readonly ConcurrentQueue<(ulong sender, string name, byte[] payload)> received = new ConcurrentQueue<(ulong, string, byte[])>();
        private TcpListener listener;
        private volatile bool listening;

        public bool IsListening => listening;
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds { get { lock (peers) return peers.Keys.Prepend(LocalClientId).ToList(); } }

        public void SetSingleton() => Singleton = this;

        /// <summary>Opens a lobby on 127.0.0.1 and returns its port; port 0 takes a free one.</summary>
        public int StartHost(int port)
        {
            // Netcode's own StartHost takes no port and returns a bool; this one listens on the
            // given loopback port and returns the port it got, so 0 yields a free one.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Start(true, ServerClientId);
            new Thread(Accept) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Joins the lobby on 127.0.0.1 at that port, under the id that the host hands out.</summary>
        public void StartClient(int port)
        {
            // Netcode's own StartClient takes no port and returns a bool; this one blocks on the
            // TCP connect and on the id the host writes first, and the connect throws when nothing
            // listens there.
            NetworkStream stream = new TcpClient(IPAddress.Loopback.ToString(), port).GetStream();
            Start(false, new BinaryReader(stream).ReadUInt64());
            Connect(ServerClientId, stream);
        }

        public void Shutdown()
        {
            listening = false;
            listener?.Stop();
            lock (peers) { foreach (NetworkStream stream in peers.Values) stream.Close(); peers.Clear(); }
        }

        private void Start(bool server, ulong id) { IsServer = server; LocalClientId = id; CustomMessagingManager = new CustomMessagingManager(this); listening = true; }

        private void Accept()
        {
            try
            {
                for (ulong id = 1; ; id++)
                {
                    NetworkStream stream = listener.AcceptTcpClient().GetStream();
                    new BinaryWriter(stream).Write(id);
                    Connect(id, stream);
                }
            }
            catch (Exception) { } // the listener was stopped
        }

        private void Connect(ulong id, NetworkStream stream)
        {
            lock (peers) peers[id] = stream;
            new Thread(() => Receive(id, stream)) { IsBackground = true }.Start();
        }

        private void Receive(ulong id, NetworkStream stream)
        {
            try
            {
                BinaryReader reader = new BinaryReader(stream);
                while (true) received.Enqueue((id, reader.ReadString(), reader.ReadBytes(reader.ReadInt32())));
            }
            catch (Exception) { } // the other side is gone, or this one shut down
            lock (peers) peers.Remove(id);
            // A client whose host is gone is out of the session.
            if (!IsServer) listening = false;
        }

        internal void Send(ulong clientId, string name, byte[] payload)
        {
            NetworkStream stream;
            lock (peers) if (!peers.TryGetValue(clientId, out stream)) return;
            MemoryStream frame = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(frame);
            writer.Write(name); writer.Write(payload.Length); writer.Write(payload);
            stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
        }

        private void Update()
        {
            while (received.TryDequeue(out var message)) CustomMessagingManager.Receive(message.sender, message.name, message.payload);
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// The delivery argument is ignored: every message goes down the one TCP stream in order,
        /// whatever is asked for.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            manager.Send(clientId, messageName, messageStream.ToArray());

        internal void Receive(ulong sender, string name, byte[] payload)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, new FastBufferReader(payload));
        }
    }

    /// <summary>A buffer of size bytes, or of maxSize where that is larger. A string takes 4 bytes of length, then
    /// 2 bytes a char, or 1 with oneByteChars. A value that does not fit throws.</summary>
    public sealed class FastBufferWriter : IDisposable
    {
        private readonly byte[] buffer;
        private int position;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { buffer = new byte[Math.Max(size, maxSize)]; }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            int charSize = oneByteChars ? 1 : 2;
            Reserve(4 + s.Length * charSize);
            Put((uint)s.Length, 4);
            foreach (char c in s) Put(c, charSize);
        }

        public void WriteValueSafe(in byte value) { Reserve(1); Put(value, 1); }

        private void Reserve(int bytes) { if (position + bytes > buffer.Length) throw new OverflowException("Writing past the end of the buffer"); }
        private void Put(uint value, int bytes) { for (int i = 0; i < bytes; i++) buffer[position++] = (byte)(value >> 8 * i); }
        internal byte[] ToArray() => buffer.Take(position).ToArray();
        /// <summary>
        /// Frees nothing, where the real writer releases its native buffer.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] buffer;
        private int position;

        internal FastBufferReader(byte[] buffer) { this.buffer = buffer; }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            uint length = Take(4);
            StringBuilder text = new StringBuilder();
            for (uint i = 0; i < length; i++) text.Append((char)Take(oneByteChars ? 1 : 2));
            s = text.ToString();
        }

        public void ReadValueSafe(out byte value) => value = (byte)Take(1);

        private uint Take(int bytes)
        {
            if (position + bytes > buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            uint value = 0;
            for (int i = 0; i < bytes; i++) value |= (uint)buffer[position++] << 8 * i;
            return value;
        }
    }
}
