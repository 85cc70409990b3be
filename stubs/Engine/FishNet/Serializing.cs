// Stand-in for FishNet's serializers: writers and readers that really write and read
// little-endian bytes, their pools, and the per-type serializers the mod assigns.
using System;
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Serializing
{
    public enum AutoPackType : byte { Unpacked = 0, PackedLess = 1, Packed = 2 }

    public static class GenericWriter<T>
    {
        public static Action<Writer, T> Write;
    }

    public static class GenericReader<T>
    {
        public static Func<Reader, T> Read;
    }

    public class Writer
    {
        private byte[] _buffer = new byte[64];

        public NetworkManager NetworkManager { get; internal set; }
        public int Length { get; private set; }

        public ArraySegment<byte> GetArraySegment() => new ArraySegment<byte>(_buffer, 0, Length);

        public void Reset() => Length = 0;

        private void Reserve(int count)
        {
            if (Length + count > _buffer.Length) Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Length + count));
        }

        public void WriteByte(byte value)
        {
            Reserve(1);
            _buffer[Length++] = value;
        }

        public void WriteBoolean(bool value) => WriteByte(value ? (byte)1 : (byte)0);

        private void WriteFixed(uint value)
        {
            Reserve(4);
            for (int i = 0; i < 4; i++) _buffer[Length++] = (byte)(value >> (8 * i));
        }

        // Packed: zigzag then 7 bits a byte, so small values of either sign take one byte.
        public void WriteInt32(int value, AutoPackType packType = AutoPackType.Packed)
        {
            if (packType == AutoPackType.Unpacked)
            {
                WriteFixed((uint)value);
                return;
            }
            uint zigzag = (uint)((value << 1) ^ (value >> 31));
            while (zigzag >= 0x80)
            {
                WriteByte((byte)(zigzag | 0x80));
                zigzag >>= 7;
            }
            WriteByte((byte)zigzag);
        }

        public void WriteSingle(float value, AutoPackType packType = AutoPackType.Unpacked) => WriteFixed((uint)BitConverter.SingleToInt32Bits(value));

        public void WriteVector3(Vector3 value)
        {
            WriteSingle(value.x);
            WriteSingle(value.y);
            WriteSingle(value.z);
        }

        // A null array is written as size -1.
        public void WriteBytesAndSize(byte[] value)
        {
            if (value == null)
            {
                WriteInt32(-1);
                return;
            }
            WriteInt32(value.Length);
            Reserve(value.Length);
            Buffer.BlockCopy(value, 0, _buffer, Length, value.Length);
            Length += value.Length;
        }

        // By object id; -1 for null or an object that is not spawned.
        public void WriteNetworkObject(NetworkObject nob) => WriteInt32(nob != null && nob.IsSpawned ? nob.ObjectId : -1);
    }

    public class Reader
    {
        private byte[] _buffer = Array.Empty<byte>();

        public NetworkManager NetworkManager { get; internal set; }
        public int Position { get; private set; }
        public int Length { get; private set; }
        public int Remaining => Length - Position;

        // Reads a copy, so the writer the bytes came from can be reused at once.
        internal void Initialize(ArraySegment<byte> segment, NetworkManager manager)
        {
            // FishNet's own reader reads the given array in place. This one copies the bytes into
            // its own buffer, which grows only when a segment is larger than the buffer, so a
            // reused reader keeps its largest buffer so far.
            if (_buffer.Length < segment.Count) _buffer = new byte[segment.Count];
            if (segment.Count > 0) Buffer.BlockCopy(segment.Array, segment.Offset, _buffer, 0, segment.Count);
            Length = segment.Count;
            Position = 0;
            NetworkManager = manager;
        }

        // Past the end is a message cut short: logged, and read as zero.
        public byte ReadByte()
        {
            if (Position < Length) return _buffer[Position++];
            Debug.LogError("FishNet: read past the end of a " + Length + " byte message.");
            return 0;
        }

        public bool ReadBoolean() => ReadByte() != 0;

        private uint ReadFixed()
        {
            uint value = 0;
            for (int i = 0; i < 4; i++) value |= (uint)ReadByte() << (8 * i);
            return value;
        }

        public int ReadInt32(AutoPackType packType = AutoPackType.Packed)
        {
            if (packType == AutoPackType.Unpacked) return (int)ReadFixed();
            uint zigzag = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte b = ReadByte();
                zigzag |= (uint)(b & 0x7F) << shift;
                if (b < 0x80) break;
            }
            return (int)(zigzag >> 1) ^ -(int)(zigzag & 1);
        }

        public float ReadSingle(AutoPackType packType = AutoPackType.Unpacked) => BitConverter.Int32BitsToSingle((int)ReadFixed());

        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

        public byte[] ReadBytesAndSizeAllocated()
        {
            int size = ReadInt32();
            if (size < 0) return null;
            if (size > Remaining)
            {
                Debug.LogError("FishNet: " + size + " bytes asked, " + Remaining + " left in the message.");
                Position = Length;
                return null;
            }
            byte[] value = new byte[size];
            Buffer.BlockCopy(_buffer, Position, value, 0, size);
            Position += size;
            return value;
        }

        // The spawned object with the id read, as this side sees it; null when there is none.
        public NetworkObject ReadNetworkObject()
        {
            int objectId = ReadInt32();
            NetworkManager manager = NetworkManager != null ? NetworkManager : FishNet.InstanceFinder.NetworkManager;
            if (objectId < 0 || manager == null) return null;
            Dictionary<int, NetworkObject> spawned = manager.IsServer ? manager.ServerManager.Objects.Spawned : manager.ClientManager.Objects.Spawned;
            return spawned.TryGetValue(objectId, out NetworkObject nob) ? nob : null;
        }
    }

    public sealed class PooledWriter : Writer
    {
        public void Store() => WriterPool.Store(this);
    }

    public sealed class PooledReader : Reader
    {
        public void Store() => ReaderPool.Store(this);
    }

    public static class WriterPool
    {
        private static readonly Stack<PooledWriter> Free = new Stack<PooledWriter>();

        public static PooledWriter Retrieve() => Retrieve(null);

        public static PooledWriter Retrieve(NetworkManager networkManager)
        {
            PooledWriter writer = Free.Count > 0 ? Free.Pop() : new PooledWriter();
            writer.Reset();
            writer.NetworkManager = networkManager;
            return writer;
        }

        public static void Store(PooledWriter writer)
        {
            if (writer != null && !Free.Contains(writer)) Free.Push(writer);
        }
    }

    public static class ReaderPool
    {
        private static readonly Stack<PooledReader> Free = new Stack<PooledReader>();

        public static PooledReader Retrieve(ArraySegment<byte> segment, NetworkManager networkManager)
        {
            PooledReader reader = Free.Count > 0 ? Free.Pop() : new PooledReader();
            reader.Initialize(segment, networkManager);
            return reader;
        }

        public static void Store(PooledReader reader)
        {
            if (reader != null && !Free.Contains(reader)) Free.Push(reader);
        }
    }
}
