/*
 * Runs the example Program as separate dotnet processes (server, host and clients) on a free
 * loopback port. The tests drive each process by typing console lines and assert on the text it
 * prints. ExampleProcess collects stdout and stderr into one list and polls it with regexes. The
 * long test walks one match from approval through entry numbers, a wrong password, a full match,
 * ready, input and snapshots, streams, leaving, the deadline and a kick to shutdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/// <summary>
/// example を別プロセスで起動し、打ち込んだ行と出力を見る
/// </summary>
sealed class ExampleProcess : IDisposable
{
    readonly Process process;
    readonly List<string> lines = new List<string>();

    public ExampleProcess(params object[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // The first argument is the path of the assembly holding Program, so the child runs the
        // same build as the test, and each following value is passed through ToString.
        info.ArgumentList.Add(typeof(Program).Assembly.Location);
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg.ToString());
        }
        process = Process.Start(info);
        // Output events arrive on other threads, so both streams add to the shared list under its
        // lock, and a null line at the end of a stream is stored as an empty string.
        process.OutputDataReceived += (_, e) => { lock (lines) { lines.Add(e.Data ?? string.Empty); } };
        process.ErrorDataReceived += (_, e) => { lock (lines) { lines.Add(e.Data ?? string.Empty); } };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public void Type(string line)
    {
        process.StandardInput.WriteLine(line);
        // Flushing hands the line to the child at once rather than leaving it in the writer's
        // buffer.
        process.StandardInput.Flush();
    }

    /// <summary>
    /// 出力にパターンが現れるまで待つ
    /// </summary>
    public Match WaitFor(string pattern, int count = 1)
    {
        var regex = new Regex(pattern);
        var limit = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < limit)
        {
            lock (lines)
            {
                // Every line collected so far is scanned on each pass, not only new ones, so count
                // picks the count-th match from the start of output; with count 10 this returns
                // the tenth matching line.
                var matches = lines.Select(line => regex.Match(line)).Where(m => m.Success).ToList();
                if (matches.Count >= count)
                {
                    return matches[count - 1];
                }
            }
            // Polls every 20 ms until the 20-second limit set above runs out.
            Thread.Sleep(20);
        }
        lock (lines)
        {
            // The failure message leaves out lines starting with "snapshot" and lists the rest of
            // the output.
            throw new Xunit.Sdk.XunitException($"'{pattern}' not seen in:\n{string.Join("\n", lines.Where(l => !l.StartsWith("snapshot")))}");
        }
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill();
        }
        process.Dispose();
    }
}

public class LoopbackTests
{
    internal static int freePort()
    {
        // Port 0 lets the system pick a free port, and the listener is stopped at once so the
        // child process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void ServerAndClientsMakeAMatchAndExchangeCommandsSnapshotsAndStreams()
    {
        var port = freePort();
        using var server = new ExampleProcess("server", port, 2);
        server.WaitFor("OnServerStarted");

        // 承認でエントリーナンバーが付く
        using var a = new ExampleProcess("client", port, 2, 10);
        server.WaitFor(@"OnClientConnected id:\d+ entry:0");
        a.WaitFor("OnClientConnected");
        // The deadline is taken ten seconds after the first client connects, and the sleep at 293
        // waits until half a second past it.
        var deadline = DateTime.UtcNow.AddSeconds(10);

        // 別のマッチのパスワードは断られ、シングルになる
        using var otherMatch = new ExampleProcess("client", port, 2, 10, 2);
        server.WaitFor("approval .* password:False full:False");
        otherMatch.WaitFor("OnSingleChanged");

        using var b = new ExampleProcess("client", port, 2, 10);
        server.WaitFor(@"OnClientConnected id:\d+ entry:1");

        // 満員
        using var overCount = new ExampleProcess("client", port, 2, 10);
        // Two clients are already in a match of two, so this third one with the right password
        // shows full True while the deadline is not yet over.
        server.WaitFor("approval .* password:True full:True deadline over:False");
        overCount.WaitFor("OnSingleChanged");

        a.Type("ready");
        b.Type("ready");
        server.WaitFor(@"approval ready:2/2");

        // 入力が上がり、スナップショットで戻ってくる
        var first = int.Parse(a.WaitFor(@"snapshot entry:0 .* input:([1-9]\d*)").Groups[1].Value);
        var later = int.Parse(a.WaitFor(@"snapshot entry:0 .* input:([1-9]\d*)", 10).Groups[1].Value);
        Assert.True(later > first);
        b.WaitFor(@"snapshot entry:1 .* input:[1-9]");

        a.Type("say hello server");
        // The server prints what a client sends with "say" under that client's entry number, and
        // "all" sends to both clients.
        server.WaitFor("server stream entry:0 hello server");
        server.Type("all Emote hello clients");
        a.WaitFor("client stream Emote hello clients");
        b.WaitFor("client stream Emote hello clients");

        a.Type("leave");
        server.WaitFor(@"OnClientDisconnected id:\d+ entry:0");

        // 締め切り後
        Thread.Sleep(deadline - DateTime.UtcNow + TimeSpan.FromMilliseconds(500));
        using var late = new ExampleProcess("client", port, 2, 10);
        server.WaitFor("approval .* deadline over:True");
        late.WaitFor("OnSingleChanged");

        // 追い出されたクライアントはシングルになり、承認後に空になったサーバーは解散する
        server.Type("kick 1");
        b.WaitFor("OnSingleChanged");
        server.WaitFor("OnServerShutdown");
    }

    [Fact]
    public void HostLeftAloneTurnsSingle()
    {
        var port = freePort();
        using var host = new ExampleProcess("host", port, 2, 30);
        host.WaitFor("OnHostStarted");
        using var client = new ExampleProcess("client", port, 2, 30);
        // The host holds entry 0 itself, so its first client gets entry 1, and when that client
        // leaves the host is alone.
        host.WaitFor(@"OnClientConnected id:\d+ entry:1");

        client.Type("leave");
        host.WaitFor("OnSingleChanged");
    }
}
