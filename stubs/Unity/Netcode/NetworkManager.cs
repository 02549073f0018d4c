// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): plain working replacement for running the plug-in outside the game.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Connects one host and its clients over loopback TCP, where each message is a length-prefixed
    /// frame whose first body byte gives its kind. Background threads send approvals and queue
    /// received frames; Pump hands them to Handle on the main thread, so the client lists, spawns
    /// and named-message handlers change only there. The host sends each new client the spawned
    /// objects and rebroadcasts the full client list on every join or loss. Named payloads reach
    /// the handler registered under their name.
    /// </summary>
    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
        internal ulong NextId = 1;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// The delivery argument is ignored here, and every frame goes over the one ordered TCP
        /// stream, whereas Unity uses it to pick the transport channel.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => manager.SendNamed(messageName, clientId, messageStream.Bytes());

        internal void Invoke(string name, ulong sender, byte[] payload)
        {
            if (!handlers.TryGetValue(name, out var handler)) return;
            try { handler(sender, new FastBufferReader(payload)); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    // One process is the host (StartHost: local only, or StartHost(port): also listening on 127.0.0.1:port)
    // or a client (StartClient(port)). Frames over the socket are read on background threads, queued,
    // and handled on the main thread at the start of each frame.
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        readonly List<ulong> clientIds = new List<ulong>();
        public IReadOnlyList<ulong> ConnectedClientsIds => clientIds;
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new Dictionary<ulong, NetworkClient>();
        public NetworkSpawnManager SpawnManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();

        /// <summary>
        /// Unlike Unity, which sets GlobalObjectIdHash on the prefab asset in the editor, this stub
        /// derives it from the prefab's name, so two prefabs with the same name get the same hash
        /// and the later one replaces the earlier.
        /// </summary>
        public void AddNetworkPrefab(GameObject prefab)
        {
            var no = prefab.GetComponent<NetworkObject>() ?? throw new ArgumentException("Network prefab " + prefab.name + " has no NetworkObject");
            uint hash = 2166136261;
            foreach (char c in prefab.name) hash = (hash ^ c) * 16777619;
            no.GlobalObjectIdHash = hash;
            prefabs[hash] = prefab;
        }

        void Awake() { if (Singleton == null) Singleton = this; }

        public bool StartHost()
        {
            if (IsListening) return false;
            Singleton = this;
            IsServer = IsHost = IsListening = true;
            LocalClientId = ServerClientId;
            clientIds.Add(ServerClientId);
            ConnectedClients[ServerClientId] = new NetworkClient();
            SpawnManager = new NetworkSpawnManager();
            CustomMessagingManager = new CustomMessagingManager(this);
            StubEngine.FrameStarted += Pump;
            return true;
        }

        public bool StartHost(int port)
        {
            if (IsListening) return false;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            StartHost();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            return true;
        }

        public bool StartClient(int port)
        {
            if (IsListening) return false;
            Singleton = this;
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            tcp.NoDelay = true;
            server = new Peer { Tcp = tcp, Stream = tcp.GetStream() };
            tcp.ReceiveTimeout = 10000;
            var approval = ReadFrame(server.Stream) ?? throw new IOException("The host closed the connection");
            tcp.ReceiveTimeout = 0;
            LocalClientId = BitConverter.ToUInt64(approval, 1);
            IsListening = true;
            clientIds.AddRange(new[] { ServerClientId, LocalClientId });
            foreach (var id in clientIds) ConnectedClients[id] = new NetworkClient();
            SpawnManager = new NetworkSpawnManager();
            CustomMessagingManager = new CustomMessagingManager(this);
            new Thread(() => ReadLoop(server)) { IsBackground = true }.Start();
            StubEngine.FrameStarted += Pump;
            return true;
        }

        void OnDestroy()
        {
            StubEngine.FrameStarted -= Pump;
            listener?.Stop();
            server?.Tcp.Close();
            foreach (var p in peers.Values) p.Tcp.Close();
            IsListening = false;
            if (Singleton == this) Singleton = null;
        }

        // ---- transport ----
        sealed class Peer { public ulong Id; public TcpClient Tcp; public NetworkStream Stream; public readonly object Lock = new object(); }
        const byte Connected = 0, Approve = 1, Clients = 2, Named = 3, SpawnObject = 4, DespawnObject = 5;

        TcpListener listener;
        Peer server;
        readonly Dictionary<ulong, Peer> peers = new Dictionary<ulong, Peer>();
        readonly ConcurrentQueue<(Peer peer, byte[] frame)> inbox = new ConcurrentQueue<(Peer, byte[])>();
        ulong nextClientId = 1;

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var tcp = listener.AcceptTcpClient();
                    tcp.NoDelay = true;
                    var p = new Peer { Id = nextClientId++, Tcp = tcp, Stream = tcp.GetStream() };
                    Send(p, Frame(Approve, w => w.Write(p.Id)));
                    inbox.Enqueue((p, new[] { Connected }));
                    new Thread(() => ReadLoop(p)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }
        }

        void ReadLoop(Peer p)
        {
            byte[] frame;
            try { while ((frame = ReadFrame(p.Stream)) != null) inbox.Enqueue((p, frame)); }
            catch (Exception) { }
            inbox.Enqueue((p, null));
        }

        static byte[] ReadFrame(Stream s)
        {
            var head = new byte[4];
            if (!ReadExact(s, head)) return null;
            var body = new byte[BitConverter.ToInt32(head, 0)];
            return ReadExact(s, body) ? body : null;
        }

        static bool ReadExact(Stream s, byte[] buf)
        {
            for (int n = 0, r; n < buf.Length; n += r)
                if ((r = s.Read(buf, n, buf.Length - n)) <= 0) return false;
            return true;
        }

        static byte[] Frame(byte type, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms, Encoding.UTF8);
            w.Write(0);
            w.Write(type);
            body(w);
            w.Flush();
            var bytes = ms.ToArray();
            BitConverter.GetBytes(bytes.Length - 4).CopyTo(bytes, 0);
            return bytes;
        }

        static void Send(Peer p, byte[] frame)
        {
            try { lock (p.Lock) p.Stream.Write(frame, 0, frame.Length); }
            catch (Exception) { } // a lost peer is reported by its read loop
        }

        void Pump()
        {
            while (inbox.TryDequeue(out var item)) Handle(item.peer, item.frame);
        }

        void Handle(Peer p, byte[] frame)
        {
            if (frame == null)
            {
                if (IsServer)
                {
                    peers.Remove(p.Id);
                    clientIds.Remove(p.Id);
                    ConnectedClients.Remove(p.Id);
                    SendClients();
                }
                else
                {
                    IsListening = false;
                    clientIds.Clear();
                    ConnectedClients.Clear();
                }
                return;
            }
            var r = new BinaryReader(new MemoryStream(frame, 1, frame.Length - 1), Encoding.UTF8);
            switch (frame[0])
            {
                case Connected:
                    foreach (var no in SpawnManager.SpawnedObjects.Values.ToList()) Send(p, SpawnFrame(no));
                    peers[p.Id] = p;
                    clientIds.Add(p.Id);
                    ConnectedClients[p.Id] = new NetworkClient();
                    SendClients();
                    break;
                case Clients:
                    clientIds.Clear();
                    ConnectedClients.Clear();
                    for (int n = r.ReadInt32(); n > 0; n--) { ulong id = r.ReadUInt64(); clientIds.Add(id); ConnectedClients[id] = new NetworkClient(); }
                    break;
                case Named:
                    string name = r.ReadString();
                    CustomMessagingManager.Invoke(name, IsServer ? p.Id : ServerClientId, r.ReadBytes(r.ReadInt32()));
                    break;
                case SpawnObject:
                    ReceiveSpawn(r.ReadUInt64(), r.ReadUInt32(), r.ReadString(),
                        new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                        new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                    break;
                case DespawnObject:
                    ulong despawnId = r.ReadUInt64();
                    bool destroy = r.ReadBoolean();
                    if (SpawnManager.SpawnedObjects.TryGetValue(despawnId, out var gone))
                    {
                        gone.DespawnLocal(this);
                        if (destroy && gone != null) Destroy(gone.gameObject);
                    }
                    break;
            }
        }

        void SendClients()
        {
            var frame = Frame(Clients, w => { w.Write(clientIds.Count); foreach (var id in clientIds) w.Write(id); });
            foreach (var p in peers.Values) Send(p, frame);
        }

        internal void SendNamed(string name, ulong clientId, byte[] payload)
        {
            if (!IsListening) throw new InvalidOperationException("NetworkManager is not listening");
            if (clientId == LocalClientId)
            {
                // The host's message to itself is handled at once, as the real host does.
                if (IsHost) CustomMessagingManager.Invoke(name, LocalClientId, payload);
                return;
            }
            Peer target = IsServer ? (peers.TryGetValue(clientId, out var p) ? p : null) : clientId == ServerClientId ? server : null;
            if (target != null) Send(target, Frame(Named, w => { w.Write(name); w.Write(payload.Length); w.Write(payload); }));
        }

        // Host side: tell every client about a spawn.
        internal void SendSpawn(NetworkObject no)
        {
            var frame = SpawnFrame(no);
            foreach (var p in peers.Values) Send(p, frame);
        }

        static byte[] SpawnFrame(NetworkObject no)
        {
            Vector3 pos = no.transform.position;
            Quaternion rot = no.transform.rotation;
            return Frame(SpawnObject, w =>
            {
                w.Write(no.NetworkObjectId); w.Write(no.GlobalObjectIdHash); w.Write(no.gameObject.name);
                w.Write(pos.x); w.Write(pos.y); w.Write(pos.z);
                w.Write(rot.x); w.Write(rot.y); w.Write(rot.z); w.Write(rot.w);
            });
        }

        internal void SendDespawn(ulong id, bool destroy)
        {
            var frame = Frame(DespawnObject, w => { w.Write(id); w.Write(destroy); });
            foreach (var p in peers.Values) Send(p, frame);
        }

        // Client side: a registered prefab is instantiated; any other object is the scene's own
        // unspawned NetworkObject of the same name.
        void ReceiveSpawn(ulong id, uint hash, string name, Vector3 pos, Quaternion rot)
        {
            if (SpawnManager.SpawnedObjects.ContainsKey(id)) return;
            NetworkObject no;
            if (hash != 0 && prefabs.TryGetValue(hash, out var prefab))
            {
                var go = Instantiate(prefab, pos, rot);
                go.hideFlags = HideFlags.None;
                go.SetActive(true);
                no = go.GetComponent<NetworkObject>();
            }
            else
            {
                // Unity matches in-scene placed objects by GlobalObjectIdHash; this stub takes the
                // first unspawned NetworkObject with the same name and drops the spawn if there is
                // none.
                no = FindObjectsOfType<NetworkObject>().FirstOrDefault(o => !o.IsSpawned && o.gameObject.name == name);
                if (no == null) return;
                no.transform.position = pos;
                no.transform.rotation = rot;
            }
            no.SpawnLocal(this, id);
        }
    }
}
