// Stand-in for the engine's LODGroup: levels of renderers, each drawn down to a screen height, and
// the group's size and reference point that the height is measured from.
namespace UnityEngine
{
    public partial class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];

        public bool enabled { get; set; } = true;
        public LODFadeMode fadeMode { get; set; }
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }

        public LOD[] GetLODs() => (LOD[])_lods.Clone();

        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();

        // Fits the group round its renderers' world bounds: the reference point is their centre and
        // the size their largest side, both in the group's own space.
        public void RecalculateBounds()
        {
            bool any = false;
            Bounds b = default;
            foreach (LOD lod in _lods)
                foreach (Renderer r in lod.renderers)
                {
                    if (r == null) continue;
                    if (any) b.Encapsulate(r.bounds); else b = r.bounds;
                    any = true;
                }
            if (!any) return;
            Vector3 s = b.size, sc = transform.lossyScale;
            localReferencePoint = transform.InverseTransformPoint(b.center);
            size = Mathf.Max(s.x, Mathf.Max(s.y, s.z)) / Mathf.Max(Mathf.Abs(sc.x), Mathf.Max(Mathf.Abs(sc.y), Mathf.Abs(sc.z)));
        }
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }
}
