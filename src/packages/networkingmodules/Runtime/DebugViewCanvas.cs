using System;
using MLAPI;
using UnityEngine;
using TMPro;

#if UNITY_EDITOR || DEVELOPMENT_BUILD
public class DebugViewCanvas : MonoBehaviour
{
    [SerializeField]
    private Canvas m_DebugViewCanvas;
    [SerializeField]
    private TextMeshProUGUI m_Text;

    int updateCount;
    int lastUpdateCount;
    float lastTimeSec;
    float fps;
    DebugViewRecieveSizeHistory recieveSizeHistory = null;

    const float refreshTime = 0.5f;
    const float refreshTimeInv = 1.0f / refreshTime;

    private void Awake()
    {
    }
    /// <summary>
    /// 有効化時
    /// </summary>
    private void OnEnable()
    {
        recieveSizeHistory = new DebugViewRecieveSizeHistory();

        if ( NetworkingsCommandLineArgs.IsNoNetStatView )
        {
            SetEnable( false );
        }
    }
    /// <summary>
    /// 無効化時
    /// </summary>
    private void OnDisable()
    {
        recieveSizeHistory = null;
    }
    /// <summary>
    /// FPS計測
    /// </summary>
    private void Update()
    {
        float currentTime = Time.time;
        if ( currentTime - lastTimeSec < refreshTime )
        {
            updateCount++;
            return;
        }

        fps = updateCount * refreshTimeInv;
        lastUpdateCount = updateCount;
        updateCount = 0;
        lastTimeSec = currentTime;
    }
    /// <summary>
    /// 受け取ったスナップショットの情報を表示する
    /// </summary>
    /// <param name="rss"></param>
    public void WorldSanpshotPacketApply( EntityRecvedSnapshot rss )
    {
        recieveSizeHistory.SetLength( rss.RecvLength );

        var wsp = rss.Packet;

        var text = string.Empty;
        text += $"FPS:{this.fps}\n";
        text += $"RecvSize:{rss.RecvLength}\n";
        text += $"max Size:{recieveSizeHistory.MaxRecvLength}\n";
        text += $"ave Bps:{recieveSizeHistory.RecvBps}\n";
        text += $"max Bps:{recieveSizeHistory.MaxRecvBps}\n";
        text += $"latency:{rss.LatencyTickTime * 0.0001f}\n";
        text += $"SSeq:{wsp.SnapshotSequenceNumber}\n";
        text += $"CSeq:{wsp.LastCommandSequenceNumber}\n";

        var networkManager = NetworkManager.Singleton;
        if ( networkManager != null )
        {
            var transport = networkManager.GetComponent<MLAPI.Transports.UNET.UNetTransport>();
            var dataAccess = FindObjectOfType<NetworkingModulesDataAccess>();
            if ( dataAccess.IsHost )
            {
                text += "host mode\n";
            }
            else if ( dataAccess.IsServer )
            {
                text += "server mode\n";
            }
            else if ( dataAccess.IsSingle )
            {
                text += "local mode\n";
            }
            else if ( dataAccess.IsClient )
            {
                text += "client mode\n";
                text += $"connect:{transport.ConnectAddress}:{transport.ConnectPort}\n";
            }
            if ( dataAccess.IsServer )
            {
                text += "conn:";
                for ( int i = 0 ; i < 6 ; ++i )
                {
                    text += dataAccess.IsConnectClient(i) ? "1" : "0";
                }
                text += "\n";
                text += $"entry:{dataAccess.EntryCount}";
            }
        }
        m_Text.text = text;
    }
    /// <summary>
    /// 表示の有効/無効を切り替える
    /// </summary>
    /// <param name="enabled"></param>
    public void SetEnable( bool enabled )
    {
        m_DebugViewCanvas.enabled = enabled;
    }
}




public class DebugViewRecieveSizeHistory : IDisposable
{
    class HistoryData
    {
        public float SetTime { get; set; }
        public long Length { get; set; }
        public HistoryData()
        {
            SetTime = 0.0f;
            Length = 0;
        }
    }

    HistoryData[] historyDatas;
    int historyDatasIndex;
    long maxRecvLength;
    long _recvBps;
    long _maxRecvBps;

    public long MaxRecvLength { get { return maxRecvLength; } }
    public long RecvBps { get { return _recvBps; } }
    public long MaxRecvBps { get { return _maxRecvBps; } }

    public DebugViewRecieveSizeHistory()
    {
        historyDatas = new HistoryData[100];
        for ( int i = 0 ; i < historyDatas.Length ; ++i )
        {
            historyDatas[i] = new HistoryData();
        }
    }
    public void Dispose()
    {
        historyDatas = null;
    }
    public void SetLength( long length )
    {
        var d = historyDatas[historyDatasIndex];
        d.SetTime = Time.time;
        d.Length = length;

        if ( maxRecvLength < length )
        {
            maxRecvLength = length;
        }

        long vol = 0;
        int cnt = 0;
        for ( int i = 0 ; i < historyDatas.Length ; ++i )
        {
            int idx = ( ( historyDatasIndex + ( historyDatas.Length ) ) - i ) % historyDatas.Length;
            var h = historyDatas[idx];
            if ( 1.0f < Time.time - h.SetTime )
            {
                break;
            }
            vol += h.Length;
            cnt++;
        }
        _recvBps = vol;
        
        if ( _maxRecvBps < _recvBps )
        {
            _maxRecvBps = _recvBps;
        }

        historyDatasIndex = ( historyDatasIndex + 1 ) % historyDatas.Length;
    }
}
#endif
