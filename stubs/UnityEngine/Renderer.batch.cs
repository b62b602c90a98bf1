// Stand-in for the engine's Renderer: the per-renderer property block.
namespace UnityEngine
{
    public partial class Renderer
    {
        private MaterialPropertyBlock m_PropertyBlock;

        // Keeps a copy; null takes the block away.
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_PropertyBlock = properties?.Copy();
    }
}
