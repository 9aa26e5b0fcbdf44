/*
 * Holds a fixed five-byte command buffer and moves it through MLAPI pooled writers and readers one
 * byte at a time, in index order. Reset zeroes the buffer for reuse. Serialize and Deserialize
 * both use the buffer's current length, so the writer and the reader must agree on it.
 */
using MLAPI.Serialization.Pooled;
using System;
using UnityEngine;

public class ClientUserCommandData
{
    private const byte bytesLength = 5;
    private const int maskSize = 32;

    /// <summary>
    /// The array length sets the payload size. Replacing the array with one of a different length
    /// changes how many bytes are written and read.
    /// </summary>
    public byte[] Bytes = new byte[bytesLength];

    public ClientUserCommandData()
    {
    }

    public void Reset()
    {
        Array.Clear(Bytes, 0, Bytes.Length);
    }

    public void Serialize(PooledNetworkWriter writer)
    {

        // No length prefix is written, so the receiver must deserialize into a buffer of the same
        // length.
        serializeT<byte>(writer, Bytes);
    }

    public void Deserialize(PooledNetworkReader reader)
    {
        deserializeT<byte>(reader, Bytes);
    }

    private void serializeT<T>(PooledNetworkWriter writer, T[] datas)
    {
        if (typeof(T) == typeof(byte))
        {
            for (int i = 0; i < datas.Length; i++)
            {
                writer.WriteByte((byte)Convert.ChangeType(datas[i], typeof(byte)));
            }
        }
        else
        {
            // For any element type other than byte, nothing is written and only an error is
            // logged.
            Debug.LogError($"{GetType().ToString()} T<{typeof(T)}> isn't serialized");
        }
    }

    private void deserializeT<T>(PooledNetworkReader reader, T[] datas)
    {
        if (typeof(T) == typeof(byte))
        {
            // Overwrites the existing array in place instead of allocating a new one.
            for (int i = 0; i < datas.Length; i++)
                datas[i] = (T)Convert.ChangeType((byte)reader.ReadByte(), typeof(T));
        }
        else
        {
            Debug.LogError($"{GetType().ToString()} T<{typeof(T)}> isn't serialized");
        }
    }
}
