// Stand-in for the game's Heightmap class: a zone's height grid, built from the generated ground
// (flat in this stand-in) plus the edits of the zone's terrain compiler.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    // What kind of rebuild the last poke asked for.
    public enum RegenRequest
    {
        None,
        Now,
        LateUpdate
    }

    public static List<Heightmap> s_heightmaps = new List<Heightmap>();

    // Vertices per side minus one; width * scale is one zone (64 m).
    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    public GameObject m_terrainCompilerPrefab;

    // (width + 1)^2 heights, row by row (z), relative to the map's centre, once built.
    public List<float> m_heights = new List<float>();

    // Pokes waiting for the next LateUpdate.
    public int m_doLateUpdate;
    public RegenRequest m_regenRequest;

    public bool IsDistantLod => m_isDistantLod;

    public void Awake()
    {
        s_heightmaps.Add(this);
    }

    public void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    // The first map whose square holds the point (edges included).
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hmap in s_heightmaps)
        {
            if (hmap == null) continue;
            Vector3 centre = hmap.transform.position;
            float half = hmap.m_width * hmap.m_scale * 0.5f;
            if (Mathf.Abs(point.x - centre.x) <= half && Mathf.Abs(point.z - centre.z) <= half) return hmap;
        }
        return null;
    }

    public float GetHeight(int x, int z) => m_heights[z * (m_width + 1) + x];

    // A delayed poke rebuilds at the next LateUpdate, any other at once. The second flag is not
    // used by this stand-in.
    public void Poke(bool delayed, bool force)
    {
        if (delayed)
        {
            m_doLateUpdate++;
            m_regenRequest = RegenRequest.LateUpdate;
            return;
        }
        m_regenRequest = RegenRequest.Now;
        Regenerate();
    }

    public void LateUpdate()
    {
        if (m_doLateUpdate == 0) return;
        m_doLateUpdate = 0;
        m_regenRequest = RegenRequest.None;
        Regenerate();
    }

    // The generated ground, then the edits on top.
    public void Regenerate()
    {
        int side = m_width + 1;
        m_heights.Clear();
        for (int i = 0; i < side * side; i++) m_heights.Add(0f);
        ApplyModifiers();
    }

    // Adds the zone compiler's edits to the generated heights.
    public void ApplyModifiers()
    {
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (compiler != null && compiler.m_initialized)
        {
            compiler.ApplyToHeights(m_heights);
        }
    }

    // The zone's compiler, or a new one from the prefab when the zone has none yet.
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (compiler != null) return compiler;
        return Instantiate(m_terrainCompilerPrefab, transform.position, Quaternion.identity).GetComponent<TerrainComp>();
    }
}
