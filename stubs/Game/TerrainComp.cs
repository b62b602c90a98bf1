// Stand-in for the game's TerrainComp class: a zone's terrain compiler, holding the edits made to
// the zone's heightmap, with its operation count kept in its ZDO.
using System.Collections.Generic;
using UnityEngine;

public partial class TerrainComp : MonoBehaviour
{
    public static readonly int s_operationsKey = "TCOperations".GetStableHashCode();

    public static List<TerrainComp> s_instances = new List<TerrainComp>();
    // Compilers found sharing a zone when they woke.
    public static List<TerrainComp> s_duplicateInstances = new List<TerrainComp>();

    public ZNetView m_nview;
    public Heightmap m_hmap;
    public bool m_initialized;
    public int m_operations;
    // A height change per vertex of the zone's heightmap grid.
    public float[] m_levelDelta;

    // A compiler that wakes before its zone's heightmap exists stays unloaded and unlisted.
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (m_hmap == null) return;
        TerrainComp other = FindTerrainCompiler(transform.position);
        if (other != null)
        {
            if (!s_duplicateInstances.Contains(other)) s_duplicateInstances.Add(other);
            s_duplicateInstances.Add(this);
        }
        s_instances.Add(this);
        Load();
        TryCleanInvalidTCs();
    }

    public void Load()
    {
        int side = m_hmap.m_width + 1;
        m_levelDelta = new float[side * side];
        m_operations = m_nview.GetZDO().GetInt(s_operationsKey);
        m_initialized = true;
    }

    public void Save() => m_nview.GetZDO().Set(s_operationsKey, m_operations);

    // Another compiler whose square reaches this one's (one zone or less away) is taken for a
    // stale copy, and the first found is destroyed with its edits: a duplicate in the same zone,
    // but also the compiler of a neighbouring zone.
    private void TryCleanInvalidTCs()
    {
        Vector3 position = transform.position;
        foreach (TerrainComp other in s_instances)
        {
            if (other == null || other == this) continue;
            Vector3 offset = other.transform.position - position;
            if (Mathf.Abs(offset.x) <= ZoneSystem.c_ZoneSize && Mathf.Abs(offset.z) <= ZoneSystem.c_ZoneSize)
            {
                ZNetScene.instance.Destroy(other.gameObject);
                s_instances.Remove(other);
                return;
            }
        }
    }

    // The first live compiler in the point's zone.
    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        List<TerrainComp> all = FindAllTerrainCompilers(point);
        return all.Count > 0 ? all[0] : null;
    }

    public static List<TerrainComp> FindAllTerrainCompilers(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        List<TerrainComp> found = new List<TerrainComp>();
        foreach (TerrainComp compiler in s_instances)
        {
            if (compiler != null && ZoneSystem.GetZone(compiler.transform.position) == zone) found.Add(compiler);
        }
        return found;
    }

    // Levels the vertices within the radius to the operation's height: each vertex's delta grows
    // by what takes the map's current height there to it.
    public void InternalDoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        float target = pos.y + modifier.m_levelOffset - m_hmap.transform.position.y;
        int width = m_hmap.m_width;
        Vector3 centre = m_hmap.transform.position;
        for (int z = 0; z <= width; z++)
        {
            for (int x = 0; x <= width; x++)
            {
                float dx = centre.x + (x - width * 0.5f) * m_hmap.m_scale - pos.x;
                float dz = centre.z + (z - width * 0.5f) * m_hmap.m_scale - pos.z;
                if (dx * dx + dz * dz > modifier.m_levelRadius * modifier.m_levelRadius) continue;
                int vertex = z * (width + 1) + x;
                m_levelDelta[vertex] += target - m_hmap.m_heights[vertex];
            }
        }
        m_operations++;
    }

    public void ApplyToHeights(List<float> heights)
    {
        for (int i = 0; i < heights.Count && i < m_levelDelta.Length; i++) heights[i] += m_levelDelta[i];
    }
}
