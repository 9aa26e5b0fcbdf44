/*
 * Runs the server side of the exchange. Each BuildWorldSnapshotPacket call advances the snapshot
 * sequence, uses slot sequence % 200 of a preallocated ring, copies NextData into it and gathers
 * each entry's newest received command. Commands come in through RecvedUserCommand and are stored
 * in an EntityRecvedUserCommandHistory whose per-entry rings also have 200 slots.
 * ClientsCommandApply passes each entry's ring and head slot to a callback, and the stream methods
 * forward data to the output interface. The dictionary and list handed out are this entity's own
 * objects and are refilled on every build.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

public class NetworkingModulesServerEntity : INetworkingModulesServerEntity
{
    int playerCount = NetworkingModuleDefines.UnAssignedIntValue;

    // built Command Packet
    Dictionary<int, ClientUserCommandPacket> connectedClientCommandDict = new Dictionary<int, ClientUserCommandPacket>();
    // built WorldSnapshot
    List<WorldSnapshotPacket> worldSnapshotPacketHistory;
    /// <summary>
    /// Game code writes the next state here; each build copies it into the head snapshot slot.
    /// </summary>
    WorldSnapshotData nextData = new WorldSnapshotData();
    int lastSnapshotSequenceNumber;
    // recv ClientCommand
    /// <summary>
    /// 届いた操作履歴テーブル
    /// </summary>
    EntityRecvedUserCommandHistory recvedUserCommandHistory;

    const int historyCount = 200;   // 10ms ServerTick x 200 = 2sec

    // DEBUG
    int buildCount;
    float lastBuildSec;
    IOutputNetworkingModules output;

    public NetworkingModulesServerEntity( int playerCount , IOutputNetworkingModules o )
    {
        output = o;

        // Command packet
        this.playerCount = playerCount;

        // Snapshot
        lastSnapshotSequenceNumber = 0;
        // Every slot is created up front, so indexing by sequence % Count always finds an existing
        // packet.
        worldSnapshotPacketHistory = new List<WorldSnapshotPacket>( historyCount );
        for ( int i = 0 ; i < historyCount ; ++i )
        {
            worldSnapshotPacketHistory.Add( new WorldSnapshotPacket() );
        }

        // for received Client data
        recvedUserCommandHistory = new EntityRecvedUserCommandHistory( playerCount , historyCount );
        connectedClientCommandDict = new Dictionary<int, ClientUserCommandPacket>();
        for ( var i = 0 ; i < playerCount ; ++i )
        {
            // Keys 0 to playerCount-1 are created here, so the indexer assignments in
            // BuildWorldSnapshotPacket only replace values.
            connectedClientCommandDict.Add( i , null );
        }
    }

    public WorldSnapshotData NextData { get { return this.nextData; } }

    /// <summary>
    /// 描画対象を決定して、ネットワーク描画用のパケットを構築する
    /// </summary>
    /// <param name="outCommandDic"></param>
    /// <param name="outSnapshotHistories"></param>
    /// <param name="headIndex"></param>
    /// <param name="seqNumber"></param>
    public void BuildWorldSnapshotPacket( 
        out Dictionary<int , ClientUserCommandPacket> outCommandDic,
        out List<WorldSnapshotPacket> outSnapshotHistories , out int headIndex , out int seqNumber )
    {
        lastSnapshotSequenceNumber++;

        // DEBUG : 履歴を1秒単位で記録
        buildCount++;
        const float historyDebugSec = 1.0f;
        float nowSec = UnityEngine.Time.time;
        if ( historyDebugSec <= ( nowSec - lastBuildSec ) )
        {
            lastBuildSec = nowSec;
            buildCount = 0;
        }

        seqNumber = lastSnapshotSequenceNumber;
        // The first build uses sequence 1 and slot 1; sequence 201 wraps back to slot 1.
        headIndex = lastSnapshotSequenceNumber % worldSnapshotPacketHistory.Count;
        var headSnapshot = worldSnapshotPacketHistory[headIndex];
        headSnapshot.SnapshotSequenceNumber = lastSnapshotSequenceNumber;
        for ( int i = 0 ; i < playerCount ; ++i )
        {
            // The values are the history's own slot objects, not copies, so they change when newer
            // commands arrive.
            connectedClientCommandDict[i] = recvedUserCommandHistory.GetLastRecvedUserCommand( i );
        }

        // out descripter
        outCommandDic = connectedClientCommandDict;

        // スナップショットへの複写をマルチスレッドで行う
        Parallel.Invoke( new ParallelOptions() { MaxDegreeOfParallelism = 3 },
            () => nextData.Bytes.CopyTo( headSnapshot.LastData.Bytes , 0 ),
            () => nextData.Ushorts.CopyTo( headSnapshot.LastData.Ushorts , 0 ) ,
            () => nextData.Ints.CopyTo( headSnapshot.LastData.Ints, 0 ),
            () => nextData.Floats.CopyTo( headSnapshot.LastData.Floats , 0 ),
            () => nextData.Vec3s.CopyTo( headSnapshot.LastData.Vec3s , 0 ),
            () => nextData.ULongs.CopyTo( headSnapshot.LastData.ULongs , 0 ) );

        // Parallel.Invoke returns only after all six copies finish, and each copy writes a
        // different array, so the head slot is complete when the list is handed out.
        outSnapshotHistories = worldSnapshotPacketHistory;
    }

    public void ClientConnected( ulong clientId )
    {
        Debug.Log( $"{this.GetType().ToString()} ClientConnected:{clientId}" );
    }
    public void ClientDisconnected( ulong clientId , int entryNumber )
    {
        Debug.Log( $"{this.GetType()} ClientDisconnected cId:{clientId} en:{entryNumber}" );
        // Out-of-range entry numbers are ignored by the history; valid ones have all their command
        // slots zeroed.
        recvedUserCommandHistory.ClientDisconnected( entryNumber );
    }

    /// <summary>
    /// クライアントの操作情報供託
    /// </summary>
    /// <param name="entryNumber"></param>
    /// <param name="commands"></param>
    public void RecvedUserCommand( int entryNumber , ClientUserCommandPacket[] commands )
    {
        // Negative sequences and out-of-range entries are dropped, and a repeated sequence is
        // stored only once.
        recvedUserCommandHistory.SetRecvedUserCommand( entryNumber , commands );
    }
    /// <summary>
    /// クライアントの generic stream　を受信
    /// </summary>
    /// <param name="entryNumber"></param>
    /// <param name="stream"></param>
    public void RecvClientStream( int entryNumber , System.IO.Stream stream )
    {
        // invoke stream
        output?.InvokeServerRecvStream( entryNumber, stream );
    }
    /// <summary>
    /// サーバーの generic stream　を受信
    /// </summary>
    /// <param name="command"></param>
    /// <param name="stream"></param>
    public void RecvServerStream( NetworkingModulesControlEvent.ServerSendStreamCommand command, System.IO.Stream stream )
    {
        // If either the output or its handler is null, the stream is ignored.
        output?.OnClientRecvStream?.Invoke( command , stream );
    }

    /// <summary>
    /// クライアントの情報をもとに特定のゲーム進行を実施する
    /// </summary>
    /// <param name="callback"></param>
    public void ClientsCommandApply( Action<int,ClientUserCommandPacket[],int> callback )
    {
        for(int i = 0; i < playerCount; ++i ) 
        {
            // cupList is the entry's whole ring, not a copy, and index is the slot holding its
            // highest stored sequence.
            recvedUserCommandHistory.GetLastClientUserCommandData( i , out var cupList, out var index );
            callback( i , cupList , index );
        }
    }
}
