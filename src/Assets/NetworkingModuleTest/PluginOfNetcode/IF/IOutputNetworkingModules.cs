/*
 * Declares the output side that the use case reports to. It holds settable delegates for session
 * start, connection, shutdown and solo events, a multicast subscription for streams the server
 * receives, and client-side hooks for world snapshots and server command streams.
 */
using System;
using System.IO;
using UnityEngine;

using static NetworkingModuleDefines;

public interface IOutputNetworkingModules
{    
    //-----------------------------------------------------------
    //-----------------------------------------------------------
    // 接続する
    Action OnHostStarted {  get; set; }
    Action OnClientStarted{ get; set; }
    
    /// <summary>
    /// Both connection events carry the client id first and the entry number second, in the order
    /// the use case passes them on.
    /// </summary>
    Action<ulong, int> OnClientConnected { get; set; }
    Action<ulong, int> OnClientDisconnected { get; set;}

    //-----------------------------------------------------------
    //-----------------------------------------------------------
    // 切断

    Action OnServerStarted { get; set; }
    Action OnServerShutdown { get; set;}
    
    //-----------------------------------------------------------
    //-----------------------------------------------------------
    // ソロ
    Action OnSingleStarted { get; set;}
    Action OnSingleChanged { get; set; }

    //-----------------------------------------------------------
    //-----------------------------------------------------------
    //__メッセージ送信

    //ストリーム受信(クライアントがサーバーに向かったと解釈する)
    void AddServerRecvStream(Action<int, Stream> callback);
    /// <summary>
    /// To remove a callback, pass the same delegate instance that was added, as with any delegate
    /// subtraction.
    /// </summary>
    void RemoveServerRecvStream(Action<int, Stream> callback);

    //サーバー受信部ストリームへ反応
    void InvokeServerRecvStream(int entryNumber, Stream stream);

    //_____________________
    //__クライアント
    //ワールドスナップショット受信
    Action<EntityRecvedSnapshot> WorldSnapshotPacketView { get; set; }

    //サーバーから直接来たものを本人が受け取っても良い、動作は自由
    Action<NetworkingModulesControlEvent.ServerSendStreamCommand, Stream> OnClientRecvStream { get; set; }
}
