// Stand-in for the engine's VertexAttributeDescriptor: one vertex attribute's format, size and stream.
namespace UnityEngine.Rendering
{
    public partial struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute;
        public VertexAttributeFormat format;
        public int dimension;
        public int stream;

        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position,
            VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }

        // Bytes one vertex of this attribute takes.
        internal int Size
        {
            get
            {
                switch (format)
                {
                    case VertexAttributeFormat.Float32: case VertexAttributeFormat.UInt32: case VertexAttributeFormat.SInt32: return 4 * dimension;
                    case VertexAttributeFormat.Float16: case VertexAttributeFormat.UNorm16: case VertexAttributeFormat.SNorm16:
                    case VertexAttributeFormat.UInt16: case VertexAttributeFormat.SInt16: return 2 * dimension;
                    default: return dimension;
                }
            }
        }
    }
}
