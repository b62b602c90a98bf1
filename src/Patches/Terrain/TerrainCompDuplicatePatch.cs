/*
 * Harmony patches that deal with more than one terrain compiler existing in the same zone. Before
 * a heightmap gets or creates its compiler, a prefix looks in that zone's saved ZDO data. It
 * spawns any saved compiler that is not yet loaded, or recovers one that is loaded but not
 * initialized. It then moves the compiler with the most operations to the front of
 * TerrainComp.s_instances. A prefix on TryCleanInvalidTCs replaces the original cleanup. In each
 * zone it keeps the duplicate with the most operations and destroys the rest. Both patches are
 * gated by the toggle bound in BindConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Logger = ValheimCommunityPatch.Logger;

namespace ValheimCommunityPatch.Patches.Terrain;

[HarmonyPatch(typeof(TerrainComp))]
[PatchSide(Side.Both)]
[ModDisableable]
internal static class TerrainCompDuplicatePatch
{
    internal static FixToggle Enabled = null!;

    internal static void BindConfig()
    {
        Enabled = ValConfig.BindFixToggle(
             typeof(TerrainCompDuplicatePatch),
             "Fixes - Terrain",
             "Fix Terrain Compiler Duplicates",
             true,
             "Keeps terrain edits made just after arriving in a zone, and stops a spare terrain compiler's cleanup wiping a neighbouring zone's edits, both of which cracked the ground along zone borders.",
             false);
    }

    [HarmonyPrefix]
    [HarmonyPatch("TryCleanInvalidTCs")]
    private static bool TryCleanInvalidTCsPrefix(TerrainComp __instance)
    {
        // When the toggle is off or not yet bound, returning true lets the game's own cleanup run
        // unchanged.
        if (Enabled == null || !Enabled.Value)
        {
            return true;
        }

        var duplicates = TerrainComp.s_duplicateInstances;
        // While enabled, the original never runs. An instance that is not a recorded duplicate
        // does nothing, and a recorded one handles the duplicates of every zone in a single pass.
        if (duplicates.Count == 0 || !duplicates.Contains(__instance))
        {
            return false;
        }

        foreach (IGrouping<Vector2s, TerrainComp> zoneGroup in duplicates
            .Where(tc => tc != null)
            .GroupBy(tc => ZoneSystem.GetZone(tc.transform.position)))
        {
            // Sorted ascending, so the last entry has the most operations. Counts 3, 0, 12 sort to
            // 0, 3, 12, and the 12 is kept. On ties the stable sort keeps the later one in set
            // order.
            List<TerrainComp> zoneCompilers = zoneGroup.OrderBy(tc => tc.m_operations).ToList();
            if (zoneCompilers.Count < 2)
            {
                continue;
            }

            TerrainComp keptCompiler = zoneCompilers[zoneCompilers.Count - 1];
            // Spares is a shared static buffer, cleared before and after each zone so that no
            // entries carry over between zones.
            Spares.Clear();
            Spares.AddRange(zoneCompilers.Take(zoneCompilers.Count - 1));

            foreach (TerrainComp spare in Spares)
            {
                // An unowned spare is claimed by this peer before the destroy call.
                if (spare.m_nview != null && spare.m_nview.IsValid() && !spare.m_nview.HasOwner())
                {
                    spare.m_nview.ClaimOwnership();
                }

                // Read before Destroy so the log can still report the removed compiler's count.
                int operations = spare.m_operations;
                ZNetScene.instance.Destroy(spare.gameObject);
                // Also dropped from s_instances so that list no longer holds the destroyed
                // compiler.
                TerrainComp.s_instances.Remove(spare);

                ZLog.LogWarning($"Removed duplicate terrain compiler with {operations} operations performed on it " +
                    $"(zone {zoneGroup.Key.x},{zoneGroup.Key.y}; kept the one with {keptCompiler.m_operations}).");
            }

            Spares.Clear();

            if (keptCompiler.m_hmap != null)
            {
                keptCompiler.m_hmap.Poke(false, false);
            }
        }

        // Emptying the set sends later calls to the early return until new duplicates are
        // recorded.
        duplicates.Clear();
        return false;
    }

    private static readonly List<TerrainComp> Spares = new List<TerrainComp>();

    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.GetAndCreateTerrainCompiler))]
    private static class SpawnSavedCompilerHook
    {
        [HarmonyPrefix]
        private static void Prefix(Heightmap __instance)
        {
            if (Enabled == null || !Enabled.Value)
            {
                return;
            }

            // Distant LOD heightmaps, and heightmaps with no compiler prefab, are left to the
            // original method.
            if (__instance == null || __instance.IsDistantLod || __instance.m_terrainCompilerPrefab == null)
            {
                return;
            }
            if (ZNetScene.instance == null || ZDOMan.instance == null)
            {
                return;
            }

            Vector3 position = __instance.transform.position;
            // A compiler already registered at this position means nothing is spawned or
            // reordered.
            if (TerrainComp.FindTerrainCompiler(position) != null)
            {
                return;
            }

            Saved.Clear();
            if (!FindSavedCompilers(__instance, Saved))
            {
                return;
            }

            Vector2s zone = ZoneSystem.GetZone(position);
            // A saved compiler with no instance is created now. One that exists but is not
            // initialized is handed to TerrainCompNullHmapPatch.Recover.
            foreach (ZDO compiler in Saved)
            {
                ZNetView view = ZNetScene.instance.FindInstance(compiler);
                if (view == null)
                {
                    ZNetScene.instance.CreateObject(compiler);
                    Logger.LogDebug($"Spawned the saved terrain compiler of zone {zone.x},{zone.y} early for an edit that reached it first.");
                    continue;
                }

                if (view.TryGetComponent(out TerrainComp terrainComp) && !terrainComp.m_initialized)
                {
                    TerrainCompNullHmapPatch.Recover(terrainComp);
                }
            }
            Saved.Clear();

            List<TerrainComp> compilers = TerrainComp.FindAllTerrainCompilers(position);
            if (compilers.Count == 0)
            {
                return;
            }

            // Picks the compiler with the most operations, and the first listed on ties. Moving it
            // to index 0 places it ahead of the others in s_instances order.
            TerrainComp chosen = compilers.OrderByDescending(tc => tc.m_operations).First();
            if (compilers.Count > 1)
            {
                TerrainComp.s_instances.Remove(chosen);
                TerrainComp.s_instances.Insert(0, chosen);
            }

            if (chosen.m_nview != null && chosen.m_nview.IsValid() && !chosen.m_nview.HasOwner())
            {
                chosen.m_nview.ClaimOwnership();
            }
        }

        private static readonly List<ZDO> Saved = new List<ZDO>();
    }

    /// <summary>
    /// Scans the ZDO sector of the heightmap's zone for objects whose prefab hash matches the
    /// compiler prefab and whose position falls in that same zone. With a null list it returns true
    /// at the first match. Otherwise it adds every match and returns whether any was found.
    /// </summary>
    internal static bool FindSavedCompilers(Heightmap hmap, List<ZDO> saved)
    {
        if (hmap.m_terrainCompilerPrefab == null || ZDOMan.instance == null)
        {
            return false;
        }

        string compilerName = hmap.m_terrainCompilerPrefab.name;
        // The hash is cached by prefab name, so GetStableHashCode runs again only when the name
        // changes.
        if (compilerName != s_compilerName)
        {
            s_compilerName = compilerName;
            s_compilerHash = compilerName.GetStableHashCode();
        }

        Vector2s zone = ZoneSystem.GetZone(hmap.transform.position);
        uint sector = ZoneSystem.SectorToIndex(zone).Sector;
        List<ZDO>[] objectsBySector = ZDOMan.instance.m_objectsBySector;
        // A missing sector table, an out-of-range index or an empty slot counts as no saved
        // compiler.
        if (objectsBySector == null || sector >= objectsBySector.Length || objectsBySector[sector] == null)
        {
            return false;
        }

        bool any = false;
        foreach (ZDO zdo in objectsBySector[sector])
        {
            if (zdo == null || zdo.GetPrefab() != s_compilerHash || ZoneSystem.GetZone(zdo.GetPosition()) != zone)
            {
                continue;
            }

            if (saved == null)
            {
                return true;
            }

            saved.Add(zdo);
            any = true;
        }

        return any;
    }

    private static string s_compilerName = null!;
    private static int s_compilerHash;
}
