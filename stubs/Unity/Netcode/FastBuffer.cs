// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): plain working replacement for running the plug-in outside the game.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableSequenced, ReliableFragmentedSequenced }

    // A struct like the real writer; copies share one buffer, so a writer passed by value writes and sends the same bytes.
    public readonly struct FastBufferWriter : IDisposable
    {
        public struct ForPrimitives { }

        sealed class Buffer { public byte[] Data; public int Length; public int Max; }
        readonly Buffer buffer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new Buffer { Data = new byte[Math.Max(size, 0)], Max = Math.Max(size, maxSize) };
        }

        public void WriteValueSafe<T>(in T value, ForPrimitives _ = default) where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            if (buffer.Length + n > buffer.Max) throw new OverflowException("Writing past the end of the buffer");
            if (buffer.Length + n > buffer.Data.Length) Array.Resize(ref buffer.Data, Math.Min(buffer.Max, Math.Max(buffer.Data.Length * 2, buffer.Length + n)));
            MemoryMarshal.Write(buffer.Data.AsSpan(buffer.Length), in value);
            buffer.Length += n;
        }

        internal byte[] Bytes() => buffer == null ? Array.Empty<byte>() : buffer.Data.AsSpan(0, buffer.Length).ToArray();

        public void Dispose() { }
    }

    // Reads in order from the received bytes; copies share the read position.
    public readonly struct FastBufferReader
    {
        sealed class Cursor { public byte[] Data; public int Position; }
        readonly Cursor cursor;

        internal FastBufferReader(byte[] data) { cursor = new Cursor { Data = data }; }

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives _ = default) where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            if (cursor.Position + n > cursor.Data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(cursor.Data.AsSpan(cursor.Position));
            cursor.Position += n;
        }
    }
}
