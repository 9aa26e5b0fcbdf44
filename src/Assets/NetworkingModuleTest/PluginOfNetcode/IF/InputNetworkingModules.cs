/*
 * Declares the commands the presenter sends into the use case. They cover starting and stopping a
 * host, client, server or solo session, per-frame client and server updates, connection reports,
 * readiness, entry-number queries and stream sends.
 */
using System;
using System.IO;
using UnityEngine;
using static NetworkingModuleDefines;

public interface IInputNetworkingModules
{

    //🔺プレゼンターからユースケースへ実行する物
    //------------------------------------------------
    // プレイヤーはマッチング仲間が揃ってから接続要求しに行く
    // 接続待ち時間もマッチング待ち時間と同じ
    // 決着が付かなかったら、教習所にリダイレクトする
    //入力側
    void StartClient(int matchCount, int playerCount, DateTime deadlineTime, int port);
    void StartHost(int matchCount, int playerCount, DateTime deadlineTime, int port);
    void StartServer(int matchCount, int playerCount, int port);
    void StartSingle(int matchCount, int playerCount, DateTime deadlineTime);
    void Stop();

    //----
    void ClientFrameUpdate();
    void ServerFrameUpdate();
    void ClientConnected(ulong id, int entryNumber);
    void ClientDisconnected(ulong id, int entryNumber);

    //-----
    void ClientChangedSingle();

    //マッチメーキング準備完了を知らせる
    void MatchMakeReady();

    //以下クライアント判定時に有効
    //----
    bool IsAsClientConnecting(out int entriedNumber);
    /// <summary>
    /// The use case returns int.MinValue when no client session exists.
    /// </summary>
    int GetMyEntryNumber();
    /// <summary>
    /// Needs a started session, because the use case reads the client entity here without a null
    /// check.
    /// </summary>
    void GetClientCommandNextData(out ClientUserCommandData outData);

   
    //ユーザーからサーバーにステータスを更新したことを送信する(チャット...)
    void ClientSendStream(Stream stream);

    //誰かからストリームとか送りたいとき
    //任意の時間で送れてもいいネクストが続く限りコマンドシーケンスは続く
    void ServerSendStream(NetworkingModulesControlEvent.ServerSendStreamCommand command, Stream stream);

    //サーバー落ちるからサーバーは毎フレームに叩く。解散させる
    void ServerShutdown();

    //----
    void GetWorldSnapshotNextData(out WorldSnapshotData outData);

    //サーバーがクライアントからの受信したコマンドを受け取る
    void ClientsCommandApply(Action<int,ClientUserCommandPacket[],int> callback); 

    //----
    void WorldSnapshotSimulate(WorldSnapshotSimulateDelegate callback);
}
