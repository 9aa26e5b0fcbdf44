// Stand-in for MLAPI's networking half (NetworkManager, CustomMessagingManager, NetworkChannel, UNetTransport):
// a small working replacement, written from this project's calls. It talks TCP over this machine's loopback:
// real sockets and real bytes; UNET's own reliability layer is not rebuilt, TCP gives it.
// Every frame on the wire is [int32 length][byte kind][string name][payload].
// Network events are queued and handed to the main thread in NetworkManager.Update, as the engine's frame loop would.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MLAPI.Transports;
using MLAPI.Transports.UNET;
using UnityEngine;

namespace MLAPI
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        /// <summary>
        /// サーバー側 : クライアントの接続データを見て、受け入れるなら true
        /// </summary>
        public Func<byte[], ulong, bool> ConnectionApprovalCallback { get; set; }
        public Action<ulong> OnClientConnectedCallback { get; set; }
        public Action<ulong> OnClientDisconnectCallback { get; set; }

        /// <summary>
        /// クライアントが接続要求と一緒に送るデータ
        /// </summary>
        public byte[] ConnectionData { get; set; }

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost { get { return IsServer && IsClient; } }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public ulong ServerClientId { get { return 0; } }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();

        const byte connectionRequest = 0;
        const byte connectionApproved = 1;
        const byte namedMessage = 2;

        readonly ConcurrentQueue<Action> events = new ConcurrentQueue<Action>();
        readonly Dictionary<ulong, Peer> peers = new Dictionary<ulong, Peer>();
        TcpListener listener;
        Peer serverPeer;
        long lastClientId;

        void Awake()
        {
            Singleton = this;
        }

        /// <summary>
        /// 届いたネットワークイベントをメインスレッドで処理する
        /// </summary>
        void Update()
        {
            while (events.TryDequeue(out var networkEvent))
            {
                networkEvent();
            }
        }

        public void StartServer()
        {
            var l = listener = new TcpListener(IPAddress.Loopback, GetComponent<UNetTransport>().ServerListenPort);
            l.Start();
            IsServer = true;
            new Thread(() => accept(l)) { IsBackground = true }.Start();
        }

        public void StartHost()
        {
            StartServer();
            IsClient = true;
            IsConnectedClient = true;
            LocalClientId = ServerClientId;
            ConnectedClientsIds.Add(LocalClientId);
            events.Enqueue(() => OnClientConnectedCallback?.Invoke(LocalClientId));
        }

        public void StartClient()
        {
            var transport = GetComponent<UNetTransport>();
            var peer = serverPeer = new Peer(new TcpClient(), ServerClientId);
            IsClient = true;
            new Thread(() => receive(peer, () =>
            {
                peer.Client.Connect(transport.ConnectAddress, transport.ConnectPort);
                peer.Send(connectionRequest, string.Empty, ConnectionData ?? new byte[0]);
            })) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 動いているものを全部止める。コールバックは呼ばない
        /// </summary>
        public void Shutdown()
        {
            listener?.Stop();
            listener = null;
            foreach (var peer in peers.Values)
            {
                peer.Close();
            }
            peers.Clear();
            serverPeer?.Close();
            serverPeer = null;
            ConnectedClientsIds.Clear();
            IsServer = false;
            IsClient = false;
            IsConnectedClient = false;
        }

        public void DisconnectClient(ulong clientId)
        {
            if (peers.Remove(clientId, out var peer))
            {
                peer.Close();
                if (ConnectedClientsIds.Remove(clientId))
                {
                    OnClientDisconnectCallback?.Invoke(clientId);
                }
            }
        }

        internal void Send(string name, ulong clientId, Stream stream)
        {
            var payload = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(payload);
            if (IsServer)
            {
                if (peers.TryGetValue(clientId, out var peer) && peer.Approved)
                {
                    peer.Send(namedMessage, name, payload.ToArray());
                }
            }
            else if (IsConnectedClient)
            {
                serverPeer.Send(namedMessage, name, payload.ToArray());
            }
        }

        void accept(TcpListener l)
        {
            try
            {
                while (true)
                {
                    var peer = new Peer(l.AcceptTcpClient(), (ulong)Interlocked.Increment(ref lastClientId));
                    events.Enqueue(() =>
                    {
                        if (listener != l)
                        {
                            peer.Close();
                            return;
                        }
                        peers.Add(peer.Id, peer);
                        new Thread(() => receive(peer, null)) { IsBackground = true }.Start();
                    });
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // 待ち受け終了
            }
        }

        /// <summary>
        /// 受信スレッド。届いたフレームと切断をメインスレッドへ渡す
        /// </summary>
        void receive(Peer peer, Action connect)
        {
            try
            {
                connect?.Invoke();
                var reader = new BinaryReader(peer.Client.GetStream());
                while (true)
                {
                    var frame = new BinaryReader(new MemoryStream(reader.ReadBytes(reader.ReadInt32())));
                    var kind = frame.ReadByte();
                    var name = frame.ReadString();
                    var payload = frame.ReadBytes((int)(frame.BaseStream.Length - frame.BaseStream.Position));
                    events.Enqueue(() => received(peer, kind, name, payload));
                }
            }
            catch (Exception)
            {
                // 接続できなかった、切られた、閉じた
            }
            events.Enqueue(() => closed(peer));
        }

        void received(Peer peer, byte kind, string name, byte[] payload)
        {
            if (peer.Closed)
            {
                return;
            }
            if (peer != serverPeer && kind == connectionRequest && !peer.Approved)
            {
                if (!(ConnectionApprovalCallback?.Invoke(payload, peer.Id) ?? true))
                {
                    peer.Close();
                    return;
                }
                peer.Approved = true;
                ConnectedClientsIds.Add(peer.Id);
                peer.Send(connectionApproved, string.Empty, BitConverter.GetBytes(peer.Id));
                OnClientConnectedCallback?.Invoke(peer.Id);
            }
            else if (peer == serverPeer && kind == connectionApproved)
            {
                peer.Approved = true;
                LocalClientId = BitConverter.ToUInt64(payload, 0);
                IsConnectedClient = true;
                OnClientConnectedCallback?.Invoke(LocalClientId);
            }
            else if (kind == namedMessage && peer.Approved)
            {
                Messaging.CustomMessagingManager.Receive(name, peer.Id, new MemoryStream(payload));
            }
        }

        void closed(Peer peer)
        {
            if (peer == serverPeer)
            {
                serverPeer = null;
                IsClient = false;
                IsConnectedClient = false;
                OnClientDisconnectCallback?.Invoke(LocalClientId);
            }
            else if (peers.TryGetValue(peer.Id, out var known) && known == peer)
            {
                peers.Remove(peer.Id);
                if (ConnectedClientsIds.Remove(peer.Id))
                {
                    OnClientDisconnectCallback?.Invoke(peer.Id);
                }
            }
        }

        /// <summary>
        /// 相手一人分の接続
        /// </summary>
        class Peer
        {
            public readonly TcpClient Client;
            public readonly ulong Id;
            public bool Approved;
            public bool Closed;

            public Peer(TcpClient client, ulong id)
            {
                Client = client;
                Client.NoDelay = true;
                Id = id;
            }

            public void Send(byte kind, string name, byte[] payload)
            {
                var frame = new MemoryStream();
                var writer = new BinaryWriter(frame);
                writer.Write(0);
                writer.Write(kind);
                writer.Write(name);
                writer.Write(payload);
                writer.Seek(0, SeekOrigin.Begin);
                writer.Write((int)frame.Length - 4);
                try
                {
                    lock (this)
                    {
                        Client.GetStream().Write(frame.GetBuffer(), 0, (int)frame.Length);
                    }
                }
                catch (Exception e) when (e is IOException || e is InvalidOperationException || e is ObjectDisposedException)
                {
                    // 切断は受信スレッドが知らせる
                }
            }

            public void Close()
            {
                Closed = true;
                Client.Close();
            }
        }
    }
}

namespace MLAPI.Messaging
{
    public static class CustomMessagingManager
    {
        static readonly Dictionary<string, Action<ulong, Stream>> handlers = new Dictionary<string, Action<ulong, Stream>>();

        public static void RegisterNamedMessageHandler(string name, Action<ulong, Stream> handler)
        {
            handlers[name] = handler;
        }

        public static void UnregisterNamedMessageHandler(string name)
        {
            handlers.Remove(name);
        }

        /// <summary>
        /// stream の中身全部を名前付きで clientId へ送る。クライアントからはサーバーへ
        /// </summary>
        public static void SendNamedMessage(string name, ulong clientId, Stream stream, NetworkChannel channel)
        {
            // The channel argument is ignored here: every message goes over the same TCP
            // connection, so UnreliableRpc sends are never dropped or reordered, unlike MLAPI,
            // which sends on the channel given.
            NetworkManager.Singleton.Send(name, clientId, stream);
        }

        internal static void Receive(string name, ulong senderClientId, Stream stream)
        {
            if (handlers.TryGetValue(name, out var handler))
            {
                handler(senderClientId, stream);
            }
        }
    }
}

namespace MLAPI.Transports
{
    public enum NetworkChannel
    {
        ReliableRpc,
        UnreliableRpc,
    }
}

namespace MLAPI.Transports.UNET
{
    public class UNetTransport : MonoBehaviour
    {
        public string ConnectAddress = "127.0.0.1";
        public int ConnectPort;
        public int ServerListenPort;
    }
}
