// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections: a NetworkManager
// whose transport is plain TCP on loopback 127.0.0.1 (port from NetworkManager.Port) with
// length-prefixed frames, named custom messages carried in FastBufferWriter/FastBufferReader byte
// arrays, NetworkObjects with a spawn table, sequential ids and ownership, replication of spawned
// registered prefabs from the server to its clients, NetworkBehaviour and NetworkObjectReference.
// Sockets are read on background threads; everything they receive is queued and handled in
// NetworkManager.Update, i.e. on the frame step (EngineLoop.Step).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp, Persistent }
}

namespace Unity.Netcode.Components
{
    /// <summary>
    /// The body is empty, so no position, rotation or scale is sent to other peers. In Netcode,
    /// NetworkTransform replicates the transform from its authority to the other clients.
    /// </summary>
    public class NetworkTransform : NetworkBehaviour { }
}

namespace Unity.Netcode
{
    /// <summary>Accepted for API shape; the TCP transport delivers everything reliably and in order.</summary>
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    /// <summary>A growable byte buffer. Copies of the struct share the same buffer, as in Netcode.</summary>
    public struct FastBufferWriter : IDisposable
    {
        sealed class Store { public byte[] data; public int length; }
        readonly Store store;

        /// <summary>
        /// The allocator argument is ignored, and size only sets the starting capacity.
        /// WriteValueSafe grows the array with no limit. Netcode's writer with the default maxSize
        /// cannot grow past size, and its WriteValueSafe throws OverflowException there.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator)
        {
            store = new Store { data = new byte[Math.Max(size, 0)] };
        }

        Store Live => store != null && store.data != null ? store : throw new ObjectDisposedException(nameof(FastBufferWriter));

        /// <summary>Writes the array's length (4 bytes, little-endian) and then its bytes.</summary>
        public void WriteValueSafe(byte[] value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            var s = Live;
            int need = s.length + 4 + value.Length;
            if (need > s.data.Length) Array.Resize(ref s.data, Math.Max(need, s.data.Length * 2));
            int n = value.Length;
            s.data[s.length] = (byte)n;
            s.data[s.length + 1] = (byte)(n >> 8);
            s.data[s.length + 2] = (byte)(n >> 16);
            s.data[s.length + 3] = (byte)(n >> 24);
            Buffer.BlockCopy(value, 0, s.data, s.length + 4, n);
            s.length = need;
        }

        /// <summary>The bytes written so far.</summary>
        internal byte[] Written()
        {
            var s = Live;
            var copy = new byte[s.length];
            Buffer.BlockCopy(s.data, 0, copy, 0, s.length);
            return copy;
        }

        public void Dispose()
        {
            if (store != null) { store.data = null; store.length = 0; }
        }
    }

    /// <summary>Reads what FastBufferWriter wrote. Copies of the struct share the read position.</summary>
    public struct FastBufferReader
    {
        sealed class State { public byte[] data; public int pos; }
        readonly State state;

        internal FastBufferReader(byte[] data) { state = new State { data = data ?? new byte[0] }; }

        public void ReadValueSafe(out byte[] value)
        {
            if (state == null) throw new InvalidOperationException("FastBufferReader is not initialized.");
            var d = state.data;
            if (d.Length - state.pos < 4) throw new OverflowException("Reading past the end of the buffer");
            int n = d[state.pos] | d[state.pos + 1] << 8 | d[state.pos + 2] << 16 | d[state.pos + 3] << 24;
            if (n < 0 || d.Length - state.pos - 4 < n) throw new OverflowException("Reading past the end of the buffer");
            value = new byte[n];
            Buffer.BlockCopy(d, state.pos + 4, value, 0, n);
            state.pos += 4 + n;
        }
    }

    /// <summary>Named messages. A client sends to the server (id 0); the server sends to client ids.
    /// Messages arrive in the receiver's NetworkManager.Update; those for an unregistered name are dropped.</summary>
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            manager.SendNamed(messageName, new[] { clientId }, messageStream.Written());

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientIds == null) throw new ArgumentNullException(nameof(clientIds));
            manager.SendNamed(messageName, clientIds, messageStream.Written());
        }

        internal void Deliver(string name, ulong sender, byte[] payload)
        {
            if (name == null || !handlers.TryGetValue(name, out var handler) || handler == null) return;
            try { handler(sender, new FastBufferReader(payload)); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>The table of spawned objects. There is one per process, shared by every NetworkManager
    /// and used as well when there is none (offline play).</summary>
    public class NetworkSpawnManager
    {
        internal static readonly NetworkSpawnManager Shared = new NetworkSpawnManager();

        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();

        ulong nextId = 1;

        /// <summary>The next free id: 1, 2, 3... Entries of destroyed objects are dropped first, and an
        /// empty table starts again at 1, so a fresh scene numbers its objects as a fresh process does.</summary>
        internal ulong AllocateId()
        {
            foreach (var dead in SpawnedObjects.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList())
                SpawnedObjects.Remove(dead);
            if (SpawnedObjects.Count == 0) nextId = 1;
            while (SpawnedObjects.ContainsKey(nextId)) nextId++;
            return nextId++;
        }

        /// <summary>An id given by the server: the local counter moves past it, as the server's did.</summary>
        internal void Observe(ulong id)
        {
            if (id >= nextId) nextId = id + 1;
        }
    }

    [DefaultExecutionOrder(-1000)]
    public class NetworkManager : MonoBehaviour
    {
        const ulong ServerId = 0;
        const int MaxFrame = 64 * 1024 * 1024;
        const int ConnectAttempts = 100;          // 100 ms apart: a client waits up to ~10 s for the host
        const byte KindWelcome = 1, KindNamed = 2, KindSpawn = 3, KindDespawn = 4;

        public static NetworkManager Singleton { get; private set; }

        /// <summary>TCP port on 127.0.0.1 that StartHost listens on and StartClient connects to. Set it
        /// before starting. With 0 the host takes a free port and writes it back here.</summary>
        public ushort Port = 7777;

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }

        /// <summary>On the host: 0 and every connected client. On a client: 0 and its own id once connected.</summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedIds;

        public CustomMessagingManager CustomMessagingManager { get; }
        public NetworkSpawnManager SpawnManager => NetworkSpawnManager.Shared;

        /// <summary>On the host: the host itself (0) on StartHost, then each client that joins.
        /// On a client: its own id once the host has accepted it.</summary>
        public event Action<ulong> OnClientConnectedCallback;
        /// <summary>On the host: a client that left. On a client: its own id when the connection is lost
        /// or could not be made (the client is shut down by then).</summary>
        public event Action<ulong> OnClientDisconnectCallback;

        readonly List<ulong> connectedIds = new List<ulong>();
        readonly Dictionary<ulong, Link> clients = new Dictionary<ulong, Link>();
        readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();
        Session session;
        TcpListener listener;
        Link server;
        bool welcomed;
        ulong nextClientId = 1;

        public NetworkManager() { CustomMessagingManager = new CustomMessagingManager(this); }

        void OnEnable()
        {
            if (Singleton == null) Singleton = this;
        }

        void OnDestroy()
        {
            Shutdown();
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        // ---------------- prefabs ----------------------------------------

        /// <summary>Registers a prefab for spawn replication. Its NetworkObject gets a hash (from the
        /// prefab's name) that Instantiate copies into instances; client and host must register the
        /// same prefabs.</summary>
        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            var no = prefab.GetComponent<NetworkObject>();
            if (no == null)
            {
                Debug.LogError("[Netcode] AddNetworkPrefab: " + prefab.name + " has no NetworkObject.");
                return;
            }
            if (no.prefabHash != 0 && prefabs.TryGetValue(no.prefabHash, out var known) && known == prefab) return;
            uint h = NameHash(prefab.name);
            while (h == 0 || prefabs.TryGetValue(h, out var other) && other != null && other != prefab) h++;
            no.prefabHash = h;
            prefabs[h] = prefab;
        }

        static uint NameHash(string s)
        {
            uint h = 2166136261;
            foreach (char c in s) { h ^= c; h *= 16777619; }
            return h;
        }

        internal bool Replicates(NetworkObject no) =>
            IsServer && IsListening && no.prefabHash != 0 && prefabs.ContainsKey(no.prefabHash);

        // ---------------- start / stop -----------------------------------

        public bool StartHost()
        {
            if (IsListening)
            {
                Debug.LogWarning("[Netcode] StartHost: this NetworkManager is already running.");
                return false;
            }
            TcpListener l;
            try
            {
                l = new TcpListener(IPAddress.Loopback, Port);
                l.Start();
            }
            catch (SocketException e)
            {
                Debug.LogError("[Netcode] Host could not listen on 127.0.0.1:" + Port + ": " + e.Message);
                return false;
            }
            Port = (ushort)((IPEndPoint)l.LocalEndpoint).Port;
            var s = new Session();
            session = s;
            listener = l;
            IsServer = IsHost = IsClient = IsListening = true;
            LocalClientId = ServerId;
            nextClientId = 1;
            connectedIds.Clear();
            connectedIds.Add(ServerId);
            Singleton = this;
            new Thread(() => AcceptLoop(l, s)) { IsBackground = true, Name = "Netcode accept" }.Start();
            Fire(OnClientConnectedCallback, ServerId);
            return true;
        }

        /// <summary>Connects to 127.0.0.1:Port in the background (retrying while the host is not up yet).
        /// The client is connected when OnClientConnectedCallback fires with its id.</summary>
        public bool StartClient()
        {
            if (IsListening)
            {
                Debug.LogWarning("[Netcode] StartClient: this NetworkManager is already running.");
                return false;
            }
            var s = new Session();
            session = s;
            IsServer = IsHost = false;
            IsClient = IsListening = true;
            LocalClientId = 0;
            welcomed = false;
            connectedIds.Clear();
            Singleton = this;
            ushort port = Port;
            new Thread(() => ConnectLoop(port, s)) { IsBackground = true, Name = "Netcode connect" }.Start();
            return true;
        }

        /// <summary>Closes the sockets, stops listening and clears Singleton. Objects spawned from
        /// prefabs are destroyed, as Netcode's shutdown despawns and destroys them.</summary>
        public void Shutdown()
        {
            var s = session;
            session = null;
            if (s != null)
            {
                s.stopped = true;
                try { listener?.Stop(); } catch (Exception) { }
                foreach (var l in clients.Values) l.Close();
                server?.Close();
                while (s.inbox.TryDequeue(out var ev)) { ev.tcp?.Close(); ev.link?.Close(); }
                foreach (var no in SpawnManager.SpawnedObjects.Values.Where(o => o != null && o.prefabHash != 0).ToList()) Destroy(no.gameObject);
            }
            listener = null;
            server = null;
            clients.Clear();
            connectedIds.Clear();
            welcomed = false;
            IsServer = IsHost = IsClient = IsListening = false;
            LocalClientId = 0;
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        static void AcceptLoop(TcpListener l, Session s)
        {
            try
            {
                while (!s.stopped)
                {
                    var tcp = l.AcceptTcpClient();
                    s.inbox.Enqueue(new NetEvent { kind = EvKind.Accepted, tcp = tcp });
                    if (s.stopped) tcp.Close();
                }
            }
            catch (Exception) { }
        }

        static void ConnectLoop(ushort port, Session s)
        {
            for (int i = 0; i < ConnectAttempts && !s.stopped; i++)
            {
                var tcp = new TcpClient();
                try { tcp.Connect(IPAddress.Loopback, port); }
                catch (SocketException)
                {
                    tcp.Close();
                    Thread.Sleep(100);
                    continue;
                }
                var link = new Link(tcp);
                s.inbox.Enqueue(new NetEvent { kind = EvKind.Connected, link = link });
                link.StartReading(s);
                if (s.stopped) link.Close();
                return;
            }
            if (!s.stopped) s.inbox.Enqueue(new NetEvent { kind = EvKind.ConnectFailed });
        }

        // ---------------- frame step -------------------------------------

        void Update()
        {
            var s = session;
            if (s == null) return;
            // A handler may shut down (or restart) the manager; the old session's events then stop.
            while (ReferenceEquals(session, s) && s.inbox.TryDequeue(out var ev))
            {
                try { Handle(ev); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        void Handle(NetEvent ev)
        {
            switch (ev.kind)
            {
                case EvKind.Accepted:
                    if (IsServer) AcceptClient(ev.tcp);
                    else ev.tcp.Close();
                    break;
                case EvKind.Connected:
                    server = ev.link;
                    break;
                case EvKind.ConnectFailed:
                {
                    Debug.LogWarning("[Netcode] Client could not connect to 127.0.0.1:" + Port + ".");
                    ulong id = LocalClientId;
                    Shutdown();
                    Fire(OnClientDisconnectCallback, id);
                    break;
                }
                case EvKind.Closed:
                    if (IsServer)
                    {
                        ulong id = ev.link.clientId;
                        if (!clients.TryGetValue(id, out var l) || l != ev.link) break;
                        clients.Remove(id);
                        connectedIds.Remove(id);
                        Fire(OnClientDisconnectCallback, id);
                    }
                    else if (ev.link == server)
                    {
                        ulong id = LocalClientId;
                        Shutdown();
                        Fire(OnClientDisconnectCallback, id);
                    }
                    break;
                case EvKind.Local:
                    CustomMessagingManager.Deliver(ev.name, LocalClientId, ev.data);
                    break;
                case EvKind.Frame:
                    OnFrame(ev.link, ev.data);
                    break;
            }
        }

        void AcceptClient(TcpClient tcp)
        {
            var link = new Link(tcp) { clientId = nextClientId++ };
            clients[link.clientId] = link;
            connectedIds.Add(link.clientId);
            link.StartReading(session);
            // The client first gets the spawned prefab instances, then its id.
            foreach (var no in SpawnManager.SpawnedObjects.Values.Where(o => o != null && Replicates(o))
                         .OrderBy(o => o.NetworkObjectId).ToList())
                link.Send(SpawnFrame(no));
            ulong id = link.clientId;
            link.Send(Frame(KindWelcome, w => w.Write(id)));
            Fire(OnClientConnectedCallback, id);
        }

        void OnFrame(Link link, byte[] data)
        {
            using (var br = new BinaryReader(new MemoryStream(data)))
            {
                byte kind = br.ReadByte();
                if (IsServer)
                {
                    // From a client only named messages are taken.
                    if (kind == KindNamed && clients.TryGetValue(link.clientId, out var l) && l == link)
                        DeliverNamed(link.clientId, br);
                    return;
                }
                if (link != server) return;
                switch (kind)
                {
                    case KindWelcome:
                        LocalClientId = br.ReadUInt64();
                        welcomed = true;
                        connectedIds.Clear();
                        connectedIds.Add(ServerId);
                        connectedIds.Add(LocalClientId);
                        Fire(OnClientConnectedCallback, LocalClientId);
                        break;
                    case KindNamed:
                        DeliverNamed(ServerId, br);
                        break;
                    case KindSpawn:
                        ReceiveSpawn(br);
                        break;
                    case KindDespawn:
                    {
                        ulong id = br.ReadUInt64();
                        if (SpawnManager.SpawnedObjects.TryGetValue(id, out var no) && no != null)
                            no.DespawnFromServer();
                        break;
                    }
                }
            }
        }

        void DeliverNamed(ulong sender, BinaryReader br)
        {
            string name = br.ReadString();
            int n = br.ReadInt32();
            CustomMessagingManager.Deliver(name, sender, br.ReadBytes(n));
        }

        void ReceiveSpawn(BinaryReader br)
        {
            uint hash = br.ReadUInt32();
            ulong id = br.ReadUInt64(), owner = br.ReadUInt64();
            var pos = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            var rot = new Quaternion(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            if (!prefabs.TryGetValue(hash, out var prefab) || prefab == null)
            {
                Debug.LogWarning("[Netcode] No network prefab registered for hash " + hash + "; object " + id + " not spawned.");
                return;
            }
            if (SpawnManager.SpawnedObjects.TryGetValue(id, out var existing) && existing != null)
            {
                Debug.LogWarning("[Netcode] Object " + id + " is already spawned here; spawn from the server ignored.");
                return;
            }
            var go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            go.GetComponent<NetworkObject>().SpawnFromServer(id, owner);
        }

        // ---------------- sending ----------------------------------------

        internal void SendNamed(string name, IReadOnlyList<ulong> targets, byte[] payload)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (!IsListening)
            {
                Debug.LogWarning("[Netcode] Named message " + name + " not sent: the NetworkManager is not running.");
                return;
            }
            byte[] frame = null;
            foreach (ulong id in targets)
            {
                if ((IsServer || welcomed) && id == LocalClientId)
                {
                    session.inbox.Enqueue(new NetEvent { kind = EvKind.Local, name = name, data = payload });
                    continue;
                }
                Link link;
                if (IsServer)
                {
                    if (!clients.TryGetValue(id, out link))
                    {
                        Debug.LogWarning("[Netcode] Named message " + name + " not sent: no client " + id + ".");
                        continue;
                    }
                }
                else if (id != ServerId)
                {
                    Debug.LogWarning("[Netcode] A client can send named messages only to the server (0), not to " + id + ".");
                    continue;
                }
                else if (!welcomed || server == null)
                {
                    Debug.LogWarning("[Netcode] Named message " + name + " not sent: the client is not connected yet.");
                    continue;
                }
                else link = server;
                if (frame == null) frame = Frame(KindNamed, w => { w.Write(name); w.Write(payload.Length); w.Write(payload); });
                link.Send(frame);
            }
        }

        internal void SendToClients(byte[] frame)
        {
            foreach (var l in clients.Values.ToList()) l.Send(frame);
        }

        internal static byte[] SpawnFrame(NetworkObject no)
        {
            var t = no.transform;
            Vector3 p = t.position;
            Quaternion r = t.rotation;
            return Frame(KindSpawn, w =>
            {
                w.Write(no.prefabHash);
                w.Write(no.NetworkObjectId);
                w.Write(no.OwnerClientId);
                w.Write(p.x); w.Write(p.y); w.Write(p.z);
                w.Write(r.x); w.Write(r.y); w.Write(r.z); w.Write(r.w);
            });
        }

        internal static byte[] DespawnFrame(ulong id) => Frame(KindDespawn, w => w.Write(id));


        static byte[] Frame(byte kind, Action<BinaryWriter> fill)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(kind);
                fill(w);
                w.Flush();
                return ms.ToArray();
            }
        }

        static void Fire(Action<ulong> callback, ulong id)
        {
            if (callback == null) return;
            try { callback(id); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---------------- transport --------------------------------------

        enum EvKind { Accepted, Connected, ConnectFailed, Frame, Closed, Local }

        sealed class NetEvent
        {
            public EvKind kind;
            public TcpClient tcp;
            public Link link;
            public byte[] data;
            public string name;
        }

        /// <summary>One run of the manager, from Start* to Shutdown; its threads feed its inbox.</summary>
        sealed class Session
        {
            public readonly ConcurrentQueue<NetEvent> inbox = new ConcurrentQueue<NetEvent>();
            public volatile bool stopped;
        }

        /// <summary>A TCP connection carrying frames: a 4-byte little-endian length, then the bytes.</summary>
        sealed class Link
        {
            readonly TcpClient tcp;
            readonly NetworkStream stream;
            readonly object gate = new object();
            public ulong clientId;

            public Link(TcpClient tcp)
            {
                this.tcp = tcp;
                tcp.NoDelay = true;
                stream = tcp.GetStream();
            }

            public void StartReading(Session s) =>
                new Thread(() => ReadLoop(s)) { IsBackground = true, Name = "Netcode receive" }.Start();

            void ReadLoop(Session s)
            {
                try
                {
                    var head = new byte[4];
                    while (ReadExact(head))
                    {
                        int n = head[0] | head[1] << 8 | head[2] << 16 | head[3] << 24;
                        if (n <= 0 || n > MaxFrame) break;
                        var data = new byte[n];
                        if (!ReadExact(data)) break;
                        s.inbox.Enqueue(new NetEvent { kind = EvKind.Frame, link = this, data = data });
                    }
                }
                catch (Exception) { }
                Close();
                s.inbox.Enqueue(new NetEvent { kind = EvKind.Closed, link = this });
            }

            bool ReadExact(byte[] buf)
            {
                for (int off = 0; off < buf.Length;)
                {
                    int r = stream.Read(buf, off, buf.Length - off);
                    if (r <= 0) return false;
                    off += r;
                }
                return true;
            }

            /// <summary>A failed write closes the connection; the reader then reports it closed.</summary>
            public void Send(byte[] frame)
            {
                var buf = new byte[4 + frame.Length];
                int n = frame.Length;
                buf[0] = (byte)n; buf[1] = (byte)(n >> 8); buf[2] = (byte)(n >> 16); buf[3] = (byte)(n >> 24);
                Buffer.BlockCopy(frame, 0, buf, 4, n);
                lock (gate)
                {
                    try { stream.Write(buf, 0, buf.Length); }
                    catch (Exception) { Close(); }
                }
            }

            public void Close()
            {
                try { tcp.Close(); } catch (Exception) { }
            }
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public ulong OwnerClientId { get; internal set; }

        /// <summary>Set by NetworkManager.AddNetworkPrefab on the prefab; instances copy it.</summary>
        internal uint prefabHash;

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            NetworkObjectId = 0;
            IsSpawned = false;
            OwnerClientId = 0;
        }

        /// <summary>Spawns owned by the server.</summary>
        public void Spawn(bool destroyWithScene = false) => SpawnLocal(0);

        /// <summary>
        /// The destroyWithScene argument is ignored here and in Spawn. In Netcode it decides
        /// whether the object is destroyed when its scene unloads.
        /// </summary>
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnLocal(clientId);

        /// <summary>Takes the next id, enters the spawn table and, on a running server, sends an instance
        /// of a registered prefab to every client.</summary>
        void SpawnLocal(ulong owner)
        {
            if (this == null) throw new InvalidOperationException("Cannot spawn a destroyed NetworkObject.");
            // A second spawn only logs a warning and returns in this stub. Netcode throws
            // SpawnStateException for an object that is already spawned.
            if (IsSpawned)
            {
                Debug.LogWarning("[Netcode] " + name + " is already spawned (id " + NetworkObjectId + ").");
                return;
            }
            // Any caller can spawn: a client, or a process with no NetworkManager at all, gets a
            // local id and a table entry. Netcode throws there, because only a listening server
            // may spawn.
            var table = NetworkSpawnManager.Shared;
            NetworkObjectId = table.AllocateId();
            OwnerClientId = owner;
            IsSpawned = true;
            table.SpawnedObjects[NetworkObjectId] = this;
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.Replicates(this)) nm.SendToClients(NetworkManager.SpawnFrame(this));
        }

        /// <summary>On a client: an instance the server spawned, with the server's id.</summary>
        internal void SpawnFromServer(ulong id, ulong owner)
        {
            var table = NetworkSpawnManager.Shared;
            NetworkObjectId = id;
            OwnerClientId = owner;
            IsSpawned = true;
            table.SpawnedObjects[id] = this;
            table.Observe(id);
        }


        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned)
            {
                Debug.LogWarning("[Netcode] " + name + " is not spawned; Despawn ignored.");
                return;
            }
            Unspawn();
            if (destroy) Destroy(gameObject);
        }

        /// <summary>On a client: the server despawned this object; it is destroyed here.</summary>
        internal void DespawnFromServer()
        {
            Unspawn();
            Destroy(gameObject);
        }

        void Unspawn()
        {
            var table = NetworkSpawnManager.Shared.SpawnedObjects;
            if (table.TryGetValue(NetworkObjectId, out var o) && ReferenceEquals(o, this)) table.Remove(NetworkObjectId);
            IsSpawned = false;
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.Replicates(this)) nm.SendToClients(NetworkManager.DespawnFrame(NetworkObjectId));
        }

        void OnDestroy()
        {
            if (IsSpawned) Unspawn();
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject cachedNetworkObject;

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            cachedNetworkObject = null;
        }

        /// <summary>The NetworkObject on this object or the nearest parent.</summary>
        public NetworkObject NetworkObject
        {
            get
            {
                if (cachedNetworkObject == null && gameObject != null)
                    cachedNetworkObject = GetComponentInParent<NetworkObject>();
                return cachedNetworkObject;
            }
        }

        public ulong NetworkObjectId
        {
            get { var no = NetworkObject; return no != null ? no.NetworkObjectId : 0; }
        }

        public bool IsOwner
        {
            get
            {
                var no = NetworkObject;
                var nm = NetworkManager.Singleton;
                return no != null && no.OwnerClientId == (nm != null ? nm.LocalClientId : 0);
            }
        }

        /// <summary>True with no NetworkManager: offline play counts as host.</summary>
        public bool IsServer { get { var nm = NetworkManager.Singleton; return nm == null || nm.IsServer; } }
        public bool IsHost { get { var nm = NetworkManager.Singleton; return nm == null || nm.IsHost; } }

        public NetworkManager NetworkManager => NetworkManager.Singleton;

        public bool IsSpawned
        {
            get { var no = NetworkObject; return no != null && no.IsSpawned; }
        }
    }

    /// <summary>A reference to a spawned NetworkObject by its id.</summary>
    public struct NetworkObjectReference
    {
        readonly ulong id;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned)
                throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            id = networkObject.NetworkObjectId;
        }

        public NetworkObjectReference(GameObject gameObject)
            : this(gameObject == null ? throw new ArgumentNullException(nameof(gameObject))
                : gameObject.GetComponent<NetworkObject>() ?? throw new ArgumentException(
                    "Cannot create NetworkObjectReference from GameObject without a NetworkObject component."))
        {
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            var table = (networkManager != null ? networkManager.SpawnManager : NetworkSpawnManager.Shared).SpawnedObjects;
            networkObject = table.TryGetValue(id, out var no) && no != null ? no : null;
            return networkObject != null;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        public static implicit operator NetworkObjectReference(GameObject gameObject) => new NetworkObjectReference(gameObject);
    }
}
