/*
 * Routes networking start, stop, matchmaking and stream-send requests from callers to an
 * IInputNetworkingModules use case through delegate properties on NetworkingModulesControlEvent.
 * SetUseCase subscribes each use-case method to its matching property, and OnDisable removes those
 * same subscriptions and drops both references. Callers fire the properties, and whatever is
 * subscribed at that moment runs. The two nested enums number the server stream commands and the
 * packet header command IDs.
 */
using System;
using System.IO;
using System.IO.Compression;
using MLAPI.Serialization.Pooled;
using UnityEngine;
using UnityEngine.Events;

public class NetworkingModulesControlEvent
{
    /// <summary>
    /// Each property stays null until SetUseCase subscribes to it, so invoking one directly before
    /// then throws NullReferenceException; callers need a null-conditional invoke.
    /// </summary>
    public UnityEngine.Events.UnityAction<int, int, System.DateTime, int> StartClient { get; set; }
    public UnityEngine.Events.UnityAction<int, int, System.DateTime, int> StartHost { get; set; }
    public UnityEngine.Events.UnityAction<int, int, int> StartServer { get; set; }
    public UnityEngine.Events.UnityAction<int, int, System.DateTime> StartSingle { get; set; }
    public UnityEngine.Events.UnityAction StopAll { get; set; }
    public UnityEngine.Events.UnityAction MatchMakeReady { get; set; }
    public UnityEngine.Events.UnityAction<System.IO.Stream> ClientSendStream { get; set; }
    public UnityEngine.Events.UnityAction<ServerSendStreamCommand, System.IO.Stream> ServerSendAllClientsStream { get; set; }

    /// <summary>
    /// ネットコマンド
    /// </summary>
    public enum ServerSendStreamCommand
    {
        none,

        PineBomb,
        PineBombBlast,
        KagikoAoE,
        MiyomiChokurei,
        KurehaIssen,
        TsubakiInvide,
        JoukaSlash,
        MirokuThunderbolt,
        ThrowSakuraMochi,
        WaterMelonLandMine,
        WaterMelonLandMineBlast,
        battleItemActivate,
        battleItemDeactivate,

        Heartbeat,
        StageName,
        PlayerCustomize,
        Emote,

        NetSync,
        Result,
        /// <summary>
        /// EndOfField is left implicit and placed last, so its value equals the count of members
        /// before it: none is 0 and Result is 19, so EndOfField is 20. Inserting a member earlier
        /// shifts every later value.
        /// </summary>
        EndOfField,

    };

    /// <summary>
    /// パケットヘッダに使うコマンドID
    /// 切断コマンド、準備ができたコマンド
    /// 送受信は別IDにする
    /// 読み込み時にIDの要、不要を判定しやすい
    /// </summary>
    public enum netCommand
    {
        none = 0,

        /// <summary>
        /// キープアライブ確認
        /// アプリケーションが生きているか相互に確認
        /// 時間差で１秒に１回送っていく
        /// 要ACK
        /// </summary>
        heartbeat = 1,

        /// <summary>
        /// ステージ名送信コマンド
        /// 全員が展開する。
        /// 可変要素
        /// UTF８で可変長の文字列
        /// 64ビット（８バイト）文字列
        /// </summary>
        stageName = 2,

        customize = 3,

        /// <summary>
        /// クライアントがホストに切り替わる。
        /// 現在のホストが無くなったので後継者に指定されたクライアントがホスト化する
        /// </summary>
        changeClientRole = 4,

        /// <summary>
        /// 次のフェイズに行く
        /// </summary>
        nextPhase = 5,

        /// <summary>
        /// エモートの送信
        /// </summary>
        emote = 6,

        /// <summary>
        /// ナビゲーションによる同期処理
        /// </summary>
        sync = 7,

        /// <summary>
        /// 結果を受け取る
        /// </summary>
        recvResult = 8,

        /// <summary>
        /// With recvResult explicitly 8, EndOfField takes the next implicit value, 9.
        /// </summary>
        EndOfField // Enumの要素数を調べるためにEndOfField
    };
};

public class NetworkingModulesControler : MonoBehaviour
{
    /// <summary>
    /// Both fields are set together in SetUseCase and cleared together in OnDisable.
    /// </summary>
    private NetworkingModulesControlEvent controlEvent;
    private IInputNetworkingModules useCase;

    void OnDisable()
    {
        // With no use case there is nothing to unsubscribe, so the whole teardown is skipped.
        if(useCase != null)
        {
            if (controlEvent != null)
            {
                controlEvent.StartClient -= useCase.StartClient;
                controlEvent.StartHost -= useCase.StartHost;
                controlEvent.StartServer -= useCase.StartServer;
                controlEvent.StartSingle -= useCase.StartSingle;
                controlEvent.StopAll -= useCase.Stop;
                controlEvent.MatchMakeReady -= useCase.MatchMakeReady;
                controlEvent.ClientSendStream -= useCase.ClientSendStream;
                controlEvent.ServerSendAllClientsStream -= useCase.ServerSendStream;

                // Clearing both references makes a second OnDisable a no-op and stops the
                // controller from keeping the use case alive.
                controlEvent = null;
            }

            useCase = null;
        }
    }

    /// <summary>
    /// CreateXXXXで作ったUseCaseをすぐに注入しても、
    /// awakeが呼ばれてないとGameObject.AddComponent<>が動作しないので、
    /// その間は処理できないように注入は遅延処理する必要がある
    /// </summary>
    /// <param name="ce"></param>
    /// <param name="uc"></param>
    public void SetUseCase(NetworkingModulesControlEvent ce, IInputNetworkingModules uc)
    {
        // Neither argument is null-checked, so a null event holder or use case throws at the first
        // subscription. Calling this twice without an OnDisable in between subscribes every
        // handler twice, so each event then runs the use case twice. OnDisable only unsubscribes
        // from the most recently passed pair.
        controlEvent = ce;
        useCase = uc;

        //UseCase側の処理。
        controlEvent.StartClient += useCase.StartClient;
        controlEvent.StartHost += useCase.StartHost;
        controlEvent.StartServer += useCase.StartServer;
        controlEvent.StartSingle += useCase.StartSingle;
        controlEvent.StopAll += useCase.Stop;
        controlEvent.MatchMakeReady += useCase.MatchMakeReady;
        controlEvent.ClientSendStream += useCase.ClientSendStream;
        controlEvent.ServerSendAllClientsStream += useCase.ServerSendStream;
    }
}
