// Stand-in for the engine's GraphicsBuffer: here only a view of one of a mesh's buffers, which
// SetData writes into and AsyncGPUReadback reads back.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public partial class GraphicsBuffer : IDisposable
    {
        private readonly Func<byte[]> _data;
        private bool _disposed;

        internal GraphicsBuffer(Func<byte[]> data)
        {
            _data = data;
        }

        // Writes the elements from the start of the buffer.
        public void SetData(Array data)
        {
            byte[] src = new byte[Buffer.ByteLength(data)];
            Buffer.BlockCopy(data, 0, src, 0, src.Length);
            Buffer.BlockCopy(src, 0, Bytes(), 0, src.Length);
        }

        public void Dispose() => _disposed = true;

        internal byte[] Bytes()
        {
            if (_disposed) throw new ObjectDisposedException("GraphicsBuffer");
            return _data();
        }

        // The raw bytes of count elements of a struct array, from start.
        internal static byte[] ToBytes<T>(T[] data, int start, int count) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            byte[] bytes = new byte[count * size];
            GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Marshal.Copy(h.AddrOfPinnedObject() + start * size, bytes, 0, bytes.Length); }
            finally { h.Free(); }
            return bytes;
        }

        internal static T[] FromBytes<T>(byte[] bytes) where T : struct
        {
            T[] data = new T[bytes.Length / Marshal.SizeOf(typeof(T))];
            GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Marshal.Copy(bytes, 0, h.AddrOfPinnedObject(), data.Length * Marshal.SizeOf(typeof(T))); }
            finally { h.Free(); }
            return data;
        }
    }
}
