// Stand-in for the engine's Mesh: vertex streams laid out by attribute descriptors, an index
// buffer, submeshes and the readable copy; the array accessors read and write the same data.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        private VertexAttributeDescriptor[] _layout = new VertexAttributeDescriptor[0];
        private int _vertexCount;
        private byte[][] _streams = new byte[0][];
        private IndexFormat _indexFormat = IndexFormat.UInt16;
        private byte[] _indices = new byte[0];
        private readonly List<SubMeshDescriptor> _subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
        private bool _readable = true;

        public Bounds bounds { get; set; }
        public int vertexCount => _vertexCount;
        public bool isReadable => _readable;
        public IndexFormat indexFormat => _indexFormat;
        public int vertexBufferCount => _streams.Length;

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add(new SubMeshDescriptor(0, 0));
            }
        }

        // The simple form: positions only, Float32 in stream 0; setting them fits the bounds round them.
        public Vector3[] vertices
        {
            get => Read(VertexAttribute.Position, v => (Vector3)v);
            set
            {
                // This setter rebuilds the layout with positions alone, so normals, tangents and
                // UVs are dropped; Unity keeps a mesh's other vertex attributes when vertices of
                // the same count are assigned.
                SetVertexBufferParams(value.Length, new VertexAttributeDescriptor(VertexAttribute.Position));
                SetVertexBufferData(value, 0, 0, value.Length);
                Bounds b = new Bounds(value.Length > 0 ? value[0] : Vector3.zero, Vector3.zero);
                foreach (Vector3 v in value) b.Encapsulate(v);
                bounds = b;
            }
        }

        public Vector3[] normals => Read(VertexAttribute.Normal, v => (Vector3)v);
        public Vector4[] tangents => Read(VertexAttribute.Tangent, v => v);

        // Sets submesh 0 to these triangles, with 16-bit indices while the vertices fit.
        public int[] triangles
        {
            get => GetTriangles(0);
            set
            {
                IndexFormat f = _vertexCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                SetIndexBufferParams(value.Length, f);
                if (f == IndexFormat.UInt16) SetIndexBufferData(Array.ConvertAll(value, i => (ushort)i), 0, 0, value.Length);
                else SetIndexBufferData(value, 0, 0, value.Length);
                subMeshCount = 1;
                SetSubMesh(0, new SubMeshDescriptor(0, value.Length));
            }
        }

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            uvs.AddRange(Read(VertexAttribute.TexCoord0 + channel, v => (Vector2)v));
        }

        public MeshTopology GetTopology(int submesh) => _subMeshes[submesh].topology;
        public SubMeshDescriptor GetSubMesh(int index) => _subMeshes[index];
        /// <summary>
        /// The flags are ignored and the descriptor is stored as given; Unity checks the indices
        /// and fills in the submesh's bounds, first vertex and vertex count unless the flags turn
        /// that off.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) => _subMeshes[index] = desc;

        public int[] GetTriangles(int submesh)
        {
            if (!_readable) return new int[0];
            SubMeshDescriptor s = _subMeshes[submesh];
            int[] t = new int[s.indexCount];
            for (int i = 0; i < t.Length; i++)
            {
                int at = s.indexStart + i;
                t[i] = (int)(_indexFormat == IndexFormat.UInt32 ? BitConverter.ToUInt32(_indices, at * 4) : BitConverter.ToUInt16(_indices, at * 2)) + s.baseVertex;
            }
            return t;
        }

        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])_layout.Clone();

        public int GetVertexBufferStride(int stream)
        {
            int stride = 0;
            foreach (VertexAttributeDescriptor a in _layout)
                if (a.stream == stream) stride += a.Size;
            return stride;
        }

        // Attributes sit in a stream in the order given, each right after the one before; -1 when absent.
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            int[] offsets = new int[_streams.Length];
            foreach (VertexAttributeDescriptor a in _layout)
            {
                if (a.attribute == attr) return offsets[a.stream];
                offsets[a.stream] += a.Size;
            }
            return -1;
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            _layout = (VertexAttributeDescriptor[])attributes.Clone();
            _vertexCount = vertexCount;
            int streams = 0;
            foreach (VertexAttributeDescriptor a in _layout) streams = Math.Max(streams, a.stream + 1);
            _streams = new byte[streams][];
            for (int s = 0; s < streams; s++) _streams[s] = new byte[GetVertexBufferStride(s) * vertexCount];
        }

        // dataStart, meshBufferStart and count count elements of T.
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            byte[] bytes = GraphicsBuffer.ToBytes(data, dataStart, count);
            Buffer.BlockCopy(bytes, 0, _streams[stream], meshBufferStart * (bytes.Length / Math.Max(count, 1)), bytes.Length);
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            _indexFormat = format;
            _indices = new byte[indexCount * (format == IndexFormat.UInt32 ? 4 : 2)];
        }

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            byte[] bytes = GraphicsBuffer.ToBytes(data, dataStart, count);
            Buffer.BlockCopy(bytes, 0, _indices, meshBufferStart * (bytes.Length / Math.Max(count, 1)), bytes.Length);
        }

        // Sends the mesh to the GPU; with markNoLongerReadable the CPU copy is dropped, so the
        // array accessors return empty arrays and the data is only reachable through the buffers.
        public void UploadMeshData(bool markNoLongerReadable)
        {
            // In this stub nothing is uploaded; the call only clears the readable flag.
            if (markNoLongerReadable) _readable = false;
        }

        // Views of the mesh's GPU buffers: writes through them change the mesh.
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index < 0 || index >= _streams.Length) throw new ArgumentOutOfRangeException(nameof(index));
            return new GraphicsBuffer(() => _streams[index]);
        }

        public GraphicsBuffer GetIndexBuffer() => new GraphicsBuffer(() => _indices);

        private T[] Read<T>(VertexAttribute attr, Func<Vector4, T> convert)
        {
            if (!_readable) return new T[0];
            foreach (VertexAttributeDescriptor a in _layout)
            {
                if (a.attribute != attr) continue;
                int stride = GetVertexBufferStride(a.stream), at = GetVertexAttributeOffset(attr);
                T[] result = new T[_vertexCount];
                for (int v = 0; v < _vertexCount; v++)
                {
                    Vector4 value = Vector4.zero;
                    for (int i = 0; i < Math.Min(a.dimension, 4); i++)
                    {
                        int p = v * stride + at;
                        // Only Float32 and SNorm16 attributes are decoded in this stub, and any
                        // other format throws; Unity's array accessors convert each vertex format
                        // they support.
                        if (a.format == VertexAttributeFormat.Float32) value[i] = BitConverter.ToSingle(_streams[a.stream], p + i * 4);
                        else if (a.format == VertexAttributeFormat.SNorm16) value[i] = Math.Max(BitConverter.ToInt16(_streams[a.stream], p + i * 2) / 32767f, -1f);
                        else throw new NotSupportedException("vertex format " + a.format);
                    }
                    result[v] = convert(value);
                }
                return result;
            }
            return new T[0];
        }
    }
}
