/*
 * Writes a client command as two packed sequence numbers, then padding to a byte boundary, then
 * the command data. Deserialize must read the same fields in the same order and skip the padding
 * at the same point.
 */
using MLAPI.Serialization.Pooled;
using UnityEngine;

public class ClientUserCommandPacket
{
    public int CommandSequenceNumber;

    public int LastSnapshotSequenceNumber;

    //ロールバック完了後は不要
    public long RecvedTickTime;

    public void Serialize(PooledNetworkWriter writer)
    {
        writer.WriteInt32Packed(CommandSequenceNumber);
        writer.WriteInt32Packed(LastSnapshotSequenceNumber);

        writer.WritePadBits();

        CommandData.Serialize(writer);
    }

    public void Deserialize(PooledNetworkReader reader)
    {
        CommandSequenceNumber = reader.ReadInt32Packed();
        LastSnapshotSequenceNumber = reader.ReadInt32Packed();

        reader.SkipPadBits();

        CommandData.Deserialize(reader);
    }

    public ClientUserCommandData CommandData = new ClientUserCommandData();
}
