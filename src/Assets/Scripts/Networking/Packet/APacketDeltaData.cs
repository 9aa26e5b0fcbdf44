using System;
using MLAPI.Serialization;
using MLAPI.Serialization.Pooled;
using UnityEngine;

public abstract class APacketDeltaData
{
    /// <summary>
    /// T は byte,ushort など固定長でも可変長でもよいが、同じTの数で配列のサイズが異なると、デルタで復元ができない
    /// Tは書き込み、読み込み処理を把握していないと使えない
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="reader"></param>
    /// <param name="refMask"></param>
    /// <param name="datas"></param>
    protected void deltaDeserializeT<T>(PooledNetworkReader reader, ref ulong refMask, T[] datas)
    {
        var bitFlags = reader.ReadUInt64Packed();
        refMask = bitFlags;

        int i = 0;
        if (typeof(T) == typeof(bool))
        {
            for (; bitFlags > 0; bitFlags >>= 1)
            {
                if ((bitFlags & 1) != 0)
                {
                    datas[i] = (T)Convert.ChangeType(
                        reader.ReadBool(), typeof(T));
                }
                i++;
            }
        }
        else if (typeof(T) == typeof(byte))
        {
            for (; bitFlags > 0; bitFlags >>= 1)
            {
                if ((bitFlags & 1) != 0)
                {
                    var tmp = (byte)reader.ReadByte();
                    datas[i] = (T)Convert.ChangeType(tmp, typeof(T));
                }
                i++;
            }
        }
        else if (typeof(T) == typeof(ushort))
        {
            for (; bitFlags > 0; bitFlags >>= 1)
            {
                if ((bitFlags & 1) != 0)
                {
                    datas[i] = (T)Convert.ChangeType(
                            reader.ReadUInt16Packed(), typeof(T));
                }
                i++;
            }
        }
        else if (typeof(T) == typeof(int))
        {
            for (; bitFlags > 0; bitFlags >>= 1)
            {
                if ((bitFlags & 1) != 0)
                {
                    datas[i] = (T)Convert.ChangeType(
                            reader.ReadInt32Packed(), typeof(T));
                }
                i++;
            }
        }
        else if (typeof(T) == typeof(float))
        {
            for (; bitFlags > 0; bitFlags >>= 1)
            {
                if ((bitFlags & 1) != 0)
                {
                    datas[i] = (T)Convert.ChangeType(
                            reader.ReadSinglePacked(), typeof(T));
                }
                i++;
            }
        }
        else if (typeof(T) == typeof(ulong))
        {
            for (; bitFlags > 0; bitFlags >>= 1)
            {
                if ((bitFlags & 1) != 0)
                {
                    datas[i] = (T)Convert.ChangeType(
                            reader.ReadUInt64Packed(), typeof(T));
                }
                i++;
            }
        }
        else if (typeof(T) == typeof(string))
        {
            for (; bitFlags > 0; bitFlags >>= 1)
            {
                if ((bitFlags & 1) != 0)
                {
                    datas[i] = (T)Convert.ChangeType(
                            reader.ReadStringPacked(), typeof(T));
                }
                i++;
            }
        }
        else if (typeof(T) ==typeof(Vector3))
        {
            for (; bitFlags > 0; bitFlags >>= 1)
            {
                if ((bitFlags & 1) != 0)
                {
                    datas[i] = (T)Convert.ChangeType(
                            reader.ReadVector3Packed(), typeof(T));
                }
                i++;
            }
        }
        else
        {
            Debug.LogError($"{GetType().ToString()} T<{typeof(T)}> isn't serialized");
        }
    }

    protected void unDelta<T>(
        ulong mask,
        T[] thisData, T[] beforeData, T[] afterData)
    {
        var count = Mathf.Min(maskSize, afterData.Length);
        for (int i = 0; i < count; i++)
        {
            afterData[i] =
                (mask & (1UL << i)) != 0 ?
                thisData[i] : beforeData[i];
        }
        return;
    }

    protected const int maskSize = 64;
}
