/*
 * Runs the networking side of a match over MLAPI: starting as host, client, server or single
 * player, approving joining clients by password, player count and deadline, and carrying user
 * commands, world snapshots and byte streams between client and server. Each start goes through
 * begin, which stops the previous session, stores the use case and entities, registers one handler
 * per message name and hooks the NetworkManager callbacks. On the server side each connected
 * client is kept in entries under the smallest free entry number, and commands, streams and
 * snapshots are keyed by that number. A send addressed to this same process skips the network and
 * calls the matching handler directly, which is how host and single mode reach themselves. Update
 * drives the use case once per frame, server side first, then player side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MLAPI;
using MLAPI.Messaging;
using MLAPI.Serialization.Pooled;
using MLAPI.Transports;
using MLAPI.Transports.UNET;
using UnityEngine;
using static NetworkingModuleDefines;

/// <summary>
/// ネットワーク処理の実体
/// MLAPIで接続、承認、コマンドとスナップショットとストリームの送受信を行う
/// 受け手が自分(ホストの自クライアント、シングル)ならネットワークを通さずに渡す
/// </summary>
public class NetworkingModulesDataAccess : MonoBehaviour, IDataAccessNetworkingModules
{
    /// <summary>
    /// パスワードの元。マッチ番号を付けて別のマッチのクライアントを断る
    /// </summary>
    const string passwordBase = "NetworkingModules";

    /// <summary>
    /// These names key both the MLAPI registrations and messageHandlers, and local delivery looks
    /// the name up in messageHandlers, so every name sent has to be in that dictionary.
    /// </summary>
    const string systemCommandMessageName = "NetworkingModulesSystemCommand";
    const string userCommandMessageName = "NetworkingModulesUserCommand";
    const string worldSnapshotMessageName = "NetworkingModulesWorldSnapshot";
    const string clientStreamMessageName = "NetworkingModulesClientStream";
    const string serverStreamMessageName = "NetworkingModulesServerStream";

    /// <summary>
    /// シングルの自分のID。MLAPIのクライアントIDと重ならない値
    /// </summary>
    const ulong singleModeId = UnAssignedULongValue - 1;

    /// <summary>
    /// uc, se and ce are set by begin on each start; ce is null for a plain server start.
    /// </summary>
    IInputNetworkingModules uc;
    INetworkingModulesServerEntity se;
    INetworkingModulesClientEntity ce;
    /// <summary>
    /// Replaced on every start, so approval state does not carry over between sessions.
    /// </summary>
    ApprovalCheck approvalCheck;
    /// <summary>
    /// One packet object for the component's whole life; its ready callback is wired in Awake.
    /// </summary>
    SystemCommandPacket systemCommandPacket = new SystemCommandPacket();
    Dictionary<string, Action<ulong, Stream>> messageHandlers;
    string password;
    bool isSingle;

    /// <summary>
    /// クライアントIDとエントリーナンバー
    /// </summary>
    Dictionary<ulong, int> entries = new Dictionary<ulong, int>();

    /// <summary>
    /// サーバーで受け取るコマンド。中身は ServerEntity が写し取るので使い回す
    /// </summary>
    ClientUserCommandPacket[] recvCommands = Enumerable.Range(0, CommandPacketSendPackCount)
        .Select(_ => new ClientUserCommandPacket()).ToArray();

    /// <summary>
    /// クライアントで受け取るスナップショット
    /// </summary>
    WorldSnapshotPacket recvSnapshotPacket = new WorldSnapshotPacket();

    /// <summary>
    /// 全部送るときの比較元
    /// </summary>
    WorldSnapshotPacket blankSnapshotPacket = new WorldSnapshotPacket();

    /// <summary>
    /// Read through the singleton on each use, so it follows whichever NetworkManager set itself as
    /// Singleton.
    /// </summary>
    NetworkManager networkManager { get { return NetworkManager.Singleton; } }

    void Awake()
    {
        messageHandlers = new Dictionary<string, Action<ulong, Stream>>()
        {
            { systemCommandMessageName, recvSystemCommand },
            { userCommandMessageName, recvUserCommand },
            { worldSnapshotMessageName, recvWorldSnapshot },
            { clientStreamMessageName, recvClientStream },
            { serverStreamMessageName, recvServerStream },
        };
        // The lambda reads the approvalCheck field when a ready command arrives, so it reaches the
        // current session's ApprovalCheck even though Awake runs before any start.
        systemCommandPacket.OnApprovalReady = id => approvalCheck.Ready(id);
    }

    /// <summary>
    /// 毎フレーム : サーバー側(サーバー、ホスト、シングル)とプレイヤー側(接続したクライアント、ホスト、シングル)の更新
    /// </summary>
    void Update()
    {
        // Before the first start approvalCheck and uc are null, but neither branch runs then
        // because no role is set. A host passes both tests and runs the server update before the
        // client update in the same frame.
        if (IsServer || isSingle)
        {
            updateApproval();
            uc.ServerFrameUpdate();
        }
        if (IsConnectedClient || isSingle)
        {
            uc.ClientFrameUpdate();
        }
    }

    //-------------------------------------------
    //-------------------------------------------
    // 開始と終了

    public void StartHost(int matchCount, int playerCount, DateTime deadlineTime, IInputNetworkingModules uc
        , INetworkingModulesServerEntity se, INetworkingModulesClientEntity ce, int port)
    {
        // begin runs before the manager starts, so the approval and connect callbacks are already
        // in place when the host's own connection is reported.
        begin(matchCount, uc, se, ce, new ApprovalCheck(playerCount, deadlineTime));
        networkManager.GetComponent<UNetTransport>().ServerListenPort = port;
        networkManager.StartHost();
        Debug.Log($"{GetType()} StartHost port:{port}");
    }

    public void StartClient(int matchCount, int playerCount, DateTime deadlineTime, IInputNetworkingModules uc
        , INetworkingModulesServerEntity se, INetworkingModulesClientEntity ce, int port)
    {
        begin(matchCount, uc, se, ce, new ApprovalCheck(playerCount, deadlineTime));

        // パスワードと締め切り時刻(ApprovalCheck.UnpackDatas が読む並び)
        networkManager.ConnectionData = Encoding.ASCII.GetBytes(password)
            .Concat(BitConverter.GetBytes(deadlineTime.ToBinary())).ToArray();
        networkManager.GetComponent<UNetTransport>().ConnectPort = port;
        networkManager.StartClient();
        Debug.Log($"{GetType()} StartClient port:{port}");
    }

    public void StartServer(int matchCount, int playerCount, IInputNetworkingModules uc
        , INetworkingModulesServerEntity se, int port)
    {
        // 締め切りは最初に来たクライアントから決まる
        begin(matchCount, uc, se, null, new ApprovalCheck(playerCount));
        networkManager.GetComponent<UNetTransport>().ServerListenPort = port;
        networkManager.StartServer();
        Debug.Log($"{GetType()} StartServer port:{port}");
    }

    public void StartSingle(int matchCount, int playerCount, DateTime deadlineTime, IInputNetworkingModules uc
        , INetworkingModulesServerEntity se, INetworkingModulesClientEntity ce)
    {
        // isSingle is set before onClientConnected so the own id takes the server path and gets an
        // entry; begin's Stop has just cleared entries, so that entry is 0.
        begin(matchCount, uc, se, ce, new ApprovalCheck(playerCount, deadlineTime));
        isSingle = true;
        onClientConnected(singleModeId);
        Debug.Log($"{GetType()} StartSingle");
    }

    void begin(int matchCount, IInputNetworkingModules uc, INetworkingModulesServerEntity se
        , INetworkingModulesClientEntity ce, ApprovalCheck approvalCheck)
    {
        // Stopping first drops the old session's handlers, connections and entries, so calling a
        // start twice replaces the session rather than stacking a second one.
        Stop();
        this.uc = uc;
        this.se = se;
        this.ce = ce;
        this.approvalCheck = approvalCheck;
        // Match 3 gives NetworkingModules[3]; a client started with another match number sends a
        // different password and is refused.
        password = $"{passwordBase}[{matchCount}]";

        foreach (var handler in messageHandlers)
        {
            CustomMessagingManager.RegisterNamedMessageHandler(handler.Key, handler.Value);
        }
        networkManager.ConnectionApprovalCallback = approval;
        networkManager.OnClientConnectedCallback = onClientConnected;
        networkManager.OnClientDisconnectCallback = onClientDisconnected;
    }

    /// <summary>
    /// The connect and disconnect callbacks are cleared before Shutdown, so tearing down does not
    /// run onClientDisconnected and its switch to single mode.
    /// </summary>
    public void Stop()
    {
        foreach (var name in messageHandlers.Keys)
        {
            CustomMessagingManager.UnregisterNamedMessageHandler(name);
        }
        networkManager.OnClientConnectedCallback = null;
        networkManager.OnClientDisconnectCallback = null;
        networkManager.Shutdown();
        entries.Clear();
        isSingle = false;
    }

    //-------------------------------------------
    //-------------------------------------------
    // 承認

    /// <summary>
    /// 接続要求の承認。パスワード違い、満員、締め切り後、承認終了後は断る
    /// </summary>
    bool approval(byte[] connectionData, ulong clientId)
    {
        // UnpackDatas runs first so the checks after it see what this client sent; all four
        // results are computed even after one fails, so the log line shows each of them.
        approvalCheck.UnpackDatas(password, connectionData);
        var isPassword = approvalCheck.CheckPassword(connectionData);
        var full = approvalCheck.IsPlayerCountFull();
        var deadlineOver = approvalCheck.IsDeadlineTimeOver();
        var stop = approvalCheck.IsApprovalStop();
        Debug.Log($"{GetType()} approval id:{clientId} password:{isPassword} full:{full} deadline over:{deadlineOver} stop:{stop}");
        return isPassword && !full && !deadlineOver && !stop;
    }

    /// <summary>
    /// 満員で全員準備できたか、締め切りを過ぎたら承認を終える
    /// </summary>
    void updateApproval()
    {
        if (approvalCheck.IsApprovalStop())
        {
            return;
        }
        // The guard above makes this end approval at most once. Without a valid deadline only a
        // full room where all are ready ends it; with one, passing the deadline ends it whatever
        // the count.
        if ((approvalCheck.IsPlayerCountFull() && approvalCheck.IsAllRady())
            || (approvalCheck.IsValid && approvalCheck.IsDeadlineTimeOver()))
        {
            approvalCheck.ApprovalStop();
            Debug.Log($"{GetType()} approval end {GetApprovalStatus()}");
        }
    }

    public void ApprovalReady()
    {
        systemCommandPacket.SendApprovalReady(systemCommandMessageName, this);
    }

    public int ApprovalRemainSec()
    {
        if (!approvalCheck.IsValid)
        {
            return 0;
        }
        // The cast truncates, so 2.9 seconds left reads as 2, and a deadline already passed reads
        // as 0 instead of a negative number.
        return Math.Max(0, (int)approvalCheck.ApprovalTimeRemain().TotalSeconds);
    }

    public bool IsApprovalEnd()
    {
        return approvalCheck.IsApprovalStop();
    }

    public void SetApprovalEnd()
    {
        approvalCheck.ApprovalStop();
    }

    public string GetApprovalStatus()
    {
        // Example: entry:2 ready:1 max:4 remain:17s end:False.
        return $"entry:{EntryCount} ready:{ReadyCount} max:{MaxMemberCount} remain:{ApprovalRemainSec()}s end:{IsApprovalEnd()}";
    }

    /// <summary>
    /// An entry exists exactly when some client id maps to that entry number, so this and
    /// IsConnectClient give the same answer.
    /// </summary>
    public bool IsEntry(int entryNumber)
    {
        return IsConnectClient(entryNumber);
    }

    public bool IsConnectClient(int entryNumber)
    {
        return entries.ContainsValue(entryNumber);
    }

    //-------------------------------------------
    //-------------------------------------------
    // 接続と切断

    void onClientConnected(ulong clientId)
    {
        // A connected client keeps no entries; the use case gets its own entry number as it stands
        // at this moment.
        if (!IsServer && !isSingle)
        {
            // クライアント : エントリーナンバーはスナップショットで届く
            uc.ClientConnected(clientId, uc.GetMyEntryNumber());
            return;
        }

        // 空いている一番小さいエントリーナンバー
        var entryNumber = 0;
        while (entries.ContainsValue(entryNumber))
        {
            entryNumber++;
        }
        entries.Add(clientId, entryNumber);
        approvalCheck.ClientConnected(clientId, entryNumber);
        uc.ClientConnected(clientId, entryNumber);
    }

    void onClientDisconnected(ulong clientId)
    {
        if (!IsServer)
        {
            // クライアント : サーバーが居なくなった、または断られたのでシングルになる
            if (uc.IsAsClientConnecting(out var myEntryNumber))
            {
                uc.ClientDisconnected(clientId, myEntryNumber);
            }
            changeToSingle();
            return;
        }

        // An id without an entry is ignored, so a disconnect reported twice acts only once.
        if (!entries.TryGetValue(clientId, out var entryNumber))
        {
            return;
        }
        entries.Remove(clientId);
        approvalCheck.ClientDisconnected(clientId);
        uc.ClientDisconnected(clientId, entryNumber);

        // The host holds an entry of its own, so one remaining entry means every remote player has
        // left; the isSingle test keeps the switch from running twice.
        if (IsHost && entries.Count == 1 && !isSingle)
        {
            // ホストだけ残った
            changeToSingle();
        }
        else if (!IsHost && entries.Count == 0 && approvalCheck.IsApprovalStop())
        {
            // 承認後に全員居なくなったサーバーは解散
            uc.ServerShutdown();
        }
    }

    /// <summary>
    /// isSingle must be set before onClientConnected, which then takes the server path and gives
    /// the single id the smallest free entry; a former client kept no entries, so that is 0, while
    /// a host keeps its existing entry and server.
    /// </summary>
    void changeToSingle()
    {
        isSingle = true;
        if (!IsHost)
        {
            // StartSingle と同じく自分をシングルのIDで入場させる
            onClientConnected(singleModeId);
        }
        approvalCheck.ClientChangeToSingle();
        ChangeSingleTimestamp = DateTimeOffset.Now;
        uc.ClientChangedSingle();
    }

    public void DisconnectClient(int entryNumber)
    {
        foreach (var entry in entries)
        {
            // The host's own id is skipped, so targeting the host's entry does nothing; entry
            // numbers are unique, so the first match is the only one.
            if (entry.Value == entryNumber && entry.Key != LocalClientId)
            {
                networkManager.DisconnectClient(entry.Key);
                return;
            }
        }
    }

    /// <summary>
    /// Only a pure client leaves. Its entry number and id are read before Shutdown ends the
    /// connection, and the use case is told directly afterwards; handlers stay registered because
    /// Stop is not called.
    /// </summary>
    public void DisconnectFromServer()
    {
        if (IsClient && !IsHost)
        {
            uc.IsAsClientConnecting(out var myEntryNumber);
            var clientId = LocalClientId;
            networkManager.Shutdown();
            uc.ClientDisconnected(clientId, myEntryNumber);
        }
    }

    //-------------------------------------------
    //-------------------------------------------
    // 送信

    public void SendClientUserCommand(EntityUserCommandTable[] ucTables, int headIndex)
    {
        // A client still waiting for approval sends nothing.
        if (!IsConnectedClient && !isSingle)
        {
            return;
        }
        using (var stream = PooledNetworkBuffer.Get())
        {
            using (var writer = PooledNetworkWriter.Get(stream))
            {
                // 新しいものから順に
                for (int i = 0; i < CommandPacketSendPackCount; ++i)
                {
                    ucTables[(headIndex - i + ucTables.Length) % ucTables.Length].CommandPacket.Serialize(writer);
                }
            }
            // Sent unreliably; each packet repeats the latest commands, so the server can still
            // get a command whose own packet was lost.
            sendToServer(userCommandMessageName, stream, NetworkChannel.UnreliableRpc);
        }
    }

    /// <summary>
    /// One snapshot message per entry, each a delta against the snapshot that entry's latest
    /// command says it already holds.
    /// </summary>
    public void SendServerWorldSnapshot(Dictionary<int, ClientUserCommandPacket> commandDic, List<WorldSnapshotPacket> snapShotHistories, int headIndex, int seqNumber)
    {
        var headSnapshot = snapShotHistories[headIndex];
        foreach (var entry in entries)
        {
            // クライアントが持っていると言ったスナップショットを差分の元にする
            var baseCP = commandDic[entry.Value];
            var baseSSN = baseCP.LastSnapshotSequenceNumber;
            var baseWSP = snapShotHistories[baseSSN % snapShotHistories.Count];
            // A full snapshot is sent when the client reports none (sequence 0) or its history
            // slot has since been overwritten. Example: with 8 histories, base 5 looks at slot 5;
            // if that slot now holds sequence 13, base 5 is gone and the blank packet becomes the
            // base.
            var isFirst = baseSSN == 0 || baseWSP.SnapshotSequenceNumber != baseSSN;

            // The same head packet serves every recipient, with EntryNumber rewritten just before
            // serializing, so each client receives its own entry number.
            headSnapshot.EntryNumber = entry.Value;
            using (var stream = PooledNetworkBuffer.Get())
            {
                using (var writer = PooledNetworkWriter.Get(stream))
                {
                    headSnapshot.Serialize(writer, baseCP, isFirst ? blankSnapshotPacket : baseWSP, isFirst);
                }
                sendToClient(entry.Key, worldSnapshotMessageName, stream, NetworkChannel.UnreliableRpc);
            }
        }
    }

    public void ClientSendStream(Stream stream)
    {
        sendToServer(clientStreamMessageName, stream, NetworkChannel.ReliableRpc);
    }

    public void ServerCommandSendStream(NetworkingModulesControlEvent.ServerSendStreamCommand command, Stream stream)
    {
        using (var buffer = PooledNetworkBuffer.Get())
        {
            // The command byte goes first, then the caller's stream from its start, the order
            // recvServerStream reads them back in.
            buffer.WriteByte((byte)command);
            stream.Seek(0, SeekOrigin.Begin);
            stream.CopyTo(buffer);
            // The keys are copied so that a handler run inside this loop for a local recipient
            // cannot invalidate the enumeration of entries.
            foreach (var clientId in entries.Keys.ToArray())
            {
                // One buffer serves every recipient; recvLocal seeks it back to the start before
                // each local read.
                sendToClient(clientId, serverStreamMessageName, buffer, NetworkChannel.ReliableRpc);
            }
        }
    }

    void sendToServer(string msgName, Stream stream, NetworkChannel channel)
    {
        if (IsHost || isSingle)
        {
            // The sender id handed to the handler is the host's own client id or the single id,
            // the same keys entries uses.
            recvLocal(msgName, IsHost ? LocalClientId : singleModeId, stream);
        }
        else if (IsConnectedClient)
        {
            CustomMessagingManager.SendNamedMessage(msgName, ServerClientId, stream, channel);
        }
    }

    void sendToClient(ulong clientId, string msgName, Stream stream, NetworkChannel channel)
    {
        // The single id is delivered locally in any role, since no network connection carries that
        // id.
        if ((IsHost && clientId == LocalClientId) || clientId == singleModeId)
        {
            recvLocal(msgName, clientId, stream);
        }
        else if (IsServer)
        {
            CustomMessagingManager.SendNamedMessage(msgName, clientId, stream, channel);
        }
    }

    /// <summary>
    /// 自分宛てはネットワークを通さず、書いたものを頭から読ませる
    /// </summary>
    void recvLocal(string msgName, ulong senderClientId, Stream stream)
    {
        // The writer left the position at the end of what it wrote; without the seek the handler
        // would read nothing.
        stream.Seek(0, SeekOrigin.Begin);
        messageHandlers[msgName](senderClientId, stream);
    }

    //-------------------------------------------
    //-------------------------------------------
    // 受信

    void recvSystemCommand(ulong senderClientId, Stream stream)
    {
        using (var reader = PooledNetworkReader.Get(stream))
        {
            systemCommandPacket.RecvSystemCommand(senderClientId, reader);
        }
    }

    void recvUserCommand(ulong senderClientId, Stream stream)
    {
        // Commands from a sender without an entry are dropped.
        if (!entries.TryGetValue(senderClientId, out var entryNumber))
        {
            return;
        }
        using (var reader = PooledNetworkReader.Get(stream))
        {
            // Reads as many packets as the sender writes and stamps each with the local arrival
            // time; the same objects are reused for every message.
            foreach (var command in recvCommands)
            {
                command.Deserialize(reader);
                command.RecvedTickTime = DateTime.Now.Ticks;
            }
        }
        se.RecvedUserCommand(entryNumber, recvCommands);
    }

    void recvWorldSnapshot(ulong senderClientId, Stream stream)
    {
        using (var reader = PooledNetworkReader.Get(stream))
        {
            recvSnapshotPacket.Deserialize(reader);
        }
        // stream.Length hands over the size of the received message.
        ce.recvWorldSnapshot(recvSnapshotPacket, stream.Length);
    }

    void recvClientStream(ulong senderClientId, Stream stream)
    {
        if (entries.TryGetValue(senderClientId, out var entryNumber))
        {
            se.RecvClientStream(entryNumber, stream);
        }
    }

    void recvServerStream(ulong senderClientId, Stream stream)
    {
        // The first byte is the command written by ServerCommandSendStream; the rest of the stream
        // is left for the handler.
        var command = (NetworkingModulesControlEvent.ServerSendStreamCommand)stream.ReadByte();
        se.RecvServerStream(command, stream);
    }

    //-------------------------------------------
    //-------------------------------------------
    // 状態

    public bool IsHost { get { return networkManager.IsHost; } }
    public bool IsClient { get { return networkManager.IsClient; } }
    public bool IsServer { get { return networkManager.IsServer; } }
    public bool IsSingle { get { return isSingle; } }
    public bool IsConnectedClient { get { return networkManager.IsConnectedClient; } }

    public ulong LocalClientId { get { return networkManager.LocalClientId; } }
    public ulong ServerClientId { get { return networkManager.ServerClientId; } }
    public ulong SingleModeId { get { return singleModeId; } }

    /// <summary>
    /// These read the current session's ApprovalCheck, which is null before the first start.
    /// </summary>
    public int EntryCount { get { return approvalCheck.EntryCount; } }
    public int ReadyCount { get { return approvalCheck.ReadyCount; } }
    public int MaxMemberCount { get { return approvalCheck.MaxMemberCount; } }
    /// <summary>
    /// Counted from the manager's connected id list, not from entries.
    /// </summary>
    public int ConnectCount { get { return networkManager.ConnectedClientsIds.Count; } }

    public DateTimeOffset ChangeSingleTimestamp { get; private set; }
}
