// Stand-in for the cloth library MagicaCloth2: its collider base class and its capsule collider,
// with only what the plugin reads and sets.
using UnityEngine;

namespace MagicaCloth2
{
    public partial class ColliderComponent : MonoBehaviour
    {
        public Vector3 center;
    }

    public partial class MagicaCapsuleCollider : ColliderComponent
    {
        public enum Direction { X, Y, Z }

        public Direction direction;
        public float startRadius;
        public float endRadius;
        public float length;

        public void SetSize(float startRadius, float endRadius, float length)
        {
            this.startRadius = startRadius;
            this.endRadius = endRadius;
            this.length = length;
        }
    }
}
