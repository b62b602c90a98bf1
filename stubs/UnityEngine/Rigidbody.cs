// Stand-in for the engine's Rigidbody: mass, velocity and forces; no simulation steps here.
namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public Vector3 worldCenterOfMass => transform.position;

        /// <summary>
        /// Velocity changes at once here, while Unity applies an added force at the next physics
        /// step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.VelocityChange: velocity += force; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                case ForceMode.Acceleration: velocity += force * Time.deltaTime; break;
                default: velocity += force / mass * Time.deltaTime; break;
            }
        }
    }
}
