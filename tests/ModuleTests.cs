/*
 * Builds a scene with Scene.Build and advances it by hand with Engine.Frame to test the use case
 * that the boot script wires up. One test runs single mode and one runs host mode. The constructor
 * subscribes to snapshot views and runs one frame before each test. Dispose stops all networking
 * and destroys the debug canvas and the boot object.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// 起動スクリプトが作って繋いだモジュールを、エンジン代わりのフレームで動かす
/// </summary>
public class ModuleTests : IDisposable
{
    readonly NetworkingModulesBoot boot = Scene.Build();
    /// <summary>
    /// Field initializers run in order of declaration, so the boot is built first and this lookup
    /// can find the data access component the boot adds to its GameObject.
    /// </summary>
    readonly NetworkingModulesDataAccess dataAccess = UnityEngine.Object.FindObjectOfType<NetworkingModulesDataAccess>();
    readonly List<EntityRecvedSnapshot> snapshots = new List<EntityRecvedSnapshot>();

    public ModuleTests()
    {
        boot.PresenterEvent.WorldSnapshotPacketView += snapshots.Add;
        Engine.Frame();
    }

    public void Dispose()
    {
        boot.ControlEvent.StopAll();
        UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<DebugViewCanvas>().gameObject);
        UnityEngine.Object.Destroy(boot.gameObject);
    }

    [Fact]
    public void SingleModeCarriesInputUpAndTheWorldSnapshotBackInOneFrame()
    {
        // The 2 is the player count maximum, as the simulation callback at 374 asserts.
        boot.ControlEvent.StartSingle(1, 2, DateTime.UtcNow.AddSeconds(30));
        boot.UseCase.GetClientCommandNextData(out var input);
        // Values are written into the buffers the use case hands out before the frame runs, and
        // the frame then carries them. Entry 1's command is never written, so its byte reads 0 at
        // 361.
        input.Bytes[0] = 42;
        boot.UseCase.GetWorldSnapshotNextData(out var world);
        world.Ints[5] = -123456;
        world.Vec3s[2] = new Vector3(1, 2, 3);

        Engine.Frame();

        var applied = new Dictionary<int, byte>();
        boot.UseCase.ClientsCommandApply((entryNumber, commands, head) => applied[entryNumber] = commands[head].CommandData.Bytes[0]);
        Assert.Equal(42, applied[0]);
        Assert.Equal(0, applied[1]);

        // In single mode one frame gives exactly one world snapshot view.
        var snapshot = Assert.Single(snapshots);
        Assert.Equal(-123456, snapshot.Packet.LastData.Ints[5]);
        Assert.Equal(new Vector3(1, 2, 3), snapshot.Packet.LastData.Vec3s[2]);
        Assert.Equal(0, boot.UseCase.GetMyEntryNumber());
        Assert.Contains("local mode", UnityEngine.Object.FindObjectOfType<TextMeshProUGUI>().text);

        // シミュレーションには同じスナップショットと、42 を持つ最新のコマンドが渡る
        var simulated = false;
        boot.UseCase.WorldSnapshotSimulate((playerCountMax, ws, eucts, euctHead) =>
        {
            simulated = true;
            Assert.Equal(2, playerCountMax);
            Assert.Same(snapshot, ws);
            // The command array is used as a ring: the head modulo its length gives the newest
            // slot, and that command's sequence number equals the head.
            var newest = eucts[euctHead % eucts.Length].CommandPacket;
            Assert.Equal(42, newest.CommandData.Bytes[0]);
            Assert.Equal(euctHead, newest.CommandSequenceNumber);
        });
        Assert.True(simulated);
    }

    [Fact]
    public void HostEntersItsOwnClientAsZeroAndItsReadyEndsTheApproval()
    {
        var connected = new List<(ulong, int)>();
        boot.PresenterEvent.OnClientConnected += (id, entryNumber) => connected.Add((id, entryNumber));
        var port = LoopbackTests.freePort();

        boot.ControlEvent.StartHost(1, 1, DateTime.UtcNow.AddSeconds(30), port);
        Engine.Frame();
        // Starting a host connects its own client as id 0 with entry 0 within the first frame.
        Assert.Equal(new[] { (0UL, 0) }, connected);
        Assert.True(dataAccess.IsEntry(0));

        boot.ControlEvent.MatchMakeReady();
        Assert.Equal(1, dataAccess.ReadyCount);
        // MatchMakeReady raises the ready count at once, but the approval only ends on the next
        // frame.
        Assert.False(dataAccess.IsApprovalEnd());
        Engine.Frame();
        Assert.True(dataAccess.IsApprovalEnd());
        Assert.NotEmpty(snapshots);
        Assert.Contains("host mode", UnityEngine.Object.FindObjectOfType<TextMeshProUGUI>().text);

        // 止めたらサーバーでもクライアントでもなく、スナップショットも来ない
        boot.ControlEvent.StopAll();
        Assert.False(dataAccess.IsServer || dataAccess.IsClient);
        var count = snapshots.Count;
        Engine.Frame();
        // After StopAll, a further frame adds no snapshots.
        Assert.Equal(count, snapshots.Count);
    }
}
