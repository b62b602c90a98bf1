// Stand-in for the engine's CapsuleCollider: center, radius, height and axis direction (0 = X, 1 = Y, 2 = Z).
namespace UnityEngine
{
    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        public override Bounds bounds
        {
            get
            {
                float d = radius * 2f, l = Mathf.Max(height, d);
                return WorldBox(center, new Vector3(direction == 0 ? l : d, direction == 1 ? l : d, direction == 2 ? l : d));
            }
        }
    }
}
