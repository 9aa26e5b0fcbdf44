/*
 * Tracks which clients are admitted to a session and when the group can start. Connects and
 * disconnects update per-client entries, a ready set keyed by entry number, and a shared deadline.
 * UnpackDatas must run before CheckPassword, because it stores the password bytes that
 * CheckPassword compares against the request prefix, and it also fixes the deadline from the bytes
 * that follow. Start decisions come from IsPlayerCountFull, IsAllRady and IsDeadlineTimeOver; once
 * ClientChangeToSingle sets single mode, the first two always return true.
 */
using System;
using System.Collections.Generic;
using System.Text;
using KAMUNITY;
using UnityEngine;

/// <summary>
/// 参加を許可するかどうかをチェックする
/// </summary>
public class ApprovalCheck
{
    /// <summary>
    /// パスワードをバイナリ変換したモノ。
    /// </summary>
    byte[] binPassword;

    int playerCountMax;
    int _connectedCount = 0;
    /// <summary>
    /// Counts every connection ever added, and disconnects do not lower it, so entries that left
    /// still count toward the total that IsAllRady compares with ReadyCount.
    /// </summary>
    int _entryCount = 0;

    public int EntryCount
    {
        get
        {
            return _entryCount;
        }
    }

    public int ReadyCount
    {
        get
        {
            return readyData.Count;
        }
    }

    public int MaxMemberCount
    {
        get
        {
            return playerCountMax;
        }
    }

    /// <summary>
    /// True once the deadline is fixed, either by the constructor that takes a DateTime or by the
    /// first UnpackDatas call that gets far enough to read it.
    /// </summary>
    public bool IsValid { get { return deadlineTime.IsDecided; } }

    NetworkingDeadlineTime deadlineTime = new NetworkingDeadlineTime();
    Dictionary<ulong, ClientData> clientData = new Dictionary<ulong, ClientData>();
    /// <summary>
    /// Keyed by entry number rather than client id, so repeated ready marks for one entry count
    /// once.
    /// </summary>
    HashSet<int> readyData = new HashSet<int>();
    bool stop = false;

    public ApprovalCheck(int pMax)
    {
        playerCountMax = pMax;
    }

    public ApprovalCheck(int pMax, DateTime dt)
    {
        playerCountMax = pMax;
        deadlineTime.Decide(dt);
    }
    public void ClientConnected(ulong id, int entryNumber)
    {
        _connectedCount++;
        _entryCount++;
        // Dictionary.Add throws if the same id connects twice without a disconnect in between.
        clientData.Add(id, new ClientData() { entryNumber = entryNumber, ready = false });

        Debug.Log($"{GetType()} ClientConnected id:{id} en:{entryNumber} _connectedCount:{_connectedCount} _entryCount:{_entryCount}");
    }

    public void ClientDisconnected(ulong id)
    {
        if (clientData.ContainsKey(id))
        {
            _connectedCount--;

            int entryNumber = clientData[id].entryNumber;
            // A client that leaves is counted as ready, so a dropout cannot hold back IsAllRady;
            // for example, three entries with two ready and one gone give a ReadyCount of 3.
            if (!readyData.Contains(entryNumber)) // Entryの順+-関係なく重複しなければ登録
                readyData.Add(entryNumber);

            clientData.Remove(id);
            Debug.Log($"{GetType()} ClientDisconnected id:{id} en:{entryNumber}");
        }
        else
        {
            Debug.Log($"{GetType()} ClientDisconnected no entry id:{id}");
        }
    }

    public void ClientChangeToSingle()
    {
        foreach (var data in clientData)
        {
            int entryNumber = data.Value.entryNumber;
            if (!readyData.Contains(entryNumber))
                readyData.Add(entryNumber);
        }

        _connectedCount = 1;

        singleMode = true;
    }

    bool singleMode = false;

    /// <summary>
    /// 準備できたーというコマンドを取得した時に、
    /// idを変換して登録する
    /// </summary>
    /// <param name="id"></param>
    public void Ready(ulong id)
    {
        // The id must have been registered by ClientConnected, otherwise the dictionary indexer
        // throws KeyNotFoundException.
        clientData[id].ready = true;
        readyData.Add(clientData[id].entryNumber);

        Debug.Log($"approval ready:{ReadyCount}/{EntryCount} connected:{_connectedCount}");
    }

    /// <summary>
    /// ConnectionRequestで送られてくるバイナリデータを
    /// 最初にアンパックする
    /// </summary>
    /// <param name="datas"></param>
    public void UnpackDatas(string password, byte[] datas)
    {
        if (datas == null)
        {
            return;
        }

        /// パスワードをバイナリ変換
        /// 文字列→バイナリ取得は一回だけで良いからここで使いまわし
        binPassword = Encoding.ASCII.GetBytes(password);

        // The request must carry at least one byte beyond the password prefix before the deadline
        // is read from it.
        if (datas.Length <= binPassword.Length)
        {
            return;
        }

        /// 時刻時刻取得はオレオレの処理になるので分ける
        var packedDeadlineBin = BitConverter.ToInt64(datas, binPassword.Length);
        var DateLimit = DateTime.FromBinary(packedDeadlineBin);

        if (!deadlineTime.IsDecided)
        {
            // １秒以内はリトライする可能性がある。
            // で、新たにデッドライン送って来るので無視されるように
            // 最初に決定されたモノを使用する。
            deadlineTime.Decide(DateLimit);
        }
    }

    /// <summary>
    /// バイナリデータが、バイナリパスワードと一致するかどうか
    /// </summary>
    /// <param name="datas"></param>
    /// <returns></returns>
    public bool CheckPassword(byte[] datas)
    {
        if (datas != null)
        {
            // The data must be strictly longer than the password, since the deadline follows it; a
            // null binPassword means UnpackDatas has not stored one yet, and the result is false.
            if (binPassword != null && binPassword.Length < datas.Length)
            {
                for (int i = 0; i < binPassword.Length; i++)
                {
                    if (binPassword[i] != datas[i])
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 人数が満員か？
    /// 建て主はMAXになっていても空気読んで参入してくれるかも知れない
    /// </summary>
    /// <returns></returns>
    public bool IsPlayerCountFull()
    {
        if (singleMode)
        {
            // シングル移行したら満員でいい
            return true;
        }
        return playerCountMax <= EntryCount;
    }

    public bool IsDeadlineTimeOver()
    {
        return (ApprovalTimeRemain() < TimeSpan.Zero);
    }

    public bool IsAllRady()
    {
        if (singleMode)
        {
            // シングル移行してれば皆レディーでいい
            return true;
        }

        // True when at least one entry exists and ReadyCount is not below EntryCount; with zero
        // entries the result is false.
        return (0 < EntryCount) && !(EntryCount > ReadyCount);
    }

    public void ApprovalStop()
    {
        stop = true;
    }

    public bool IsApprovalStop()
    {
        return stop;
    }

    public TimeSpan ApprovalTimeRemain()
    {
        var now = DateTime.UtcNow;
        // When KamunityInstance is active, the NTP clock from Avs replaces local UTC time as the
        // reference for the remaining time.
        if (KamunityInstance.isActive) {
            now = Avs.GetDateTime(AvsTypes.AVS_CLOCK.NTPClock);
        }

        TimeSpan rem = deadlineTime.DeadlineTime - now;

        // More than 350 seconds remaining is logged as an error, but the value is still returned.
        if (rem.TotalSeconds > 350)
        {
            Debug.LogError($"残り時間おかしい {rem.TotalSeconds} {deadlineTime.DeadlineTime}");
        }
        return rem;
    }

    private class ClientData
    {
        public int entryNumber;
        public bool ready;
    }
}
