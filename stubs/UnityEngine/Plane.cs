// Stand-in for the engine's Plane: normal and distance, with real math.
namespace UnityEngine
{
    public partial struct Plane
    {
        private Vector3 m_Normal;
        private float m_Distance;

        public Plane(Vector3 inNormal, Vector3 inPoint) { m_Normal = inNormal.normalized; m_Distance = -Vector3.Dot(m_Normal, inPoint); }

        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }

        public override string ToString() => string.Format("(normal:{0}, distance:{1:F2})", m_Normal, m_Distance);
    }
}
