// Stand-in for FishNet's FishNet.Serializing (no FishNet here): little-endian binary Writer/Reader, pools, per-type delegates.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Serializing
{
    public static class GenericWriter<T>
    {
        public static Action<Writer, T> Write { get; private set; }
        public static void SetWrite(Action<Writer, T> write) => Write = write;
    }

    public static class GenericReader<T>
    {
        public static Func<Reader, T> Read { get; private set; }
        public static void SetRead(Func<Reader, T> read) => Read = read;
    }

    public class Writer
    {
        byte[] _buffer = new byte[64];
        public int Length { get; private set; }

        internal void Reset() => Length = 0;
        public ArraySegment<byte> GetArraySegment() => new ArraySegment<byte>(_buffer, 0, Length);

        Span<byte> Reserve(int count)
        {
            if (Length + count > _buffer.Length) Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Length + count));
            var span = _buffer.AsSpan(Length, count);
            Length += count;
            return span;
        }

        public void WriteBoolean(bool value) => WriteUInt8Unpacked(value ? (byte)1 : (byte)0);
        public void WriteUInt8Unpacked(byte value) => Reserve(1)[0] = value;
        public void WriteUInt16(ushort value) => BitConverter.TryWriteBytes(Reserve(2), value);
        public void WriteInt32(int value) => BitConverter.TryWriteBytes(Reserve(4), value);
        public void WriteUInt32(uint value) => BitConverter.TryWriteBytes(Reserve(4), value);
        public void WriteSingle(float value) => BitConverter.TryWriteBytes(Reserve(4), value);

        public void WriteString(string value)
        {
            if (value == null) { WriteInt32(-1); return; }
            var count = Encoding.UTF8.GetByteCount(value);
            WriteInt32(count);
            Encoding.UTF8.GetBytes(value, Reserve(count));
        }

        public void WriteVector3(Vector3 value)
        {
            WriteSingle(value.x);
            WriteSingle(value.y);
            WriteSingle(value.z);
        }

        // Smallest-three packing: 2 bits for the dropped (largest) component, 10 bits for each other one.
        public void WriteQuaternion32(Quaternion value)
        {
            Span<float> q = [value.x, value.y, value.z, value.w];
            var length = MathF.Sqrt(q[0] * q[0] + q[1] * q[1] + q[2] * q[2] + q[3] * q[3]);
            var largest = 0;
            for (var i = 1; i < 4; i++) if (MathF.Abs(q[i]) > MathF.Abs(q[largest])) largest = i;
            var sign = q[largest] < 0f ? -1f : 1f;
            uint packed = (uint)largest;
            for (var i = 0; i < 4; i++)
            {
                if (i == largest) continue;
                var normalized = length > 0f ? q[i] * sign / length : 0f;
                packed = packed << 10 | (uint)(Math.Clamp(MathF.Round(normalized * Reader.Sqrt2 * 511f), -511f, 511f) + 511f);
            }
            WriteUInt32(packed);
        }
    }

    public class Reader
    {
        internal static readonly float Sqrt2 = MathF.Sqrt(2f);
        ArraySegment<byte> _segment;
        public int Position { get; private set; }

        internal void Initialize(ArraySegment<byte> segment)
        {
            _segment = segment;
            Position = 0;
        }

        ReadOnlySpan<byte> Take(int count)
        {
            if (Position + count > _segment.Count) throw new EndOfStreamException($"Reading {count} byte(s) at {Position} of {_segment.Count}.");
            var span = _segment.AsSpan(Position, count);
            Position += count;
            return span;
        }

        public bool ReadBoolean() => ReadUInt8Unpacked() != 0;
        public byte ReadUInt8Unpacked() => Take(1)[0];
        public ushort ReadUInt16() => BitConverter.ToUInt16(Take(2));
        public int ReadInt32() => BitConverter.ToInt32(Take(4));
        public uint ReadUInt32() => BitConverter.ToUInt32(Take(4));
        public float ReadSingle() => BitConverter.ToSingle(Take(4));

        public string ReadStringAllocated()
        {
            var count = ReadInt32();
            return count < 0 ? null : Encoding.UTF8.GetString(Take(count));
        }

        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

        public Quaternion ReadQuaternion32()
        {
            var packed = ReadUInt32();
            var largest = (int)(packed >> 30);
            Span<float> q = stackalloc float[4];
            var sum = 0f;
            for (int i = 3, shift = 0; i >= 0; i--)
            {
                if (i == largest) continue;
                q[i] = ((int)(packed >> shift & 1023u) - 511) / 511f / Sqrt2;
                sum += q[i] * q[i];
                shift += 10;
            }
            q[largest] = MathF.Sqrt(MathF.Max(0f, 1f - sum));
            return new Quaternion(q[0], q[1], q[2], q[3]);
        }
    }

    public static class WriterPool
    {
        static readonly Stack<Writer> Pool = new Stack<Writer>();

        public static Writer Retrieve()
        {
            var writer = Pool.Count > 0 ? Pool.Pop() : new Writer();
            writer.Reset();
            return writer;
        }

        public static void Store(Writer writer) => Pool.Push(writer);
    }

    public static class ReaderPool
    {
        static readonly Stack<Reader> Pool = new Stack<Reader>();

        /// <summary>
        /// The networkManager argument is ignored; FishNet's pooled reader keeps it so that it can
        /// read network objects and connections.
        /// </summary>
        public static Reader Retrieve(ArraySegment<byte> segment, NetworkManager networkManager)
        {
            var reader = Pool.Count > 0 ? Pool.Pop() : new Reader();
            reader.Initialize(segment);
            return reader;
        }

        public static void Store(Reader reader) => Pool.Push(reader);
    }
}
