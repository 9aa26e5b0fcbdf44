/*
 * Declares what is called on the server-side entity when commands or a stream arrive from a
 * client, identified by entry number, or when a server command stream arrives.
 */
using System.IO;
using UnityEngine;
using static NetworkingModuleDefines;

public interface INetworkingModulesServerEntity
{
    //サーバーがクライアントからのコマンドを受信したとき反応する
    void RecvedUserCommand(int entryNumber , ClientUserCommandPacket[] commands);

    //------------------------------------------
    
    //サーバーがクライアントからのストリームを受信したとき反応する
    void RecvClientStream(int entryNumber , Stream stream);

    //サーバーがコマンドストリームを受信したとき
    void RecvServerStream(NetworkingModulesControlEvent.ServerSendStreamCommand command, Stream stream);

}
