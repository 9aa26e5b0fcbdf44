/*
 * Builds a one-byte system command (only ApprovalReady is defined) and delivers it either
 * in-process or to the server. SendApprovalReady writes the command byte into a pooled buffer, and
 * send chooses the route: host and single mode read the buffer straight back into
 * RecvSystemCommand, while a connected client sends it reliably as a named message to the server
 * id. RecvSystemCommand decodes the byte and raises OnApprovalReady with the sender id.
 */
using System;
using MLAPI;
using MLAPI.Messaging;
using MLAPI.Serialization.Pooled;
using UnityEngine;

/// <summary>
/// パケットの実態
/// パケットの送受信を行う
/// </summary>
public class SystemCommandPacket
{
    public Action<ulong> OnApprovalReady
    {
        get;
        set;
    }

    enum SystemCommand
    {
        none,
        ApprovalReady,
    }

    public void SendApprovalReady(string msgName, IDataAccessNetworkingModules dataAccess)
    {
        // A server that is not also a client sends nothing.
        if ( dataAccess.IsServer && !dataAccess.IsClient ) return;
        using ( var stream = PooledNetworkBuffer.Get() )
        {
            using ( var channel = PooledNetworkWriter.Get( stream ) )
            {
                channel.WriteByte( (byte)SystemCommand.ApprovalReady );
            }
            send( msgName,dataAccess , stream );
        }
    }
    void send(string msgName, IDataAccessNetworkingModules dataAccess, PooledNetworkBuffer stream )
    {
        // Swallow sent to me in Multi Play Mode
        if ( dataAccess.IsHost )
        {
            // The writer left the position after the written byte; rewinding lets the reader see
            // it.
            stream.Seek( 0, System.IO.SeekOrigin.Begin );
            using ( var reader = PooledNetworkReader.Get( stream ) )
            {
                RecvSystemCommand( dataAccess.LocalClientId, reader );
            }
        }
        // Single Play Mode
        else if ( dataAccess.IsSingle )
        {
            stream.Seek( 0, System.IO.SeekOrigin.Begin );
            using ( var reader = PooledNetworkReader.Get( stream ) )
            {
                RecvSystemCommand( dataAccess.SingleModeId , reader );
            }
        }
        else if ( dataAccess.IsConnectedClient )
        {
            CustomMessagingManager.SendNamedMessage( msgName,
                dataAccess.ServerClientId, stream, MLAPI.Transports.NetworkChannel.ReliableRpc );
        }
    }
    public void RecvSystemCommand( ulong senderClientId, PooledNetworkReader reader)
    {
        Debug.Log( $"senderClientId:{senderClientId}" );
        // Bytes that match no case, including none, fall through the switch and have no effect.
        var command = (SystemCommand)reader.ReadByte();
        switch ( command )
        {
            case SystemCommand.ApprovalReady:
                OnApprovalReady?.Invoke( senderClientId );
                break;
        }
    }
}
