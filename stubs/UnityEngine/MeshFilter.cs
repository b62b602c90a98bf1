// Stand-in for the engine's MeshFilter: the mesh a MeshRenderer on the same object draws.
namespace UnityEngine
{
    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
