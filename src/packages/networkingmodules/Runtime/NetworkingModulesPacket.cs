/*
 * Defines the snapshot and command packet data and the client-side rings that link them.
 * WorldSnapshotData holds fixed-length typed arrays that are serialized as per-type deltas against
 * an older snapshot and rebuilt with UnDelta. WorldSnapshotPacket adds an entry number, sequence
 * numbers and a server hold time. EntityRecvedUserCommandHistory keeps, per entry, a ring of
 * received commands indexed by sequence modulo its length. NetworkingModulesClientEntity keeps two
 * 600-slot rings, sent commands and received snapshots: a snapshot's LastCommandSequenceNumber
 * finds the command it answers, and that command's LastSnapshotSequenceNumber finds the delta
 * base.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using MLAPI;
using MLAPI.Messaging;
using MLAPI.Serialization.Pooled;
using UnityEngine;

/// <summary>
/// 対戦の行動履歴用
/// </summary>
public class WorldSnapshotData : APacketDeltaData
{
    // Deltaタイプ確保バイト数
    public const byte BytesLength = 58; // 1B *58 =  58B
    public const int UShortsLength = 36; // 2B *36 =  72B
    public const int IntsLength = 44; // 4B *44 = 176B
    public const int FloatsLength = 12; // 4B *12 =  48B
    public const int ULongsLength = 23; // 8B *23 = 184B
    public const int Vec3sLength = 12; // 12B*12 = 144B
    // Deltaのマスクデータ
    public ulong BytesMask = default; // 8
    public ulong UShortsMask = default; // 8
    public ulong IntsMask = default; // 8
    public ulong FloatsMask = default; // 8
    public ulong ULongsMask = default; // 8
    public ulong Vec3sMask = default; // 8
    // なべて672Byte超過を確保 - マーシャライズは時間がかかりすぎるので固定で送る
    public byte[] Bytes = new byte[BytesLength];
    /// <summary>
    /// The arrays are allocated once at these lengths and then written in place by deserialization,
    /// UnDelta and CopyTo, so their lengths must not change between sender and receiver.
    /// </summary>
    public ushort[] Ushorts = new ushort[UShortsLength];
    public int[] Ints = new int[IntsLength];
    public float[] Floats = new float[FloatsLength];
    public ulong[] ULongs = new ulong[ULongsLength];
    public Vector3[] Vec3s = new Vector3[Vec3sLength];
    public WorldSnapshotData() : base()
    {
    }
    /// <summary>
    /// 差分送信
    /// </summary>
    /// <param name="writer"></param>
    /// <param name="oldData"></param>
    /// <param name="isAll"></param>
    public void DeltaSerialize( PooledNetworkWriter writer, WorldSnapshotData oldData, bool isAll )
    {
        // oldData と this の比較し this のみ変更箇所をwriter.へ送る( 変更データの最適化 )
        var oldb0 = oldData.Bytes[0];
        // Element 0 of oldData's byte and int arrays is saved because the next lines overwrite it
        // in the caller's object, and it is restored at the end.
        var oldi0 = oldData.Ints[0];
        // 必ず変更成分が生じるようにするため ~ で反転させた状態を比較元に使用する
        oldData.Bytes[0] = unchecked((byte)~this.Bytes[0]);
        // unchecked keeps the int-to-byte cast from throwing in a checked context; for example
        // Bytes[0] = 5 gives ~5 = -6, cast to 250, so element 0 always differs from the base.
        oldData.Ints[0] = unchecked(~this.Ints[0]);
        // Each pad written here is matched by SkipPadBits in DeltaDeserialize, so the six blocks
        // must keep this order on both sides: bytes, ushorts, ints, floats, ulongs, Vector3.
        this.deltaSerializeT( writer, this.Bytes , oldData.Bytes, isAll );    writer.WritePadBits();
        this.deltaSerializeT( writer, this.Ushorts,oldData.Ushorts,isAll );    writer.WritePadBits();
        this.deltaSerializeT( writer, this.Ints,   oldData.Ints,   isAll );    writer.WritePadBits();
        this.deltaSerializeT( writer, this.Floats, oldData.Floats, isAll );    writer.WritePadBits();
        this.deltaSerializeT( writer, this.ULongs, oldData.ULongs, isAll );    writer.WritePadBits();
        this.deltaSerializeT( writer, this.Vec3s,  oldData.Vec3s,  isAll );    writer.WritePadBits();
        // 比較元を復帰させる
        oldData.Bytes[0] = oldb0;
        oldData.Ints[0] = oldi0;
    }
    /// <summary>
    /// 差分受信
    /// </summary>
    /// <param name="reader"></param>
    public void DeltaDeserialize( PooledNetworkReader reader )
    {
        // This object receives only the delta and its masks; the full values exist only after
        // UnDelta combines it with a base snapshot.
        this.deltaDeserializeT( reader, ref this.BytesMask, this.Bytes ); reader.SkipPadBits();
        this.deltaDeserializeT( reader, ref this.UShortsMask,this.Ushorts ); reader.SkipPadBits();
        this.deltaDeserializeT( reader, ref this.IntsMask,   this.Ints ); reader.SkipPadBits();
        this.deltaDeserializeT( reader, ref this.FloatsMask, this.Floats ); reader.SkipPadBits();
        this.deltaDeserializeT( reader, ref this.ULongsMask, this.ULongs ); reader.SkipPadBits();
        this.deltaDeserializeT( reader, ref this.Vec3sMask,  this.Vec3s ); reader.SkipPadBits();
    }
    /// <summary>
    /// デルタから取得したデータを展開する
    /// </summary>
    /// <param name="beforeData"></param>
    /// <param name="afterData"></param>
    public void UnDelta( WorldSnapshotData beforeData , WorldSnapshotData afterData )
    {
        // Each type's mask is copied to afterData, then unDelta gets that mask, this delta's
        // array, the base array and the destination array, in the same type order as
        // serialization.
        afterData.BytesMask = this.BytesMask;       this.unDelta<byte>( BytesMask, Bytes, beforeData.Bytes, afterData.Bytes );
        afterData.UShortsMask = this.UShortsMask;   this.unDelta<ushort>( UShortsMask, Ushorts, beforeData.Ushorts, afterData.Ushorts );
        afterData.IntsMask = this.IntsMask;         this.unDelta<int>( IntsMask, Ints, beforeData.Ints, afterData.Ints );
        afterData.FloatsMask = this.FloatsMask;     this.unDelta<float>( FloatsMask, Floats, beforeData.Floats, afterData.Floats );
        afterData.ULongsMask = this.ULongsMask;     this.unDelta<ulong>( ULongsMask, ULongs, beforeData.ULongs, afterData.ULongs );
        afterData.Vec3sMask = this.Vec3sMask;       this.unDelta<Vector3>( Vec3sMask, Vec3s, beforeData.Vec3s, afterData.Vec3s );
    }
}

/// <summary>
/// ネットワークオブジェクトの送信データ用構造体
/// </summary>
public class WorldSnapshotPacket
{
    /// <summary>
    /// On the wire the header is EntryNumber, SnapshotSequenceNumber, then a command sequence and a
    /// tick count taken from the command packet passed to Serialize, not from the two fields below;
    /// those two fields are filled only by Deserialize.
    /// </summary>
    public int EntryNumber = int.MaxValue;   // board entry number
    public WorldSnapshotData LastData = new WorldSnapshotData();    // Definitive information for that snap
    public int SnapshotSequenceNumber = default;        // server World Sync  sequece number
    public int LastCommandSequenceNumber = default;     // After which command packet, generated packets
    public long ServerKeepTickTime = default;           // 送信間隔時間
    /// <summary>
    /// シリアライズ - 送信データ生成
    /// </summary>
    /// <param name="writer"></param>
    /// <param name="baseCP"></param>
    /// <param name="baseWSP"></param>
    /// <param name="isFirst"></param>
    public void Serialize(PooledNetworkWriter writer , ClientUserCommandPacket baseCP , WorldSnapshotPacket baseWSP , bool isFirst )
    {
        // build serialize data
        writer.WriteInt32Packed( this.EntryNumber );
        writer.WriteInt32Packed( this.SnapshotSequenceNumber );
        // Client user command でのSequence番号をデータに積む
        writer.WriteInt32Packed( baseCP.CommandSequenceNumber );
        // DateTime ticks are 100 ns, so this is how long the command was held since its
        // RecvedTickTime; received at tick 1,000,000 and serialized at 1,250,000 gives 250,000
        // ticks, which is 25 ms.
        writer.WriteInt64Packed( DateTime.Now.Ticks - baseCP.RecvedTickTime );
        // command No. based 
        LastData.DeltaSerialize( writer , baseWSP.LastData , isFirst );
    }
    /// <summary>
    /// デシリアライズ - 受信データ展開
    /// </summary>
    /// <param name="reader"></param>
    public void Deserialize( PooledNetworkReader reader )
    {
        // decode serialize data
        this.EntryNumber = reader.ReadInt32Packed();
        // Reads in the same order and with the same packed encodings that Serialize writes.
        this.SnapshotSequenceNumber = reader.ReadInt32Packed();
        this.LastCommandSequenceNumber = reader.ReadInt32Packed();
        this.ServerKeepTickTime = reader.ReadInt64Packed();
        this.LastData.DeltaDeserialize( reader );
    }
}

/// <summary>
/// 同期で受け取った内容
/// </summary>
public class EntityRecvedSnapshot
{
    /// <summary>
    /// Both tick values are DateTime ticks set by recvWorldSnapshot; RecvLength is the byte count
    /// passed to it.
    /// </summary>
    public long RecvTickTime { get; set; }
    public long LatencyTickTime { get; set; }
    public long RecvLength { get; set; }
    public WorldSnapshotPacket Packet = new WorldSnapshotPacket();
}

/// <summary>
/// 届いた操作履歴の制御
/// </summary>
public class EntityRecvedUserCommandHistory
{
    /// <summary>
    /// Indexed as [entry number][sequence % historyCount]; every slot is preallocated and
    /// overwritten in place, so a returned packet's contents change when a newer command lands in
    /// the same slot.
    /// </summary>
    ClientUserCommandPacket[][] recvedUserCommandHistories;
    /// <summary>
    /// Highest command sequence stored per entry, read by both getters to find the newest slot.
    /// </summary>
    int[] _lastSequenceNumbers { get; set; }
    public EntityRecvedUserCommandHistory( int maxClientCount , int historyCount )
    {
        this.recvedUserCommandHistories = new ClientUserCommandPacket[maxClientCount][];
        for ( var i = 0 ; i < this.recvedUserCommandHistories.Length ; ++i )
        {
            this.recvedUserCommandHistories[i] = new ClientUserCommandPacket[historyCount];
            for ( var j = 0 ; j < this.recvedUserCommandHistories[i].Length ; ++j )
            {
                this.recvedUserCommandHistories[i][j] = new ClientUserCommandPacket();
            }
        }
        _lastSequenceNumbers = new int[maxClientCount];
    }
    /// <summary>
    /// 切断しました。
    /// </summary>
    /// <param name="entryNumber"></param>
    public void ClientDisconnected( int entryNumber)
    {
        // Out-of-range entry numbers are ignored; otherwise the existing slot objects are zeroed
        // rather than replaced, so objects already handed out stay the same instances.
        if(entryNumber>=0 && entryNumber<this.recvedUserCommandHistories.Length) 
        {
            this._lastSequenceNumbers[entryNumber]=0;
            foreach(var cup in this.recvedUserCommandHistories[entryNumber])
            {
                cup.CommandSequenceNumber=0;
                cup.LastSnapshotSequenceNumber=0;
                cup.RecvedTickTime=0;
                cup.CommandData.Reset();
            }
        }
    }
    /// <summary>
    /// 受け取ったクライアントの操作情報の登録
    /// </summary>
    /// <param name="entryNumber"></param>
    /// <param name="commands"></param>
    public void SetRecvedUserCommand(int entryNumber, ClientUserCommandPacket[] commands)
    {
        if ( entryNumber < 0 || this.recvedUserCommandHistories.Length <= entryNumber )
        {
            return;
        }
        if ( commands == null || commands.Length == 0 )
        {
            return;
        }
        ClientUserCommandPacket[] lastCupArray = this.recvedUserCommandHistories[entryNumber];
        for ( var i = 0 ; i < commands.Length ; ++i )
        {
            var src = commands[i];
            // A negative sequence is skipped because C# % keeps the sign, which would give a
            // negative index.
            if ( src.CommandSequenceNumber < 0 )
            {
                continue;
            }
            // With 200 slots, sequence 205 goes to slot 5 and replaces sequence 5; a slot already
            // holding the same sequence is left as is, so a command repeated across batches is
            // copied only once.
            var dstIdx = src.CommandSequenceNumber % lastCupArray.Length;
            var dst = lastCupArray[dstIdx];
            if ( dst.CommandSequenceNumber != src.CommandSequenceNumber )
            {
                dst.RecvedTickTime = src.RecvedTickTime;
                dst.CommandSequenceNumber = src.CommandSequenceNumber;
                dst.LastSnapshotSequenceNumber = src.LastSnapshotSequenceNumber;
                // CopyTo needs the destination array to be at least as long as the source.
                src.CommandData.Bytes.CopyTo( dst.CommandData.Bytes , 0);
            }
        }
        // Only commands[0] is compared, so it is taken as the newest sequence of the batch; here
        // the stored value only rises, and ClientDisconnected resets it to 0.
        if ( this._lastSequenceNumbers[entryNumber] < commands[0].CommandSequenceNumber )
        {
            this._lastSequenceNumbers[entryNumber] = commands[0].CommandSequenceNumber;
        }
    }
    /// <summary>
    /// Now Current Command Get Client User Input Data
    /// 現在有効なクライアントコマンドから最新のコマンドを取得
    /// </summary>
    /// <param name="entryNumber"></param>
    /// <returns></returns>
    public ClientUserCommandPacket GetLastRecvedUserCommand( int entryNumber )
    {
        // There is no range check, so entryNumber must lie in 0 to maxClientCount-1; before any
        // command arrives the sequence is 0, which returns slot 0 with default values.
        var lastCupArray = this.recvedUserCommandHistories[entryNumber];
        var lastCupIdx = this._lastSequenceNumbers[entryNumber] % lastCupArray.Length;
        return lastCupArray[lastCupIdx];
    }
    /// <summary>
    /// 現在のクライアントの入力情報を取得
    /// </summary>
    /// <param name="entryNumber"></param>
    /// <param name="packets"></param>
    /// <param name="packetHead"></param>
    public void GetLastClientUserCommandData( int entryNumber , out ClientUserCommandPacket[] packets , out int packetHead )
    {
        // packets is the ring array itself, not a copy, and packetHead is the slot index of the
        // highest stored sequence.
        var lastCupArray = this.recvedUserCommandHistories[entryNumber];
        packets = lastCupArray;
        var lastCupIdx = this._lastSequenceNumbers[entryNumber];
        packetHead = lastCupIdx % lastCupArray.Length;
    }
}


/// <summary>
/// 送信パケットに記録される操作履歴テーブル
/// </summary>
public class EntityUserCommandTable
{
    /// <summary>
    /// Set by BuildClientCommandPacket; recvWorldSnapshot subtracts it to measure round-trip
    /// latency.
    /// </summary>
    public long SendTickTime { get; set; }
    public ClientUserCommandPacket CommandPacket = new ClientUserCommandPacket();
}


/// <summary>
/// クライアント側インタフェースエンティティ
/// </summary>
public class NetworkingModulesClientEntity : INetworkingModulesClientEntity
{
    /// <summary>
    /// Stays UnAssignedIntValue until recvWorldSnapshot accepts a snapshot and copies its
    /// EntryNumber.
    /// </summary>
    int myEntryNumber = NetworkingModuleDefines.UnAssignedIntValue;
    int playerCount = NetworkingModuleDefines.UnAssignedIntValue;
    bool isConnecting = false;
    bool isMatchMakeReady = false;
    ClientUserCommandData nextData = new ClientUserCommandData();
    /// <summary>
    /// Size of both the sent-command ring and the received-snapshot ring; both are indexed by
    /// sequence % 600.
    /// </summary>
    const int historyCount = 600;
    EntityUserCommandTable[] userCommandHistories = null;
    int lastCommandSequenceNumber = 0;
    EntityRecvedSnapshot[] recvedSnapshotHistories = null;
    EntityRecvedSnapshot lastEntityRecvedSnapshot = null;
    /// <summary>
    /// Starts true so CheckLastSnapshotPacket reports nothing until a snapshot has been adopted.
    /// </summary>
    bool isChecked = true;   // 解析済みフラグ

    // DEBUG
    float lastBuildSec;
    int buildCount;
    int recvWorldSnapshotCount;
    int recvWorldSnapshotSkipCount;

    public NetworkingModulesClientEntity( int playerCount )
    {
        this.playerCount = playerCount;
        userCommandHistories = new EntityUserCommandTable[historyCount];
        for ( ushort i = 0 ; i < userCommandHistories.Length ; ++i )
        {
            userCommandHistories[i] = new EntityUserCommandTable();
        }
        recvedSnapshotHistories = new EntityRecvedSnapshot[historyCount];
        for ( int i = 0 ; i < historyCount ; ++i )
        {
            recvedSnapshotHistories[i] = new EntityRecvedSnapshot();
        }
    }
    /// <summary>
    /// クライアントの入力から、コマンド群を構築する
    /// </summary>
    /// <param name="ucTables"></param>
    /// <param name="headIndex"></param>
    public void BuildClientCommandPacket( out EntityUserCommandTable[] ucTables, out int headIndex )
    {
        // DEBUG : 履歴を10秒単位で記録
        buildCount++;
        // The logged averages use integer division; for example 57 builds in 10 s logs 5.
        const int historyDebugSec = 10;
        float nowSec = UnityEngine.Time.time;
        if ( historyDebugSec <= ( nowSec - lastBuildSec ) )
        {
            Debug.Log( $"Networking repo in {historyDebugSec}s Avr./sendCount:{buildCount / historyDebugSec}/recv count WS:{recvWorldSnapshotCount / historyDebugSec}/recv skip count WS:{recvWorldSnapshotSkipCount / historyDebugSec}/recv no skip count/ {( recvWorldSnapshotCount - recvWorldSnapshotSkipCount ) / historyDebugSec}" );
            buildCount = 0;
            recvWorldSnapshotCount = 0;
            recvWorldSnapshotSkipCount = 0;
            lastBuildSec = nowSec;
        }

        // The increment comes before use, so sequences start at 1, and sequence 601 reuses slot 1.
        ++lastCommandSequenceNumber;

        headIndex = lastCommandSequenceNumber % userCommandHistories.Length;
        var ltc = userCommandHistories[headIndex];

        // Get new snapshot packet for the client player?
        // 今回の行動結果履歴として受け取ったスナップショットテーブル
        // これが競合なく 確定しているはず
        int lastSSN = lastEntityRecvedSnapshot == null ? 0 : lastEntityRecvedSnapshot.Packet.SnapshotSequenceNumber;
        // Before any snapshot arrives, lastSSN is 0, so slot 0 of the snapshot ring is used.
        var lastRssIdx = lastSSN % recvedSnapshotHistories.Length;
        var currentRss = recvedSnapshotHistories[lastRssIdx];
        // Get Executed client ヒストリ上において最後に実行したクライアント操作テーブル
        var lastRcsCUC = currentRss.Packet.LastCommandSequenceNumber % userCommandHistories.Length;
        var currentCUC = userCommandHistories[lastRcsCUC];

        // for roundtrip latency
        ltc.SendTickTime = DateTime.Now.Ticks;

        // New command build 次のコマンドを生成する
        ClientUserCommandPacket nextCup = ltc.CommandPacket;
        nextCup.CommandSequenceNumber = lastCommandSequenceNumber;  // ここのSequenceを受信時に
        // recvWorldSnapshot later reads this from the command a snapshot answers to choose the
        // UnDelta base, so it must name a snapshot still held in the 600-slot ring.
        nextCup.LastSnapshotSequenceNumber = lastSSN;
        nextData.Bytes.CopyTo( nextCup.CommandData.Bytes, 0 );

        // Buildで受取りと送信を行ってしまうと Unity の中の MonoBehaviourの並行性で困るので、
        // Updateの編集作業時点では触らないでおくことにする
        ucTables = userCommandHistories;
    }
    public void clientConnected( ulong id )
    {
        Debug.Log( $"{this.GetType().ToString()} clientConnected[{id}]" );
        this.isConnecting = true;
    }
    public void clientDisconnected( ulong id )
    {
        Debug.Log( $"{this.GetType().ToString()} clientDisConnected[{id}]" );
        this.isConnecting = false;
    }


    public int MyEntryNumber { get { return this.myEntryNumber; } }
    public bool IsConnecting { get { return this.isConnecting; } }
    public ClientUserCommandData NextData { get { return this.nextData; } }
    /// <summary>
    /// ワールドシミュレーションのデータを更新しているときtrue
    /// </summary>
    public bool IsWorldSnapshotUpdated { get{ return this.lastEntityRecvedSnapshot != null; } }

    /// <summary>
    /// 次の「同期ゲームステップ」の実行データのチェック
    /// </summary>
    /// <param name="rss"></param>
    /// <returns></returns>
    public bool CheckLastSnapshotPacket( out EntityRecvedSnapshot rss )
    {
        // 最終スナップショットの取得
        if ( this.lastEntityRecvedSnapshot == null )
        {
            // データがないので、何もできません
            rss = null;
        }
        else if ( this.isChecked )
        {
            // 新規データがないので、処理を返す
            rss = null;
        }
        else
        {
            // Each adopted snapshot is returned once; isChecked becomes false again only when
            // recvWorldSnapshot adopts a newer one.
            rss = this.lastEntityRecvedSnapshot;
            this.isChecked = true;
        }
        return rss != null;
    }

    /// <summary>
    /// 受け取ったWSスナップを反映する
    /// </summary>
    /// <param name="snapshotPacket"></param>
    /// <param name="recvLength"></param>
    public void recvWorldSnapshot( WorldSnapshotPacket snapshotPacket , long recvLength )
    {
        recvWorldSnapshotCount++;
        var recvedSSN = snapshotPacket.SnapshotSequenceNumber;
        if ( recvedSSN < 0 || snapshotPacket.LastCommandSequenceNumber < 0 )
        {
            recvWorldSnapshotSkipCount++;
            return;
        }
        // With 600 slots, sequence 605 maps to slot 5; if slot 5 already holds 605 the packet is a
        // duplicate, and if it holds a larger number such as 1205 the packet is stale.
        var lastIdx = recvedSSN % recvedSnapshotHistories.Length;
        // 参加登録
        var lastRss = recvedSnapshotHistories[lastIdx];
        // 過去受け取ったことがある番号
        if ( recvedSSN == lastRss.Packet.SnapshotSequenceNumber )
        {
            // conflict sequenceNumber No. previous info? skip.
            recvWorldSnapshotSkipCount++;
            return;
        }
        // 届いた順番が入れ替わっているので、受け取ってはいけない番号
        if ( recvedSSN < lastRss.Packet.SnapshotSequenceNumber )
        {
            // conflict sequenceNumber No. previous info? skip.
            recvWorldSnapshotSkipCount++;
            return;
        }

        // The entry number is taken from every accepted snapshot, so the latest accepted one wins.
        this.myEntryNumber = snapshotPacket.EntryNumber;

        // sequence No. base 
        var baseLastCupIdx = snapshotPacket.LastCommandSequenceNumber % this.userCommandHistories.Length;
        var baseLastCup = this.userCommandHistories[baseLastCupIdx];

        // delta base
        var headIdx = baseLastCup.CommandPacket.LastSnapshotSequenceNumber % this.recvedSnapshotHistories.Length;
        var baseSnapPacket = this.recvedSnapshotHistories[headIdx].Packet;

        // latest data
        lastRss.Packet.SnapshotSequenceNumber = snapshotPacket.SnapshotSequenceNumber;
        lastRss.Packet.LastCommandSequenceNumber = snapshotPacket.LastCommandSequenceNumber;
        lastRss.Packet.ServerKeepTickTime = snapshotPacket.ServerKeepTickTime;
        snapshotPacket.LastData.UnDelta( baseSnapPacket.LastData , lastRss.Packet.LastData );

        // latency
        lastRss.RecvTickTime = DateTime.Now.Ticks;
        // A SendTickTime of 0 means that slot was never filled by BuildClientCommandPacket, so
        // latency is reported as 0.
        if ( baseLastCup.SendTickTime == 0 )
        {
            lastRss.LatencyTickTime = 0;
        }
        else
        {
            // Sent at tick 0, received at 600,000 (60 ms), with a server hold of 250,000 gives
            // 350,000 ticks, which is 35 ms.
            lastRss.LatencyTickTime = lastRss.RecvTickTime - baseLastCup.SendTickTime - snapshotPacket.ServerKeepTickTime;
        }

        // Adopt the new one
        // last history check (first)
        if ( this.lastEntityRecvedSnapshot == null )
        {
            // 初回設定
            this.lastEntityRecvedSnapshot = lastRss;
            this.isChecked = false;
        }
        // last history check (second)
        else if ( this.lastEntityRecvedSnapshot.Packet.SnapshotSequenceNumber < snapshotPacket.SnapshotSequenceNumber )
        {
            // A snapshot that passed the slot checks but is not newer than the adopted one is
            // still stored as a possible delta base, but is not reported as new.
            this.lastEntityRecvedSnapshot = lastRss;
            this.isChecked = false;
        }
        // last history update
        lastRss.RecvLength = recvLength;
    }
    /// <summary>
    /// スナップショットの時系列情報から、ワールドへ投入するもっとも新しい安定した情報を取得する
    /// </summary>
    /// <param name="callback">on simlation step delegate</param>
    public void GetWorldSnapshotSimulateData( NetworkingModuleDefines.WorldSnapshotSimulateDelegate callback)
    {
        if(this.lastEntityRecvedSnapshot == null )
        {
            return;
        }
        // The last argument is the raw command sequence, not a slot index, so the callback must
        // apply the modulo itself.
        callback( this.playerCount, this.lastEntityRecvedSnapshot, this.userCommandHistories, lastCommandSequenceNumber);
    }

    /// <summary>
    /// 今回一回目だけ進行するならtrueを返す
    /// </summary>
    /// <returns></returns>
    public bool MatchMakeReady()
    {
        // 今回は進行しない
        if ( this.isMatchMakeReady )
        {
            // Returns true on the first call only for the lifetime of this entity.
            return false;
        }
        this.isMatchMakeReady = true;
        return true;
    }
}
