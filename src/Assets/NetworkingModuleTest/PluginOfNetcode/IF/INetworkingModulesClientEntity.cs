/// <summary>
/// Lets the transport hand a received world snapshot packet and its received length to the
/// client-side entity.
/// </summary>
public interface INetworkingModulesClientEntity 
{
    void recvWorldSnapshot(WorldSnapshotPacket snapshotPacket , long recvLength);
}
