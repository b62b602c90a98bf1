// Stand-in for the engine's GeometryUtility: a camera's six frustum planes, and whether a box lies
// at least partly inside them.
namespace UnityEngine
{
    public static partial class GeometryUtility
    {
        // Left, right, bottom, top, near, far; each normal points into the frustum.
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            Transform t = camera.transform;
            Vector3 p = t.position, f = t.forward, u = t.up, r = t.right;
            float halfV = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), halfH = halfV * camera.aspect;
            return new[]
            {
                new Plane(r + f * halfH, p),
                new Plane(-r + f * halfH, p),
                new Plane(u + f * halfV, p),
                new Plane(-u + f * halfV, p),
                new Plane(f, p + f * camera.nearClipPlane),
                new Plane(-f, p + f * camera.farClipPlane)
            };
        }

        // False as soon as the box's corner furthest along some plane's normal is behind that plane.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal, c = bounds.center, e = bounds.extents;
                Vector3 corner = new Vector3(c.x + (n.x >= 0f ? e.x : -e.x), c.y + (n.y >= 0f ? e.y : -e.y), c.z + (n.z >= 0f ? e.z : -e.z));
                if (Vector3.Dot(n, corner) + plane.distance < 0f) return false;
            }
            return true;
        }
    }
}
