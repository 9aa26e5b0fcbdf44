// Stand-in for the Unity engine's part (a plain stand-in, not the engine): it builds the objects that a scene
// would hold and runs the frame loop, and plays the game's part only as far as the module's jobs need.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using MLAPI;
using MLAPI.Transports.UNET;
using TMPro;
using UnityEngine;

/// <summary>
/// シーンが持つオブジェクトを作る
/// </summary>
public static class Scene
{
    /// <summary>
    /// Every networking component goes onto one shared GameObject, and only the
    /// NetworkingModulesBoot is handed back; Main reaches the other scene objects through its
    /// properties or by searching the scene by type.
    /// </summary>
    public static NetworkingModulesBoot Build()
    {
        var networking = new GameObject();
        networking.AddComponent<NetworkManager>();
        // UNetTransport sits on the same object as NetworkManager because the manager and the data
        // access find the ports with GetComponent<UNetTransport>().
        networking.AddComponent<UNetTransport>();
        networking.AddComponent<NetworkingModulesControler>();
        var boot = networking.AddComponent<NetworkingModulesBoot>();

        // シリアライズされたフィールドは OnEnable より前に入っている
        var debugView = new GameObject();
        // The object stays inactive while the view is added and its private fields are filled, and
        // becomes active only after that, so the view's activation runs with m_DebugViewCanvas and
        // m_Text already set.
        debugView.SetActive(false);
        var view = debugView.AddComponent<DebugViewCanvas>();
        setField(view, "m_DebugViewCanvas", debugView.AddComponent<Canvas>());
        setField(view, "m_Text", debugView.AddComponent<TextMeshProUGUI>());
        debugView.SetActive(true);
        return boot;
    }

    static void setField(object target, string name, object value)
    {
        // Reflection on a private instance field of the exact runtime type; GetField returns null
        // for a name that is not there, so a misspelled name ends in a NullReferenceException
        // rather than a silent skip.
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}

/// <summary>
/// フレームループ : 有効な MonoBehaviour の Start (最初の一回) と Update を呼ぶ
/// </summary>
public static class Engine
{
    /// <summary>
    /// A behaviour stays here for the whole run once its Start has been called, so Start runs once
    /// per instance even if it is later disabled and enabled again.
    /// </summary>
    static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();

    /// <summary>
    /// Behaviours are looked up afresh each frame, so objects created since the last frame join in;
    /// all pending Start calls of a frame run before any of its Update calls, and a disabled
    /// behaviour gets neither until it is enabled, when its Start comes first.
    /// </summary>
    public static void Frame()
    {
        var behaviours = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>();
        foreach (var behaviour in behaviours)
        {
            // started.Add returns false for an instance already seen, which keeps Start to one
            // call; the enabled test comes first so a disabled behaviour is not recorded as
            // started.
            if (behaviour.enabled && started.Add(behaviour))
            {
                call(behaviour, "Start");
            }
        }
        foreach (var behaviour in behaviours)
        {
            if (behaviour.enabled)
            {
                call(behaviour, "Update");
            }
        }
    }

    /// <summary>
    /// エンジンと同じく、例外はログに出して続ける
    /// </summary>
    static void call(MonoBehaviour behaviour, string methodName)
    {
        try
        {
            // The method is looked up by name, public or not; a behaviour without it gives null
            // and the null-conditional skips the call.
            behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
        }
        catch (TargetInvocationException e)
        {
            // Invoke wraps whatever the method threw in TargetInvocationException, so the inner
            // exception is the one logged, and the loop goes on to the next behaviour.
            Debug.LogError(e.InnerException);
        }
    }
}

public static class Program
{
    /// <summary>
    /// The sleep comes after the frame's work, so a frame takes 16 ms plus that work and the loop
    /// runs a little under 60 frames a second.
    /// </summary>
    const int frameMilliseconds = 16;
    /// <summary>
    /// Bytes per entry in a snapshot: entry n owns bytes n*5 to n*5+4, and the first four of them
    /// carry the int frame counter a player sends as input.
    /// </summary>
    const int inputLength = 5;

    const string usage = "usage: server PORT PLAYERS [MATCH] | host PORT PLAYERS SECONDS [MATCH]"
        + " | client PORT PLAYERS SECONDS [MATCH] | single PLAYERS SECONDS, and " + NetworkingModulesBoot.NoNetStatViewArg + " to hide the debug view";

    /// <summary>
    /// Returns 2 after printing the usage when the mode arguments are missing or malformed, and 0
    /// when a quit line is read; otherwise it runs frames forever.
    /// </summary>
    public static int Main(string[] args)
    {
        // 起動引数のうちモジュールが読むものは除く
        args = Array.FindAll(args, arg => arg != NetworkingModulesBoot.NoNetStatViewArg);
        // The scene has to exist before the lookups below, which find the data access, text and
        // canvas by type.
        var boot = Scene.Build();
        var control = boot.ControlEvent;
        var presenter = boot.PresenterEvent;
        var useCase = boot.UseCase;
        var dataAccess = UnityEngine.Object.FindObjectOfType<NetworkingModulesDataAccess>();
        var viewText = UnityEngine.Object.FindObjectOfType<TextMeshProUGUI>();
        var viewCanvas = UnityEngine.Object.FindObjectOfType<Canvas>();
        // Handlers are attached before the first frame, so events raised from any Start call are
        // printed too.
        printPresenterEvents(presenter, useCase);

        // 最初のフレームで Start が済んでから開始する
        Engine.Frame();
        try
        {
            // Match 1 is used when the optional MATCH argument is absent, and always in single
            // mode, which takes none.
            var match = 1;
            // No arguments make args[0] throw IndexOutOfRangeException, which lands in the usage
            // branch like a bad number. Example: server 7777 4 2 listens on port 7777 for 4
            // players in match 2, the arguments reordered into StartServer's (match, players,
            // port).
            switch (args[0])
            {
                case "server":
                    match = args.Length > 3 ? int.Parse(args[3]) : match;
                    control.StartServer(match, int.Parse(args[2]), int.Parse(args[1]));
                    break;
                case "host":
                    match = args.Length > 4 ? int.Parse(args[4]) : match;
                    // host 7777 4 30 sets the approval deadline 30 seconds after this moment, in
                    // UTC.
                    control.StartHost(match, int.Parse(args[2]), deadline(args[3]), int.Parse(args[1]));
                    break;
                case "client":
                    match = args.Length > 4 ? int.Parse(args[4]) : match;
                    control.StartClient(match, int.Parse(args[2]), deadline(args[3]), int.Parse(args[1]));
                    break;
                case "single":
                    control.StartSingle(match, int.Parse(args[1]), deadline(args[2]));
                    break;
                default:
                    // An unknown mode is turned into FormatException so it shares the usage exit.
                    throw new FormatException();
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
        {
            Console.WriteLine(usage);
            return 2;
        }

        // Console.ReadLine blocks, so a background thread reads stdin and hands lines over through
        // this queue; the frame loop drains it on the main thread, and IsBackground lets the
        // process end while the reader still waits.
        var lines = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lines.Enqueue(line);
            }
        }) { IsBackground = true }.Start();

        // frame starts at 1 and rises once per loop; its value is the input a player sends, so a
        // printed snapshot can be matched to the frame that produced it.
        for (int frame = 1; ; ++frame)
        {
            while (lines.TryDequeue(out var line))
            {
                // Every line that arrived since the last frame runs before this frame's input and
                // update; a quit line returns at once, without another frame.
                if (!typed(line, control, useCase, dataAccess, viewText, viewCanvas))
                {
                    return 0;
                }
            }

            // プレイヤー側(接続したクライアント、ホスト、シングル)の入力はカウンタから
            if (dataAccess.IsConnectedClient || dataAccess.IsSingle)
            {
                // The next command buffer is filled in place; only its first four bytes are set,
                // to the frame number in the machine's byte order.
                useCase.GetClientCommandNextData(out var input);
                BitConverter.GetBytes(frame).CopyTo(input.Bytes, 0);
            }
            // サーバーは各エントリーの最新の入力をスナップショットへ写す
            if (dataAccess.IsServer || dataAccess.IsSingle)
            {
                useCase.GetWorldSnapshotNextData(out var snapshot);
                // The callback runs per entry with its command ring and head index and copies five
                // bytes of the newest command into that entry's slice. Example: entry 2 writes
                // bytes 10 to 14, so it needs a snapshot of at least 15 bytes and is skipped when
                // the snapshot is shorter.
                useCase.ClientsCommandApply((entryNumber, commands, head) =>
                {
                    if ((entryNumber + 1) * inputLength <= snapshot.Bytes.Length)
                    {
                        Array.Copy(commands[head].CommandData.Bytes, 0, snapshot.Bytes, entryNumber * inputLength, inputLength);
                    }
                });
            }

            // Input and snapshot bytes are written before the frame, so this frame's Update calls
            // send and simulate the values just set.
            Engine.Frame();
            Thread.Sleep(frameMilliseconds);
        }
    }

    static DateTime deadline(string seconds)
    {
        // double.Parse accepts fractions, so 2.5 gives a deadline two and a half seconds away;
        // text that is not a number throws FormatException, which Main turns into the usage
        // message.
        return DateTime.UtcNow.AddSeconds(double.Parse(seconds));
    }

    /// <summary>
    /// 打ち込まれた一行を実行する。quit なら false
    /// </summary>
    static bool typed(string line, NetworkingModulesControlEvent control, IInputNetworkingModules useCase, NetworkingModulesDataAccess dataAccess, TextMeshProUGUI viewText, Canvas viewCanvas)
    {
        // At most three parts: the command, one argument and the rest of the line kept whole, so
        // the text of an all line keeps its spaces. An empty line gives one empty word and falls
        // to unknown line.
        var words = line.Trim().Split(' ', 3);
        try
        {
            switch (words[0])
            {
                case "ready":
                    control.MatchMakeReady();
                    break;
                case "say":
                    // The trimmed line is used rather than the split words, so the whole message
                    // after say survives: say hello world sends hello world as UTF-8, and a bare
                    // say sends an empty stream.
                    control.ClientSendStream(new MemoryStream(Encoding.UTF8.GetBytes(line.Trim().Substring(3).Trim())));
                    break;
                case "all":
                    // Enum.Parse throws ArgumentException for a name that is not a
                    // ServerSendStreamCommand member, caught below as a bad line; with no text an
                    // empty stream is sent.
                    control.ServerSendAllClientsStream(
                        Enum.Parse<NetworkingModulesControlEvent.ServerSendStreamCommand>(words[1]),
                        new MemoryStream(Encoding.UTF8.GetBytes(words.Length > 2 ? words[2] : string.Empty)));
                    break;
                case "kick":
                    // The argument is an entry number, not a client id.
                    dataAccess.DisconnectClient(int.Parse(words[1]));
                    break;
                case "leave":
                    dataAccess.DisconnectFromServer();
                    break;
                case "end":
                    dataAccess.SetApprovalEnd();
                    break;
                case "status":
                    Console.WriteLine($"status {dataAccess.GetApprovalStatus()}");
                    Console.WriteLine($"view shown:{viewCanvas.enabled} {viewText.text?.Replace("\n", " ")}");
                    // シミュレーションに渡る最新の安定したスナップショットと、自分の最新のコマンド
                    useCase.WorldSnapshotSimulate((playerCountMax, ws, eucts, euctHead) =>
                        Console.WriteLine($"simulate players:{playerCountMax} seq:{ws.Packet.SnapshotSequenceNumber}"
                            + $" cseq:{ws.Packet.LastCommandSequenceNumber} head:{euctHead}"
                            + $" input:{BitConverter.ToInt32(eucts[euctHead % eucts.Length].CommandPacket.CommandData.Bytes, 0)}"));
                    break;
                case "stop":
                    control.StopAll();
                    break;
                case "quit":
                    control.StopAll();
                    return false;
                default:
                    Console.WriteLine($"unknown line: {line}");
                    break;
            }
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
        {
            // Parse failures and missing arguments print this and keep the loop running.
            Console.WriteLine($"bad line: {line}");
        }
        return true;
    }

    /// <summary>
    /// Each presenter event is echoed to stdout with a fixed tag; stream payloads are read to their
    /// end as text by StreamReader.
    /// </summary>
    static void printPresenterEvents(NetworkingModulesPresenterEvent presenter, IInputNetworkingModules useCase)
    {
        presenter.OnHostStarted += () => Console.WriteLine("OnHostStarted");
        presenter.OnClientStarted += () => Console.WriteLine("OnClientStarted");
        presenter.OnServerStarted += () => Console.WriteLine("OnServerStarted");
        presenter.OnSingleStarted += () => Console.WriteLine("OnSingleStarted");
        presenter.OnSingleChanged += () => Console.WriteLine("OnSingleChanged");
        presenter.OnServerShutdown += () => Console.WriteLine("OnServerShutdown");
        presenter.OnClientConnected += (id, entryNumber) => Console.WriteLine($"OnClientConnected id:{id} entry:{entryNumber}");
        presenter.OnClientDisconnected += (id, entryNumber) => Console.WriteLine($"OnClientDisconnected id:{id} entry:{entryNumber}");
        presenter.AddServerRecvStream((entryNumber, stream) =>
            Console.WriteLine($"server stream entry:{entryNumber} {new StreamReader(stream).ReadToEnd()}"));
        presenter.OnClientRecvStream += (command, stream) =>
            Console.WriteLine($"client stream {command} {new StreamReader(stream).ReadToEnd()}");
        presenter.WorldSnapshotPacketView += rss =>
        {
            var entryNumber = useCase.GetMyEntryNumber();
            // A negative entry number means none is assigned yet, and a snapshot too short for the
            // entry's five bytes also prints 0; otherwise the int at entry*5 is shown, the counter
            // the server copied from this player's command.
            var input = entryNumber >= 0 && (entryNumber + 1) * inputLength <= rss.Packet.LastData.Bytes.Length
                ? BitConverter.ToInt32(rss.Packet.LastData.Bytes, entryNumber * inputLength) : 0;
            Console.WriteLine($"snapshot entry:{entryNumber} seq:{rss.Packet.SnapshotSequenceNumber}"
                + $" cseq:{rss.Packet.LastCommandSequenceNumber} input:{input}");
        };
    }
}
