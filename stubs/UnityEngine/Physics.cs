// Stand-in for the engine's Physics: overlap queries over the live colliders' world bounds.
namespace UnityEngine
{
    public static partial class Physics
    {
        // Enabled colliders on active objects in the layer mask whose bounds reach into the sphere.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int n = 0;
            lock (Collider.s_All)
            {
                foreach (Collider c in Collider.s_All)
                {
                    if (n >= results.Length) break;
                    if (!c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
                    if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                    if (c.bounds.SqrDistance(position) <= radius * radius) results[n++] = c;
                }
            }
            return n;
        }
    }
}
