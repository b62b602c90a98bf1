// Stand-in for the engine's navigation mesh handles (UnityEngine.AI): a loaded mesh tile and a
// link between two tiles, each valid while it holds a non-zero id.
namespace UnityEngine.AI
{
    public partial struct NavMeshDataInstance
    {
        public int id;

        public bool valid => id != 0;
    }

    public partial struct NavMeshLinkInstance
    {
        public int id;

        public bool valid => id != 0;
    }
}
