using UnityEngine;

// Ground height and normal read straight from a heightmap's grid.
namespace ValheimCommunityPatch
{
    internal static class HeightmapSampling
    {
        // Whether the height grid is filled: m_heights holds (width + 1)^2 entries once the surface exists.
        internal static bool IsBuilt(Heightmap hmap)
        {
            // For example, width 64 needs 65 * 65 = 4225 heights.
            var side = hmap.m_width + 1;
            return hmap.m_heights.Count == side * side;
        }

        // Height at a point; false and 0.0f outside the map or before its grid is built.
        internal static bool TryGetHeight(Heightmap hmap, Vector3 position, out float height)
        {
            Vector3 unused;
            return Sample(hmap, hmap.transform.position, position, out height, out unused, false);
        }

        internal static bool TryGetHeight(Heightmap hmap, Vector3 origin, Vector3 position, out float height)
        {
            Vector3 unused;
            return Sample(hmap, origin, position, out height, out unused, false);
        }


        // Height and normal at a point. A caller that already holds the heightmap's origin can pass it and skip
        // the transform lookup.
        internal static bool TryGetSurface(Heightmap hmap, Vector3 position, out float height, out Vector3 normal)
        {
            return Sample(hmap, hmap.transform.position, position, out height, out normal, true);
        }

        internal static bool TryGetSurface(Heightmap hmap, Vector3 origin, Vector3 position, out float height,
            out Vector3 normal)
        {
            return Sample(hmap, origin, position, out height, out normal, true);
        }

        // The same sample from a plain height grid, without a Heightmap.
        internal static bool TryGetSurface(float[] heights, int width, float scale, Vector3 origin,
            Vector3 position, out float height, out Vector3 normal)
        {
            normal = Vector3.up;
            int x0, z0;
            float rx, rz;
            if (!Locate(width, scale, origin, position, out x0, out z0, out rx, out rz))
            {
                height = 0.0f;
                return false;
            }

            // Each row holds width + 1 vertices.
            var stride = width + 1;
            Surface(heights[z0 * stride + x0], heights[z0 * stride + x0 + 1], heights[(z0 + 1) * stride + x0],
                heights[(z0 + 1) * stride + x0 + 1], rx, rz, scale, origin.y, true, out height, ref normal);
            return true;
        }

        private static bool Sample(Heightmap hmap, Vector3 origin, Vector3 position, out float height,
            out Vector3 normal, bool wantNormal)
        {
            normal = Vector3.up;
            int x0, z0;
            float rx, rz;
            // Locate runs first, so a point outside the map returns false before the grid is
            // checked.
            if (!Locate(hmap.m_width, hmap.m_scale, origin, position, out x0, out z0, out rx, out rz)
                || !IsBuilt(hmap))
            {
                // Outside the map or not yet built: no height and an up normal.
                height = 0.0f;
                return false;
            }

            Surface(hmap.GetHeight(x0, z0), hmap.GetHeight(x0 + 1, z0), hmap.GetHeight(x0, z0 + 1),
                hmap.GetHeight(x0 + 1, z0 + 1), rx, rz, hmap.m_scale, origin.y, wantNormal, out height, ref normal);
            return true;
        }

        private static bool Locate(int width, float scale, Vector3 origin, Vector3 position, out int x0,
            out int z0, out float rx, out float rz)
        {
            // The grid is centred on origin. For example, width 64 and scale 1 put a point 10 east
            // of origin at fx = 42.
            var fx = (position.x - origin.x) / scale + width * 0.5f;
            var fz = (position.z - origin.z) / scale + width * 0.5f;
            if (fx < 0.0f || fx > width || fz < 0.0f || fz > width)
            {
                x0 = z0 = 0;
                rx = rz = 0.0f;
                return false;
            }

            // A point on the far edge (fx == width) uses the last cell with rx = 1, so x0 + 1
            // stays in the grid.
            x0 = Mathf.Min((int) fx, width - 1);
            z0 = Mathf.Min((int) fz, width - 1);
            rx = fx - x0;
            rz = fz - z0;
            return true;
        }

        private static void Surface(float h00, float h10, float h01, float h11, float rx, float rz, float scale,
            float originY, bool wantNormal, out float height, ref Vector3 normal)
        {
            // The cell is split along its diagonal into two triangles, and the height is the plane
            // through the triangle holding the point. For example, h00 = 0, h10 = 1, h01 = 0 with
            // rx 0.5 and rz 0.2 gives 0.5 above originY.
            if (rx + rz <= 1.0f)
            {
                height = h00 + (h10 - h00) * rx + (h01 - h00) * rz + originY;
                // The normal comes from the triangle's edge rises, with scale as the run, so flat
                // cells give exactly up.
                if (wantNormal) normal = new Vector3(h00 - h10, scale, h00 - h01).normalized;
            }
            else
            {
                // The upper triangle is measured from h11 using the distances back from the far
                // corner.
                height = h11 + (h01 - h11) * (1.0f - rx) + (h10 - h11) * (1.0f - rz) + originY;
                if (wantNormal) normal = new Vector3(h01 - h11, scale, h10 - h11).normalized;
            }
        }
    }
}
