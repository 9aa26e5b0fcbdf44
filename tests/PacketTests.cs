/*
 * Round-trips snapshot data and packets through MLAPI pooled buffers. The delta test writes only
 * the places that differ from an older snapshot and reads back masks with one bit per array index.
 * UnDelta then rebuilds the full values on top of the older snapshot. The second test writes a
 * command and then a snapshot packet into one stream and reads both back in the same order.
 */
using MLAPI.Serialization.Pooled;
using UnityEngine;
using Xunit;

public class PacketTests
{
    /// <summary>
    /// Gives each array a distinct value at each index, so two calls produce equal data and a
    /// shifted index shows up as a mismatch.
    /// </summary>
    static WorldSnapshotData filled()
    {
        var data = new WorldSnapshotData();
        for (int i = 0; i < data.Bytes.Length; i++) data.Bytes[i] = (byte)(i * 3);
        for (int i = 0; i < data.Ushorts.Length; i++) data.Ushorts[i] = (ushort)(i * 1000);
        for (int i = 0; i < data.Ints.Length; i++) data.Ints[i] = -i * 70000;
        for (int i = 0; i < data.Floats.Length; i++) data.Floats[i] = i * 0.5f;
        for (int i = 0; i < data.ULongs.Length; i++) data.ULongs[i] = (ulong)i << 40;
        for (int i = 0; i < data.Vec3s.Length; i++) data.Vec3s[i] = new Vector3(i, -i, i * 0.25f);
        return data;
    }

    static void assertSameValues(WorldSnapshotData expected, WorldSnapshotData actual)
    {
        Assert.Equal(expected.Bytes, actual.Bytes);
        Assert.Equal(expected.Ushorts, actual.Ushorts);
        Assert.Equal(expected.Ints, actual.Ints);
        Assert.Equal(expected.Floats, actual.Floats);
        Assert.Equal(expected.ULongs, actual.ULongs);
        Assert.Equal(expected.Vec3s, actual.Vec3s);
    }

    [Fact]
    public void DeltaCarriesOnlyTheChangedPlacesAndRebuildsTheNewSnapshot()
    {
        var older = filled();
        var newer = filled();
        newer.Bytes[5] = 200; newer.Bytes[57] = 1;
        newer.Ushorts[3] = 65535;
        newer.Ints[10] = -7; newer.Ints[43] = int.MaxValue;
        newer.Floats[11] = -1.25f;
        newer.ULongs[22] = ulong.MaxValue;
        // Vec3s[0] is changed here, so bit 0 of the Vec3s mask comes from a real change rather
        // than from the always-sent rule.
        newer.Vec3s[0] = new Vector3(9, 8, 7); newer.Vec3s[11] = new Vector3(-1, 0, 1);

        var recved = new WorldSnapshotData();
        using (var stream = PooledNetworkBuffer.Get())
        {
            using (var writer = PooledNetworkWriter.Get(stream))
            {
                // With false, only the places that differ from older are written, as the masks
                // read back show.
                newer.DeltaSerialize(writer, older, false);
            }
            // Rewinds to the start so the reader begins at the first byte written.
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            using (var reader = PooledNetworkReader.Get(stream))
            {
                recved.DeltaDeserialize(reader);
            }
        }

        // 先頭の byte と int は必ず送られる
        Assert.Equal(1UL | 1UL << 5 | 1UL << 57, recved.BytesMask);
        Assert.Equal(1UL << 3, recved.UShortsMask);
        Assert.Equal(1UL | 1UL << 10 | 1UL << 43, recved.IntsMask);
        Assert.Equal(1UL << 11, recved.FloatsMask);
        Assert.Equal(1UL << 22, recved.ULongsMask);
        Assert.Equal(1UL | 1UL << 11, recved.Vec3sMask);

        var rebuilt = new WorldSnapshotData();
        // UnDelta takes older as the base, overlays the sent places and writes the result into
        // rebuilt.
        recved.UnDelta(older, rebuilt);
        assertSameValues(newer, rebuilt);
        // 比較元は元に戻っている
        assertSameValues(filled(), older);
    }

    [Fact]
    public void CommandPacketAndFirstWorldSnapshotPacketSurviveWriteAndRead()
    {
        var command = new ClientUserCommandPacket() { CommandSequenceNumber = 300, LastSnapshotSequenceNumber = -2 };
        command.CommandData.Bytes = new byte[] { 1, 2, 3, 254, 255 };
        // RecvedTickTime is set to the current ticks, and the assert at 515 expects
        // ServerKeepTickTime to be a span under one minute, not an absolute time.
        command.RecvedTickTime = System.DateTime.Now.Ticks;
        var snapshot = new WorldSnapshotPacket() { EntryNumber = 3, SnapshotSequenceNumber = 77, LastData = filled() };

        var recvedCommand = new ClientUserCommandPacket();
        var recvedSnapshot = new WorldSnapshotPacket();
        using (var stream = PooledNetworkBuffer.Get())
        {
            using (var writer = PooledNetworkWriter.Get(stream))
            {
                command.Serialize(writer);
                // 比較元と同じでも全部送る
                snapshot.Serialize(writer, command, new WorldSnapshotPacket() { LastData = filled() }, true);
            }
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            using (var reader = PooledNetworkReader.Get(stream))
            {
                recvedCommand.Deserialize(reader);
                recvedSnapshot.Deserialize(reader);
            }
            // Position equal to Length shows the two reads used up exactly the bytes the two
            // writes produced.
            Assert.Equal(stream.Length, stream.Position);
        }

        Assert.Equal(300, recvedCommand.CommandSequenceNumber);
        Assert.Equal(-2, recvedCommand.LastSnapshotSequenceNumber);
        Assert.Equal(command.CommandData.Bytes, recvedCommand.CommandData.Bytes);

        Assert.Equal(3, recvedSnapshot.EntryNumber);
        Assert.Equal(77, recvedSnapshot.SnapshotSequenceNumber);
        Assert.Equal(300, recvedSnapshot.LastCommandSequenceNumber);
        Assert.InRange(recvedSnapshot.ServerKeepTickTime, 0, System.TimeSpan.TicksPerMinute);
        // 全部送ったので空の比較元から元通りになる
        Assert.Equal((1UL << WorldSnapshotData.UShortsLength) - 1, recvedSnapshot.LastData.UShortsMask);
        var rebuilt = new WorldSnapshotData();
        // The base is a fresh, empty snapshot, so every value in rebuilt must come from the
        // stream.
        recvedSnapshot.LastData.UnDelta(new WorldSnapshotData(), rebuilt);
        assertSameValues(snapshot.LastData, rebuilt);
    }
}
