/*
 * Sits between the presenter and the data access layer, and owns one client entity and one server
 * entity per session. Each Start method builds fresh entities sized by playerCount, passes them
 * and itself to the matching data access start call, then fires the matching output event. Stop
 * ends the session and drops both entities. Per-frame updates pull outgoing packets from the
 * entities to send, and push the newest received snapshot to the output. Connection changes reach
 * both entities before the output hears of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using static NetworkingModuleDefines;

//それぞれの対象はここを経由して行われる
public class NetworkingModulesUseCase : IInputNetworkingModules
{
    //-------------------------------------------
    //-------------------------------------------
    // コンストラクタ

    public NetworkingModulesUseCase(IOutputNetworkingModules o , IDataAccessNetworkingModules da)
    {
        // Both dependencies are kept for the object's lifetime, while the entities are created
        // later by the Start methods.
        output = o;
        dataAccess = da;
    }

    //-------------------------------------------
    //------------------------------------------- 
    //-------------------------------------------
    // マッチング処理開始系

    public void StartHost(int matchCount, int playerCount, DateTime deadlineTime ,int port)
    {
        //次のために新しく作っておく
        clientEntity = new NetworkingModulesClientEntity(playerCount);
        // The new pair replaces any entities from an earlier session without Stop being called, so
        // the old pair is simply dropped.
        serverEntity = new NetworkingModulesServerEntity(playerCount , output);

        dataAccess.StartHost(matchCount, playerCount, deadlineTime, this, serverEntity, clientEntity , port);
        // The output event fires only after the data access start call returns, and only if a
        // listener is set.
        output.OnHostStarted?.Invoke();
    }

    public void StartClient(int matchCount, int playerCount, DateTime deadlineTime, int port)
    {
        //次のために新しく作っておく
        clientEntity = new NetworkingModulesClientEntity(playerCount);
        serverEntity = new NetworkingModulesServerEntity(playerCount , output);

        dataAccess.StartClient(matchCount, playerCount, deadlineTime, this, serverEntity, clientEntity , port);
        output.OnClientStarted?.Invoke();
    }

    public void StartServer(int matchCount, int playerCount, int port)
    {
        //次のために新しく作っておく
        clientEntity = new NetworkingModulesClientEntity(playerCount);
        // A client entity is built even in server-only mode. It is not passed to
        // dataAccess.StartServer, but it stays in clientEntity, so ClientFrameUpdate still runs
        // against it.
        serverEntity = new NetworkingModulesServerEntity(playerCount , output);
        
        dataAccess.StartServer(matchCount, playerCount, this, serverEntity , port);
        output.OnServerStarted?.Invoke();
    }

    //教習モードがこれを呼ぶと普通に開始する
    public void StartSingle(int matchCount, int playerCount, DateTime deadlineTime)
    {
        clientEntity = new NetworkingModulesClientEntity(playerCount);
        serverEntity = new NetworkingModulesServerEntity(playerCount , output);

        dataAccess.StartSingle(matchCount, playerCount, deadlineTime, this, serverEntity, clientEntity);
        output.OnSingleStarted?.Invoke();

        Debug.Log($"{this.GetType()} StartSingle");
    }

    public void Stop()
    {
        dataAccess.Stop();

        // With both entities cleared, ClientFrameUpdate, ServerFrameUpdate and MatchMakeReady do
        // nothing until the next Start. GetClientCommandNextData and GetWorldSnapshotNextData
        // don't check for null, so they must not be called until then.
        clientEntity = null;
        serverEntity = null;
    }

    public void ClientConnected(ulong id, int entryNumber)
    {
        // Both entities are updated before the output listener is invoked.
        clientEntity?.clientConnected(id);
        serverEntity?.ClientConnected(id);
        
        output.OnClientConnected?.Invoke(id, entryNumber);
    }

    public void ClientDisconnected(ulong id, int entryNumber)
    {
        clientEntity?.clientDisconnected(id);
        // Unlike the connect path, the disconnect path also gives the server entity the entry
        // number.
        serverEntity?.ClientDisconnected(id, entryNumber);

        output.OnClientDisconnected?.Invoke(id, entryNumber);
    }

    //基本的に解散要求してくると思う
    public void ClientChangedSingle()
    {
        Debug.Log($"{this.GetType()} ClientChangeSingle");
        // Only the output is told here, and the entities and the data access session are left as
        // they are.
        output.OnSingleChanged?.Invoke();
    }

    //変に流れ込んでくるとあれだからこちらから行う
    public void ClientFrameUpdate()
    {
        //一応接続すんだのち始まるようにする
        if (clientEntity != null)
        {
            // Each frame the client entity fills an array of command tables and a head index, and
            // both go unchanged to the data access layer.
            EntityUserCommandTable[] uc = null;
            var headIndex = 0;
            clientEntity.BuildClientCommandPacket(out uc, out headIndex);
            dataAccess.SendClientUserCommand(uc, headIndex);

            EntityRecvedSnapshot es;
            // The view is notified only when the entity returns true and supplies a snapshot
            // through the out parameter.
            if(clientEntity.CheckLastSnapshotPacket(out es) == true)
            {
                //更新通知
                output.WorldSnapshotPacketView?.Invoke(es); 
            }
        }
    }

    public void ServerFrameUpdate()
    {
        if(serverEntity != null)
        {
            Dictionary<int ,ClientUserCommandPacket> commands;
            List<WorldSnapshotPacket> worldSnapshotList;
            int headIndex;
            int seqNumber;
            // The server entity yields the per-entry commands, the snapshot history, a head index
            // and a sequence number. If either collection comes back null, nothing is sent this
            // frame.
            serverEntity.BuildWorldSnapshotPacket(out commands, out worldSnapshotList, out headIndex, out seqNumber);

            if (commands != null && worldSnapshotList != null )
            {
                dataAccess.SendServerWorldSnapshot(commands, worldSnapshotList, headIndex, seqNumber);
            }
        }
    }

    public void ServerShutdown()
    {
        output.OnServerShutdown?.Invoke();
    }

    public void MatchMakeReady()
    {
        Debug.Log($"{this.GetType()} ready");

        // Approval is requested only when a client entity exists and its own MatchMakeReady
        // returns true.
        if(clientEntity != null && clientEntity.MatchMakeReady() == true)
        {
            dataAccess.ApprovalReady();
        }
    }

    public bool IsAsClientConnecting(out int entriedNumber)
    {
        if (clientEntity == null){
            // int.MinValue stands for no client session here and in GetMyEntryNumber.
            entriedNumber = int.MinValue;
            return false;
        }

        entriedNumber = clientEntity.MyEntryNumber;
        return clientEntity.IsConnecting;
    }

    public int GetMyEntryNumber()
    {
        if(clientEntity != null){
            return clientEntity.MyEntryNumber;
        }

        return int.MinValue;
    }

    //------------------------------------------------------------------------
    //------------------------------------------------------------------------
    public void GetClientCommandNextData(out ClientUserCommandData outData)
    {
        outData = clientEntity.NextData;
    }

    public void ClientSendStream(Stream stream)
    {
        //特にエントリーナンバーとか考えず
        dataAccess.ClientSendStream(stream);
    }

    public void ServerSendStream(NetworkingModulesControlEvent.ServerSendStreamCommand command ,Stream stream)
    {
        dataAccess.ServerCommandSendStream(command , stream);
    }
    
    //------------------------------------------------------------------------
    //------------------------------------------------------------------------
    public void GetWorldSnapshotNextData(out WorldSnapshotData outData)
    {
        outData = serverEntity.NextData;
    }

    public void ClientsCommandApply(Action<int,ClientUserCommandPacket[] , int> callback)
    {
        // Without a server entity the callback is not passed on at all.
        serverEntity?.ClientsCommandApply(callback);
    }

    //-------------------------------------------------------------------
    //--------------------------------------------------------------------
    public void WorldSnapshotSimulate(WorldSnapshotSimulateDelegate callback)
    {
        // This uses the same null guard as ClientsCommandApply, but applied to the client entity.
        clientEntity?.GetWorldSnapshotSimulateData(callback);
    }

    
    //-------------------------------------------------------------------
    //--------------------------------------------------------------------
    //下へ
    IOutputNetworkingModules output;
    IDataAccessNetworkingModules dataAccess;
    NetworkingModulesServerEntity serverEntity;
    NetworkingModulesClientEntity clientEntity;
}
