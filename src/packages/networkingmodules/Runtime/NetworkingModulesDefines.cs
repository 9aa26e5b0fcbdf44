using System.Collections.Concurrent;
using MLAPI;

public class NetworkingModuleDefines
{
    /// <summary>
    /// 初期値ラベル値
    /// </summary>
    public const int UnAssignedIntValue = int.MinValue;
    public const ulong UnAssignedULongValue = ulong.MaxValue;
    /// <summary>
    /// 操作ペをまとめて何回送信するかを決める
    /// 今のところ、長くすればするだけ送信コストが上がるのであまり大きくしない方がいいと思う
    /// </summary>
    public const int CommandPacketSendPackCount = 5;  

    public delegate void WorldSnapshotSimulateDelegate(
        int playerCountMax,
        EntityRecvedSnapshot ws ,
        EntityUserCommandTable[] eucts ,
        int euctHead );
}


/// <summary>
/// Server behaviour at the time of startup
/// Initial state including build option
/// 起動時のサーバ挙動
/// ビルドオプションによる初期状態
/// </summary>
public class NetworkingsCommandLineArgs
{
    /// <summary>
    /// 起動時にサーバ機能だけ起動するかどうか
    /// </summary>
    static public bool IsHeadlessServer { get; set; }

#if UNITY_EDITOR
    /// <summary>
    /// マルチプレイ用接続マッチングの指針を決める
    /// </summary>
    static public int OffsetPort { get; set; } = 0;
    /// <summary>
    /// マルチプレイの即時接続燃焼値。
    /// 実行時にコマンドラインで引数地set_boot_is_no_match_mode を付与すると、
    /// 接続可能なIPアドレス一覧が最初から表示されるので、手で入力して行くと高速で接続できて便利
    /// </summary>
    static public bool IsNoSelectMatchMakeMode { get; set; } = false;
#endif

#if DEVELOPMENT_BUILD || UNITY_EDITOR
    /// <summary>
    /// デバッグビルドまたはエディタ上でだけ有効な情報ビュー
    /// </summary>
    static public bool IsNoNetStatView { get; set; }
#endif
}
