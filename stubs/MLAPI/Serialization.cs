// Stand-in for MLAPI's serialization (MLAPI.Serialization.Pooled): a small working replacement,
// written from this project's calls. Integers are written as variable-length integers
// (7 bits a byte, signed ones zigzag-encoded); the writer is byte-aligned, so pad bits are nothing.
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace MLAPI.Serialization.Pooled
{
    /// <summary>
    /// 読み書きできるメモリ上のストリーム
    /// </summary>
    public class PooledNetworkBuffer : MemoryStream
    {
        public static PooledNetworkBuffer Get()
        {
            // Allocates a new buffer on each call, unlike MLAPI, which hands one out from a pool.
            return new PooledNetworkBuffer();
        }
    }

    public class PooledNetworkWriter : IDisposable
    {
        readonly Stream stream;

        PooledNetworkWriter(Stream stream)
        {
            this.stream = stream;
        }

        public static PooledNetworkWriter Get(Stream stream)
        {
            // Creates a new writer on each call, where MLAPI takes one from a pool; the reader's
            // Get does the same.
            return new PooledNetworkWriter(stream);
        }

        /// <summary>
        /// ストリームは閉じない
        /// </summary>
        public void Dispose()
        {
        }

        public void WriteByte(byte value)
        {
            stream.WriteByte(value);
        }

        public void WriteBool(bool value)
        {
            stream.WriteByte(value ? (byte)1 : (byte)0);
        }

        public void WriteUInt64Packed(ulong value)
        {
            for (; value >= 0x80; value >>= 7)
            {
                stream.WriteByte((byte)(value | 0x80));
            }
            stream.WriteByte((byte)value);
        }

        public void WriteUInt16Packed(ushort value)
        {
            WriteUInt64Packed(value);
        }

        public void WriteInt32Packed(int value)
        {
            WriteInt64Packed(value);
        }

        public void WriteInt64Packed(long value)
        {
            WriteUInt64Packed((ulong)((value << 1) ^ (value >> 63)));
        }

        public void WriteSinglePacked(float value)
        {
            WriteUInt64Packed(BitConverter.SingleToUInt32Bits(value));
        }

        public void WriteVector3Packed(Vector3 value)
        {
            WriteSinglePacked(value.x);
            WriteSinglePacked(value.y);
            WriteSinglePacked(value.z);
        }

        public void WriteStringPacked(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            WriteUInt64Packed((ulong)bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        public void WritePadBits()
        {
        }
    }

    public class PooledNetworkReader : IDisposable
    {
        readonly Stream stream;

        PooledNetworkReader(Stream stream)
        {
            this.stream = stream;
        }

        public static PooledNetworkReader Get(Stream stream)
        {
            return new PooledNetworkReader(stream);
        }

        /// <summary>
        /// ストリームは閉じない
        /// </summary>
        public void Dispose()
        {
        }

        public byte ReadByte()
        {
            var value = stream.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException();
            }
            return (byte)value;
        }

        public bool ReadBool()
        {
            return ReadByte() != 0;
        }

        public ulong ReadUInt64Packed()
        {
            ulong value = 0;
            for (int shift = 0; ; shift += 7)
            {
                var b = ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80)
                {
                    return value;
                }
            }
        }

        public ushort ReadUInt16Packed()
        {
            return (ushort)ReadUInt64Packed();
        }

        public int ReadInt32Packed()
        {
            return (int)ReadInt64Packed();
        }

        public long ReadInt64Packed()
        {
            var value = ReadUInt64Packed();
            return (long)(value >> 1) ^ -(long)(value & 1);
        }

        public float ReadSinglePacked()
        {
            return BitConverter.UInt32BitsToSingle((uint)ReadUInt64Packed());
        }

        public Vector3 ReadVector3Packed()
        {
            return new Vector3(ReadSinglePacked(), ReadSinglePacked(), ReadSinglePacked());
        }

        public string ReadStringPacked()
        {
            var bytes = new byte[ReadUInt64Packed()];
            stream.ReadExactly(bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }

        public void SkipPadBits()
        {
        }
    }
}
