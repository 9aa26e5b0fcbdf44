/*
 * Encodes and decodes arrays as deltas for derived packet types. The writer sends a 64-bit mask of
 * the elements that changed from a previous array, followed by only those elements, and the reader
 * fills the marked slots of its array and hands back the mask. unDelta then merges the received
 * array with a previous one using that mask. Writer and reader must agree on T and on the array
 * layout, because the stream carries no type information, and only the first 64 elements can be
 * marked.
 */
using System;
using System.Collections.Generic;
using MLAPI.Serialization.Pooled;
using UnityEngine;

public abstract class APacketDeltaData
{
    /// <summary>
    /// deltaDeserializeT の逆
    /// oldDatas と異なる要素(isAll なら全要素)のビットを立てたマスクを書き、続けてその要素を順に書き込む
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="writer"></param>
    /// <param name="datas"></param>
    /// <param name="oldDatas"></param>
    /// <param name="isAll"></param>
    protected void deltaSerializeT<T>(PooledNetworkWriter writer, T[] datas, T[] oldDatas, bool isAll)
    {
        ulong bitFlags = 0;
        // Elements past index 63 are ignored. For example, datas {5,7,9} with oldDatas {5,8,9}
        // yields mask 2, so only element 1 (value 7) follows the mask.
        var count = Mathf.Min(maskSize, datas.Length);
        for (int j = 0; j < count; j++)
        {
            // With isAll the comparison short-circuits, so oldDatas is not read and every element
            // up to the limit is marked.
            if (isAll || !EqualityComparer<T>.Default.Equals(datas[j], oldDatas[j]))
            {
                bitFlags |= 1UL << j;
            }
        }
        writer.WriteUInt64Packed(bitFlags);

        int i = 0;
        if (typeof(T) == typeof(bool))
        {
            // Shifting the mask until it is zero stops right after the highest set bit, while i
            // keeps the array index in step; mask 2 visits index 0, writes index 1, then ends.
            for (; bitFlags > 0; bitFlags >>= 1)
            {
                if ((bitFlags & 1) != 0)
                {
                    writer.WriteBool((bool)Convert.ChangeType(datas[i], typeof(bool)));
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
                    writer.WriteByte((byte)Convert.ChangeType(datas[i], typeof(byte)));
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
                    writer.WriteUInt16Packed((ushort)Convert.ChangeType(datas[i], typeof(ushort)));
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
                    writer.WriteInt32Packed((int)Convert.ChangeType(datas[i], typeof(int)));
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
                    writer.WriteSinglePacked((float)Convert.ChangeType(datas[i], typeof(float)));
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
                    writer.WriteUInt64Packed((ulong)Convert.ChangeType(datas[i], typeof(ulong)));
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
                    writer.WriteStringPacked((string)Convert.ChangeType(datas[i], typeof(string)));
                }
                i++;
            }
        }
        else if (typeof(T) == typeof(Vector3))
        {
            for (; bitFlags > 0; bitFlags >>= 1)
            {
                if ((bitFlags & 1) != 0)
                {
                    writer.WriteVector3Packed((Vector3)Convert.ChangeType(datas[i], typeof(Vector3)));
                }
                i++;
            }
        }
        else
        {
            // For an unsupported T only the mask goes onto the wire, and an error is logged.
            Debug.LogError($"{GetType().ToString()} T<{typeof(T)}> isn't serialized");
        }
    }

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
        // The mask is handed back so the caller can pass it to unDelta and know which slots this
        // packet filled.
        refMask = bitFlags;

        int i = 0;
        if (typeof(T) == typeof(bool))
        {
            for (; bitFlags > 0; bitFlags >>= 1)
            {
                if ((bitFlags & 1) != 0)
                {
                    // Elements not marked in the mask keep their previous values in datas, and
                    // datas must be longer than the highest set bit or the index goes out of
                    // range.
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
                    datas[i] = (T)Convert.ChangeType((byte)reader.ReadByte(), typeof(T));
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

    /// <summary>
    /// Builds afterData element by element: a set mask bit takes the value from thisData, and a
    /// clear bit keeps beforeData. With mask 2, thisData {0,7,0} and beforeData {5,8,9}, afterData
    /// becomes {5,7,9}.
    /// </summary>
    protected void unDelta<T>(
        ulong mask,
        T[] thisData, T[] beforeData, T[] afterData)
    {
        // Only afterData's length bounds the loop, so thisData and beforeData must cover at least
        // the first min(64, afterData.Length) slots.
        var count = Mathf.Min(maskSize, afterData.Length);
        for (int i = 0; i < count; i++)
        {
            afterData[i] =
                (mask & (1UL << i)) != 0 ?
                thisData[i] : beforeData[i];
        }
        return;
    }

    /// <summary>
    /// Matches the bit width of the ulong mask; in C# a ulong shift count wraps at 64, so 1UL
    /// &lt;&lt; 64 equals 1, which is why every loop stops at this size.
    /// </summary>
    protected const int maskSize = 64;
}
