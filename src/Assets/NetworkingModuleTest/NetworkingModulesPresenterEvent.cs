/*
 * Holds the output delegates that the use case fires when a host, client, server or solo session
 * starts, when a client connects or disconnects, when the server shuts down, and when a snapshot
 * or stream arrives. Server stream receipt is a private multicast delegate that listeners join and
 * leave. InvokeServerRecvStream passes each incoming stream to every registered callback.
 */
using System;
using System.IO;

public class NetworkingModulesPresenterEvent : IOutputNetworkingModules
{      
    //接続用
    public Action OnHostStarted { get; set; }
    public Action OnClientStarted { get; set; }
    public Action<ulong, int> OnClientConnected { get; set; }
    public Action<ulong, int> OnClientDisconnected { get; set; }
    //切断用
    public Action OnServerStarted { get; set; }
    public Action OnServerShutdown { get; set; }
    //ソロでスタート
    public Action OnSingleStarted { get; set; }
    //ソロになってしまった
    public Action OnSingleChanged { get; set; }

    //クライアント受信部
    public Action<EntityRecvedSnapshot> WorldSnapshotPacketView { get; set; }

    //サーバー受信部
    private Action<int, Stream> _onServerRecvStream;
    public void AddServerRecvStream(Action<int, Stream> callback) 
    {
        _onServerRecvStream += callback;
    }

    public void RemoveServerRecvStream(Action<int, Stream> callback)
    {
        _onServerRecvStream -= callback;
    }

    /// <summary>
    /// At least one callback must be added first, because the delegate is invoked with no null
    /// check and throws NullReferenceException when none is registered.
    /// </summary>
    public void InvokeServerRecvStream(int entryNumber, Stream stream)
    {
        //連絡先
        _onServerRecvStream(entryNumber, stream);
    }


    //クライアント受信部
    public Action<NetworkingModulesControlEvent.ServerSendStreamCommand, Stream>
        OnClientRecvStream { get; set; }

 
}
