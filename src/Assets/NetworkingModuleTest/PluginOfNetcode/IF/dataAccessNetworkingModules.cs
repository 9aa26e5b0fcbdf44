/*
 * Declares the transport-facing layer that the use case drives. The four start modes take the use
 * case as uc, along with entity interfaces whose receive methods accept incoming packets. The
 * layer also covers Stop, match approval control, snapshot and command sending, stream sending and
 * disconnects, plus properties for the mode, the client ids and the member counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public interface IDataAccessNetworkingModules
{    
    //コネクト関連
    void StartHost(int matchCount, int playerCount, DateTime deadlineTime, IInputNetworkingModules uc
        , INetworkingModulesServerEntity se, INetworkingModulesClientEntity ce , int port);

    void StartClient(int matchCount, int playerCount, DateTime deadlineTime, IInputNetworkingModules uc
        , INetworkingModulesServerEntity se, INetworkingModulesClientEntity ce, int port);

    /// <summary>
    /// Server mode takes no client entity, unlike the host, client and solo modes.
    /// </summary>
    void StartServer(int matchCount, int playerCount, IInputNetworkingModules uc
        , INetworkingModulesServerEntity se, int port);

    /// <summary>
    /// Solo mode takes no port.
    /// </summary>
    void StartSingle(int matchCount, int playerCount, DateTime deadlineTime, IInputNetworkingModules uc
        , INetworkingModulesServerEntity se, INetworkingModulesClientEntity ce);

    void Stop();

    //サーバーが用意でき、ユーザーが城下にいることを確認する
    void ApprovalReady();

    //承認の残り時間
    int ApprovalRemainSec();

    //承認が終わっているのか
    bool IsApprovalEnd();

    //承認完了させる
    void SetApprovalEnd();

    //承認ステータス
    string GetApprovalStatus();

    //指定のエントリーナンバーが入場しているか
    bool IsEntry(int entryNumber);
    
    //ワールドスナップショットを複数まとめて送信する。接続状態がそうでなければ送信しない
    void SendServerWorldSnapshot(Dictionary<int, ClientUserCommandPacket> commandDic, List<WorldSnapshotPacket> snapShotHistories, int headIndex, int seqNumber);

    //ユーザーコマンドを送信する。どちら方向にも送信可能
    void SendClientUserCommand(EntityUserCommandTable[] ucTables, int headIndex);

    //送信することで誰かが切断の可能性がある
    void ClientSendStream(Stream stream);
    void ServerCommandSendStream(NetworkingModulesControlEvent.ServerSendStreamCommand command ,Stream stream);


    bool IsConnectClient(int entryNumber);

    //指定プレイヤーを退会させる
    void DisconnectClient(int entryNumber);

    //自分から退会する
    void DisconnectFromServer();

    bool IsHost { get; }
    bool IsClient { get; }
    bool IsServer { get; }
    bool IsSingle { get; }

    //何か一人とは接続した
    bool IsConnectedClient { get; }

    /// <summary>
    /// Client ids are ulong, matching the id passed to ClientConnected and ClientDisconnected,
    /// while entry numbers are int.
    /// </summary>
    ulong LocalClientId { get;}
    ulong ServerClientId { get;}
    ulong SingleModeId { get; }

    int EntryCount { get; }
    int ReadyCount{ get; }
    int MaxMemberCount { get;}
    int ConnectCount { get; }

    /// <summary>
    /// The value is a DateTimeOffset, so it carries its offset from UTC.
    /// </summary>
    DateTimeOffset ChangeSingleTimestamp { get; }


}
