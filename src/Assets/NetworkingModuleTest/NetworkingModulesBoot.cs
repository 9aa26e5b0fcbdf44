using System;
using UnityEngine;

/// <summary>
/// ネットワーキングモジュールの起動
/// シーンに置くと部品を作り、Awakeが済んでからControlerとデバッグビューに繋ぐ
/// </summary>
public class NetworkingModulesBoot : MonoBehaviour
{
    /// <summary>
    /// 実行時にコマンドラインでこの引数を付与すると、情報ビューを表示しない
    /// </summary>
    public const string NoNetStatViewArg = "set_boot_is_no_net_stat_view";

    public NetworkingModulesControlEvent ControlEvent { get; private set; }
    public NetworkingModulesPresenterEvent PresenterEvent { get; private set; }
    public IInputNetworkingModules UseCase { get; private set; }

    void Awake()
    {
#if DEVELOPMENT_BUILD || UNITY_EDITOR
        NetworkingsCommandLineArgs.IsNoNetStatView = Array.IndexOf(Environment.GetCommandLineArgs(), NoNetStatViewArg) >= 0;
#endif
        PresenterEvent = new NetworkingModulesPresenterEvent();
        UseCase = CreateUseCase(PresenterEvent);
        ControlEvent = new NetworkingModulesControlEvent();
    }

    /// <summary>
    /// UseCaseを作る。通信の実体はこのGameObjectに付ける
    /// </summary>
    /// <param name="presenter"></param>
    /// <returns></returns>
    IInputNetworkingModules CreateUseCase(IOutputNetworkingModules presenter)
    {
        var dataAccess = gameObject.AddComponent<NetworkingModulesDataAccess>();
        return new NetworkingModulesUseCase(presenter, dataAccess);
    }

    /// <summary>
    /// 全部のAwakeが済んでから注入する
    /// </summary>
    void Start()
    {
        FindObjectOfType<NetworkingModulesControler>().SetUseCase(ControlEvent, UseCase);
#if DEVELOPMENT_BUILD || UNITY_EDITOR
        var debugView = FindObjectOfType<DebugViewCanvas>();
        if (debugView != null)
        {
            PresenterEvent.WorldSnapshotPacketView += debugView.WorldSanpshotPacketApply;
        }
#endif
        Debug.Log($"{GetType()} Start");
    }
}
