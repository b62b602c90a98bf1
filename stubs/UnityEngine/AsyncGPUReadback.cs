// Stand-in for the engine's AsyncGPUReadback: a request copies the buffer's bytes at once and
// reports done; a disposed buffer gives a request with an error.
using System;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public static partial class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src)
        {
            byte[] copy;
            try { copy = (byte[])src.Bytes().Clone(); }
            catch (ObjectDisposedException) { copy = null; }
            return new AsyncGPUReadbackRequest(copy);
        }
    }

    public partial struct AsyncGPUReadbackRequest
    {
        private readonly byte[] _data;

        internal AsyncGPUReadbackRequest(byte[] data)
        {
            _data = data;
        }

        public bool done => true;
        public bool hasError => _data == null;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (_data == null) throw new InvalidOperationException("the readback failed");
            return new NativeArray<T>(GraphicsBuffer.FromBytes<T>(_data));
        }
    }
}
