using UnityEngine;

namespace ValheimCommunityPatch.Patches.Terrain;

// A saved terrain compiler that spawned before its zone's heightmap found no map when it woke, so
// it never loaded its edits nor joined the compiler list. Recover finishes that start once the
// map is there.
internal static class TerrainCompNullHmapPatch
{
    internal static void Recover(TerrainComp terrainComp)
    {
        Heightmap hmap = Heightmap.FindHeightmap(terrainComp.transform.position);
        // Still no map: the next edit that reaches the zone tries again.
        if (hmap == null)
        {
            return;
        }

        terrainComp.m_hmap = hmap;
        terrainComp.Load();
        if (!TerrainComp.s_instances.Contains(terrainComp))
        {
            TerrainComp.s_instances.Add(terrainComp);
        }

        // The map was built without this compiler's edits.
        hmap.Poke(true, false);
    }
}
