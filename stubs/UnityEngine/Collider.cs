// Stand-in for the engine's Collider: a shape on a GameObject that physics queries find by its world bounds.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        internal static readonly List<Collider> s_All = new List<Collider>();

        protected Collider() { lock (s_All) s_All.Add(this); }

        public bool enabled { get; set; } = true;

        // The world box of the local box (center, size) as the transform places it.
        protected Bounds WorldBox(Vector3 center, Vector3 size)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                b.Encapsulate(m.MultiplyPoint3x4(center + Vector3.Scale(corner, size)));
            }
            return b;
        }

        public virtual Bounds bounds => WorldBox(Vector3.zero, Vector3.zero);

        internal override void DestroyNow()
        {
            lock (s_All) s_All.Remove(this);
            base.DestroyNow();
        }
    }
}
