// Stand-in for the game's ClutterSystem class: grass built in square patches around the view, only the members the plugin calls.
using System.Collections.Generic;
using UnityEngine;

public partial class ClutterSystem : MonoBehaviour
{
    public enum Quality { Low, Med, High, VeryHigh }

    // One kind of clutter and where it may grow.
    public partial class Clutter
    {
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public bool m_instanced = true;
        public GameObject m_prefab;
        public int m_amount = 80;
        public bool m_onUncleared = true;
        public bool m_onCleared;
        public float m_minVegetation;
        public float m_maxVegetation;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public float m_maxTilt = 18f;
        public float m_minTilt;
        public float m_maxAlt = 1000f;
        public float m_minAlt;
        public bool m_snapToWater;
        public bool m_terrainTilt;
        public float m_randomOffset;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
        public float m_fractalScale;
        public float m_fractalOffset;
        public float m_fractalTresholdMin = 0.5f;
        public float m_fractalTresholdMax = 1f;
    }

    // The grass objects of one patch.
    public partial class PatchData
    {
        public Vector3 center;
        public List<GameObject> m_objects = new List<GameObject>();
        public bool m_reset;
    }

    public List<Clutter> m_clutter = new List<Clutter>();
    public Quality m_quality = Quality.High;
    public float m_amountScale = 1f;
    public float m_waterLevel = 30f;
    public float m_distance = 40f;
    public float m_grassPatchSize = 10f;
    public bool m_menuHack;
    public GameObject m_grassRoot;
    public Dictionary<Vector2Int, PatchData> m_patches = new Dictionary<Vector2Int, PatchData>();

    // Where the camera is; whoever drives the game sets it.
    public Vector3 m_viewPoint;

    private void Awake()
    {
        m_grassRoot = new GameObject("grassroot");
        m_grassRoot.transform.SetParent(transform);
    }

    // Builds the patches in reach of the view that are missing or due for a rebuild, and frees those out of reach.
    public void LateUpdate()
    {
        int reach = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        Vector2Int at = new Vector2Int(Mathf.FloorToInt(m_viewPoint.x / m_grassPatchSize + 0.5f), Mathf.FloorToInt(m_viewPoint.z / m_grassPatchSize + 0.5f));
        for (int y = at.y - reach; y <= at.y + reach; y++)
        {
            for (int x = at.x - reach; x <= at.x + reach; x++)
            {
                Vector2Int id = new Vector2Int(x, y);
                if (FlatDistance(GetVegPatchCenter(id), m_viewPoint) > m_distance) continue;
                m_patches.TryGetValue(id, out PatchData old);
                if (old != null && !old.m_reset) continue;
                // The old patch stays in place while its successor is built, then is freed.
                PatchData made = GenerateVegPatch(id, m_grassPatchSize);
                if (old != null) FreePatch(old);
                if (made != null) m_patches[id] = made;
                else m_patches.Remove(id);
            }
        }

        foreach (Vector2Int id in new List<Vector2Int>(m_patches.Keys))
        {
            if (FlatDistance(m_patches[id].center, m_viewPoint) <= m_distance + m_grassPatchSize) continue;
            FreePatch(m_patches[id]);
            m_patches.Remove(id);
        }
    }

    public void OnDestroy()
    {
        foreach (PatchData patch in m_patches.Values) FreePatch(patch);
        m_patches.Clear();
    }

    // Marks the patches whose centre lies within radius of the point for a rebuild on the next LateUpdate.
    public void ResetGrass(Vector3 center, float radius)
    {
        foreach (PatchData patch in m_patches.Values)
        {
            if (FlatDistance(patch.center, center) <= radius) patch.m_reset = true;
        }
    }

    public Vector3 GetVegPatchCenter(Vector2Int patchID)
    {
        return new Vector3(patchID.x * m_grassPatchSize, 0f, patchID.y * m_grassPatchSize);
    }

    // The biomes under the patch's centre and corners.
    public Heightmap.Biome GetPatchBiomes(Vector3 center, float halfSize)
    {
        Heightmap.Biome biomes = Heightmap.Biome.None;
        Vector3[] points =
        {
            center, center + new Vector3(-halfSize, 0f, -halfSize), center + new Vector3(halfSize, 0f, -halfSize),
            center + new Vector3(-halfSize, 0f, halfSize), center + new Vector3(halfSize, 0f, halfSize)
        };
        foreach (Vector3 point in points)
        {
            Heightmap hmap = Heightmap.FindHeightmap(point);
            if (hmap != null) biomes |= hmap.GetBiome(point, 0.02f, false);
        }
        return biomes;
    }

    public PatchData AllocatePatch()
    {
        // This stub always makes a new, empty PatchData, while the game hands back a freed patch
        // from its pool when one is there.
        return new PatchData();
    }

    /// <summary>
    /// This destroys the patch's objects, but unlike the game it does not keep the emptied patch in
    /// a pool for AllocatePatch to reuse.
    /// </summary>
    public void FreePatch(PatchData patch)
    {
        foreach (GameObject obj in patch.m_objects)
        {
            if (obj != null) Object.Destroy(obj);
        }
        patch.m_objects.Clear();
    }

    // The game's build: every enabled clutter type scatters its amount of attempts over the patch with the engine's
    // Random seeded per patch and type, keeps those the ground allows, and adds them to one instance renderer per type.
    public PatchData GenerateVegPatch(Vector2Int patchID, float size)
    {
        Vector3 center = GetVegPatchCenter(patchID);
        float half = size / 2f;
        Heightmap.Biome patchBiomes = GetPatchBiomes(center, half);
        if (patchBiomes == Heightmap.Biome.None) return null;

        PatchData patch = AllocatePatch();
        patch.center = center;
        float lodCap = m_distance - m_grassPatchSize / 2f;
        for (int index = 0; index < m_clutter.Count; index++)
        {
            Clutter clutter = m_clutter[index];
            if (!clutter.m_enabled || (patchBiomes & clutter.m_biome) == 0) continue;
            InstanceRenderer renderer = null;
            Random.InitState(patchID.x * (patchID.y * 1374) + index * 9321);
            Vector3 fractalOffset = new Vector3(clutter.m_fractalOffset, 0f, 0f);
            float maxY = Mathf.Cos(0.017453292f * clutter.m_maxTilt);
            float minY = Mathf.Cos(0.017453292f * clutter.m_minTilt);
            int amount = m_quality == Quality.Med ? clutter.m_amount / 4 : m_quality == Quality.High ? clutter.m_amount / 2 : clutter.m_amount;
            amount = (int)(amount * m_amountScale);
            for (int attempt = 0; attempt < amount; attempt++)
            {
                Vector3 p = new Vector3(Random.Range(center.x - half, center.x + half), 0f, Random.Range(center.z - half, center.z + half));
                float yaw = Random.Range(0, 360);
                if (clutter.m_inForest)
                {
                    float forest = WorldGenerator.GetForestFactor(p);
                    if (forest < clutter.m_forestTresholdMin || forest > clutter.m_forestTresholdMax) continue;
                }
                if (clutter.m_fractalScale > 0f)
                {
                    float n = Utils.Fbm(p * 0.01f * clutter.m_fractalScale + fractalOffset, 3, 1.6f, 0.7f);
                    if (n < clutter.m_fractalTresholdMin || n > clutter.m_fractalTresholdMax) continue;
                }
                if (!GetGroundInfo(p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome)) continue;
                if ((clutter.m_biome & biome) == 0) continue;
                float altitude = point.y - m_waterLevel;
                if (altitude < clutter.m_minAlt || altitude > clutter.m_maxAlt) continue;
                if (normal.y < maxY || normal.y > minY) continue;
                if (clutter.m_minOceanDepth != clutter.m_maxOceanDepth)
                {
                    float depth = hmap.GetOceanDepth(p);
                    if (depth < clutter.m_minOceanDepth || depth > clutter.m_maxOceanDepth) continue;
                }
                if (clutter.m_minVegetation != clutter.m_maxVegetation)
                {
                    float vegetation = hmap.GetVegetationMask(point);
                    if (vegetation > clutter.m_maxVegetation || vegetation < clutter.m_minVegetation) continue;
                }
                if (!clutter.m_onCleared || !clutter.m_onUncleared)
                {
                    bool cleared = hmap.IsCleared(point);
                    if (clutter.m_onCleared && !cleared) continue;
                    if (clutter.m_onUncleared && cleared) continue;
                }
                if (clutter.m_snapToWater) point.y = m_waterLevel;
                if (clutter.m_randomOffset != 0f) point.y += Random.Range(-clutter.m_randomOffset, clutter.m_randomOffset);
                Quaternion rotation = clutter.m_terrainTilt ? Quaternion.AngleAxis(yaw, normal) : Quaternion.Euler(0f, yaw, 0f);
                if (clutter.m_instanced)
                {
                    if (renderer == null)
                    {
                        GameObject grass = Object.Instantiate(clutter.m_prefab, center, Quaternion.identity, m_grassRoot.transform);
                        renderer = grass.GetComponent<InstanceRenderer>();
                        if (renderer.m_lodMaxDistance > lodCap) renderer.m_lodMaxDistance = lodCap;
                        patch.m_objects.Add(grass);
                    }
                    renderer.AddInstance(point, rotation, Random.Range(clutter.m_scaleMin, clutter.m_scaleMax));
                }
                else
                {
                    GameObject spawned = Object.Instantiate(clutter.m_prefab, point, rotation, m_grassRoot.transform);
                    spawned.transform.localScale = Vector3.one * Random.Range(clutter.m_scaleMin, clutter.m_scaleMax);
                    patch.m_objects.Add(spawned);
                }
            }
        }
        return patch;
    }

    // The game's ground raycast: a ray cast straight down from 500 above the point, over 1000, onto the terrain's
    // triangles. Heights and normals come from the hit, not from the heightmap's own sampling.
    public bool GetGroundInfo(Vector3 p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome)
    {
        hmap = Heightmap.FindHeightmap(p);
        if (hmap != null && RaycastTerrain(hmap, p + Vector3.up * 500f, 1000f, out point, out normal))
        {
            biome = hmap.GetBiome(point, 0.02f, false);
            return true;
        }
        point = p;
        normal = Vector3.up;
        hmap = null;
        biome = Heightmap.Biome.Meadows;
        return false;
    }

    /// <summary>
    /// This stands in for the game's physics raycast. Only the heightmap found under the point is
    /// tested, and only the one triangle of its grid cell that lies under the ray. Nothing is hit
    /// off the grid's edge, or while the height list is not yet complete.
    /// </summary>
    private static bool RaycastTerrain(Heightmap hmap, Vector3 from, float length, out Vector3 hit, out Vector3 normal)
    {
        hit = from;
        normal = Vector3.up;
        Vector3 origin = hmap.transform.position;
        float fx = (from.x - origin.x) / hmap.m_scale + hmap.m_width * 0.5f;
        float fz = (from.z - origin.z) / hmap.m_scale + hmap.m_width * 0.5f;
        if (fx < 0f || fz < 0f || fx > hmap.m_width || fz > hmap.m_width || !GridBuilt(hmap)) return false;
        int x = Mathf.Min((int)fx, hmap.m_width - 1);
        int z = Mathf.Min((int)fz, hmap.m_width - 1);
        Vector3 a = Corner(hmap, origin, x, z), b = Corner(hmap, origin, x + 1, z), c = Corner(hmap, origin, x, z + 1), d = Corner(hmap, origin, x + 1, z + 1);
        // The cell's two triangles meet on the diagonal from (x+1, z) to (x, z+1).
        bool lower = fx - x + (fz - z) <= 1f;
        Vector3 v0 = lower ? a : d;
        normal = (lower ? Vector3.Cross(c - a, b - a) : Vector3.Cross(b - d, c - d)).normalized;
        float along = Vector3.Dot(v0 - from, normal) / Vector3.Dot(Vector3.down, normal);
        if (along < 0f || along > length) return false;
        hit = from + Vector3.down * along;
        return true;
    }

    private static bool GridBuilt(Heightmap hmap)
    {
        return hmap.m_heights.Count == (hmap.m_width + 1) * (hmap.m_width + 1);
    }

    private static Vector3 Corner(Heightmap hmap, Vector3 origin, int x, int z)
    {
        return new Vector3(origin.x + (x - hmap.m_width * 0.5f) * hmap.m_scale, origin.y + hmap.GetHeight(x, z), origin.z + (z - hmap.m_width * 0.5f) * hmap.m_scale);
    }

    private static float FlatDistance(Vector3 a, Vector3 b)
    {
        return new Vector2(a.x - b.x, a.z - b.z).magnitude;
    }
}
