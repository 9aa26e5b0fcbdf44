/*
 * Tests ApprovalCheck with hand-built connection data. The first test covers matching the password
 * against the front of the data and the deadline set by the first unpacked request. The others
 * cover how connected, ready, disconnected and single-mode entries count toward a full and
 * all-ready match.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

public class ApprovalCheckTests
{
    /// <summary>
    /// Lays the ASCII password first and then the eight bytes of the deadline's ToBinary value, so
    /// the password is the prefix and the deadline is the tail.
    /// </summary>
    static byte[] connectionData(string password, DateTime deadline)
    {
        return Encoding.ASCII.GetBytes(password).Concat(BitConverter.GetBytes(deadline.ToBinary())).ToArray();
    }

    [Fact]
    public void PasswordPrefixAndTheDeadlineOfTheFirstRequest()
    {
        var approval = new ApprovalCheck(4);
        // A check built without a deadline starts out invalid, and the assert at 127 shows that
        // unpacking a request makes it valid.
        Assert.False(approval.IsValid);

        var deadline = DateTime.UtcNow.AddSeconds(-1);
        approval.UnpackDatas("match[1]", connectionData("match[1]", deadline));
        // This second request carries a deadline a minute ahead, yet the assert at 128 still
        // reports the deadline as over, so the past deadline from the first request stands.
        approval.UnpackDatas("match[1]", connectionData("match[1]", DateTime.UtcNow.AddSeconds(60)));

        Assert.True(approval.CheckPassword(connectionData("match[1]", deadline)));
        Assert.False(approval.CheckPassword(connectionData("match[2]", deadline)));
        // The first eight bytes here read "match[12", which differ from "match[1]" in the last
        // character, so this is refused even though it starts like the password.
        Assert.False(approval.CheckPassword(connectionData("match[12]", deadline)));
        // データが無い、またはパスワードより長くないと通さない
        Assert.False(approval.CheckPassword(null));
        Assert.False(approval.CheckPassword(Encoding.ASCII.GetBytes("match[1]")));
        // 最初に決まった締め切りのまま
        Assert.True(approval.IsValid);
        Assert.True(approval.IsDeadlineTimeOver());
        // A deadline given to the constructor is in force straight away, with no unpacked request
        // needed.
        Assert.False(new ApprovalCheck(4, DateTime.UtcNow.AddSeconds(60)).IsDeadlineTimeOver());
    }

    [Fact]
    public void FullAndAllReadyWithADisconnectedEntryCountingAsReady()
    {
        var approval = new ApprovalCheck(3, DateTime.UtcNow.AddSeconds(60));
        Assert.False(approval.IsAllRady());
        approval.ClientConnected(10, 0);
        approval.ClientConnected(11, 1);
        Assert.False(approval.IsPlayerCountFull());
        approval.ClientConnected(12, 2);
        Assert.True(approval.IsPlayerCountFull());

        approval.Ready(10);
        approval.Ready(11);
        Assert.False(approval.IsAllRady());
        approval.ClientDisconnected(12);
        Assert.True(approval.IsAllRady());
        // Entries 10 and 11 are ready and 12 has left, and all three are counted, so a
        // disconnected entry adds to the ready count.
        Assert.Equal(3, approval.ReadyCount);
    }

    [Fact]
    public void SingleModeIsFullAndAllReady()
    {
        var approval = new ApprovalCheck(3, DateTime.UtcNow.AddSeconds(60));
        approval.ClientConnected(10, 0);
        // Only one client is connected, but after the switch to single mode the check reports both
        // full and all ready.
        approval.ClientChangeToSingle();
        Assert.True(approval.IsPlayerCountFull());
        Assert.True(approval.IsAllRady());
    }
}
