/*
 * Closes height cracks where square heightmaps of equal width and scale meet. After a map applies
 * its terrain modifiers, its raw border heights are stored in Built. Each border vertex it shares
 * with a found neighbour is then set to the mean of every map's raw value at that point. Because
 * each side averages the same raw values, both arrive at one height, and neighbours still drawn
 * more than a tolerance apart are poked to rebuild. A nested second level lets a map whose border
 * changed recompile a neighbour with a pending late update, and TerrainComp operations briefly see
 * the raw borders, which are restored afterwards.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Terrain
{
    /// <summary>
    /// Makes neighbouring heightmaps meet at one height by editing the visitor's copy.
    /// </summary>
    [PatchSide(Side.Both)]
    [ModDisableable]
    [HarmonyPatch]
    internal static class HeightSeamReconcilePatch
    {
        /// <summary>
        /// Null until BindConfig runs; the modifier postfix and the operation prefix do nothing
        /// while it is null or off.
        /// </summary>
        internal static FixToggle Enabled;

        /// <summary>
        /// Largest gap between a neighbour's current height at a shared point and the reconciled
        /// result that does not poke that neighbour: 0.0005 apart is left alone, 0.002 apart is
        /// rebuilt.
        /// </summary>
        private const float RebuildTolerance = 0.001f;

        /// <summary>
        /// Index maps between the full (width+1)² vertex grid and the compact list of border
        /// vertices; interior vertices map to -1, and both tables belong to s_tableWidth, where -1
        /// means no tables exist yet.
        /// </summary>
        private static int[] s_slotOfVertex;
        private static int[] s_vertexOfSlot;
        private static int s_tableWidth = -1;

        /// <summary>
        /// Raw border heights per heightmap instance ID, in slot order, captured after modifiers
        /// but before reconciling; neighbours average these rather than each other's edited
        /// heights, so both sides compute the same value.
        /// </summary>
        private static readonly Dictionary<int, float[]> Built = new Dictionary<int, float[]>();

        // Per pass: neighbours, their border heights and the maps to rebuild.
        private static readonly Heightmap[][] NeighbourAt = { new Heightmap[9], new Heightmap[9] };
        /// <summary>
        /// Index 0 serves an outer pass and index 1 a pass nested through RebuildQueuedAcrossSeam,
        /// so the nested call leaves the outer scratch intact; each inner array has nine cells
        /// indexed (dz+1)*3+dx+1, and centre cell 4 is unused.
        /// </summary>
        private static readonly float[][][] BuiltAt = { new float[9][], new float[9][] };
        private static readonly List<Heightmap>[] ToRebuildAt =
            { new List<Heightmap>(), new List<Heightmap>() };
        /// <summary>
        /// Level-0 copy of this map's border from its previous build, compared with the fresh one
        /// to find which shared edges changed.
        /// </summary>
        private static float[] s_previous = new float[0];

        // A patching re-entry can reach the visitor; it must not change it again.
        private static readonly List<Heightmap> InPass = new List<Heightmap>(2);
        /// <summary>
        /// Current nesting depth; the postfix does nothing at depth 2 or more.
        /// </summary>
        private static int s_level;

        /// <summary>
        /// Binds the patch config entry. Call once from Plugin.Awake.
        /// </summary>
        internal static void BindConfig()
        {
            Enabled = ValConfig.BindFixToggle(
                typeof(HeightSeamReconcilePatch),
                "Fixes - Terrain",
                "Fix Terrain Height Seams",
                true,
                "Makes the ground on both sides of a zone border meet at the same height, "
                + "closing cracks along the 64 m zone line; the saved terrain is not changed.",
                false);
            // Toggling re-pokes every non-distant heightmap, so averaged borders appear or
            // disappear without waiting for the next terrain edit.
            Enabled.SettingChanged += delegate
            {
                foreach (var hmap in Heightmap.GetAllHeightmaps())
                {
                    if (hmap != null && !hmap.IsDistantLod)
                    {
                        hmap.Poke(true, false);
                    }
                }
            };
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.ApplyModifiers))]
        private static void ApplyModifiersPostfix(Heightmap __instance)
        {
            if (Enabled == null || !Enabled.Value)
            {
                return;
            }

            // TerrainLod copies this list for distant terrain; it neither edits nor needs the pass.
            if (__instance.IsDistantLod || s_level >= NeighbourAt.Length)
            {
                return;
            }

            var heights = __instance.m_heights;
            var width = __instance.m_width;
            var side = width + 1;
            // Only a square grid of exactly (width+1)² heights is handled; anything else is left
            // untouched.
            if (width < 1 || heights == null || heights.Count != side * side)
            {
                return;
            }

            // A new width rebuilds the tables and clears Built, so no border stored under the old
            // slot layout is read with the new one.
            EnsureTables(width);
            var count = s_vertexOfSlot.Length;
            var id = __instance.GetInstanceID();

            // A map with no compiler found at its position, for which FindSavedCompilers reports
            // true, is removed from Built and left as is, so its neighbours treat it as absent.
            if (TerrainComp.FindTerrainCompiler(__instance.transform.position) == null
                && TerrainCompDuplicatePatch.FindSavedCompilers(__instance, null))
            {
                Built.Remove(id);
                return;
            }

            // Only a stored array of the current length counts as a previous build whose border
            // can be compared.
            var regenerated = Built.TryGetValue(id, out var built) && built.Length == count;
            if (!regenerated)
            {
                built = new float[count];
                Built[id] = built;
            }
            else if (s_level == 0)
            {
                if (s_previous.Length != count)
                {
                    s_previous = new float[count];
                }
                // Saved only at level 0, because RebuildQueuedAcrossSeam is only called at that
                // level.
                Array.Copy(built, s_previous, count);
            }

            // Captures the raw border before Reconcile writes into m_heights.
            for (var i = 0; i < count; i++)
            {
                built[i] = heights[s_vertexOfSlot[i]];
            }

            var neighbours = NeighbourAt[s_level];
            var borders = BuiltAt[s_level];
            var toRebuild = ToRebuildAt[s_level];

            // Registered so that nested passes neither poke this map nor recompile it while it is
            // being edited.
            InPass.Add(__instance);
            try
            {
                if (FindNeighbours(__instance, neighbours, borders))
                {
                    // That neighbour is compiled at level 1, reading this level's heights.
                    if (regenerated && s_level == 0)
                    {
                        RebuildQueuedAcrossSeam(__instance, built, neighbours);
                    }
                    Reconcile(__instance, built, neighbours, borders, toRebuild);
                }
            }
            finally
            {
                // Cleanup runs even if reconciling throws, so the next pass at this level starts
                // with empty scratch arrays.
                RemoveRef(InPass, __instance);
                Array.Clear(neighbours, 0, neighbours.Length);
                Array.Clear(borders, 0, borders.Length);
                toRebuild.Clear();
            }
        }

        /// <summary>
        /// Compares by reference, bypassing Unity's overloaded equality on components.
        /// </summary>
        private static bool HasRef(List<Heightmap> list, Heightmap h)
        {
            for (var i = 0; i < list.Count; ++i)
            {
                if (ReferenceEquals(list[i], h))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes only the last matching entry, so an earlier entry for the same map pushed by an
        /// outer pass survives.
        /// </summary>
        private static void RemoveRef(List<Heightmap> list, Heightmap h)
        {
            for (var i = list.Count - 1; i >= 0; --i)
            {
                if (ReferenceEquals(list[i], h))
                {
                    list.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Sets each border vertex of hmap to the mean of its own raw height and the raw heights of
        /// the found neighbours sharing that point. It then pokes the neighbours whose current
        /// height there still differs from the result.
        /// </summary>
        private static void Reconcile(
            Heightmap hmap, float[] built, Heightmap[] neighbours, float[][] borders, List<Heightmap> toRebuild)
        {
            var heights = hmap.m_heights;
            var width = hmap.m_width;
            var side = width + 1;
            var count = s_vertexOfSlot.Length;
            toRebuild.Clear();

            for (var i = 0; i < count; ++i)
            {
                var vertex = s_vertexOfSlot[i];
                var vx = vertex % side;
                var vz = vertex / side;
                var own = built[i];

                var sum = 0f;
                var min = own;
                var max = own;
                var n = 0;
                // Only the directions this vertex borders are visited: a vertex with vx = 0 and 0
                // < vz < width gets dx in {-1, 0} with dz = 0, while corner (0, 0) gets four
                // cells, including the diagonal map.
                for (var dz = vz == 0 ? -1 : 0; dz <= (vz == width ? 1 : 0); ++dz)
                {
                    for (var dx = vx == 0 ? -1 : 0; dx <= (vx == width ? 1 : 0); ++dx)
                    {
                        var value = own;
                        if (dx != 0 || dz != 0)
                        {
                            var ni = (dz + 1) * 3 + dx + 1;
                            if (neighbours[ni] == null)
                            {
                                continue;
                            }
                            // Maps the point into the neighbour's grid: with width 4 (side 5),
                            // vertex (0, 2) seen from the left map (dx = -1) is its vertex (4, 2),
                            // index 2*5 + 4 = 14, which is then looked up by slot in its raw
                            // border.
                            value = borders[ni][s_slotOfVertex[(vz - dz * width) * side + vx - dx * width]];
                        }
                        sum += value;
                        ++n;
                        if (value < min)
                        {
                            min = value;
                        }
                        if (value > max)
                        {
                            max = value;
                        }
                    }
                }
                // No neighbour contributed, so this point is shared with nobody and keeps its
                // height as built.
                if (n == 1)
                {
                    continue;
                }
                // Equal values keep own exactly instead of a rounded mean; otherwise own 10 and
                // one neighbour at 12 give 11, and a corner with 10, 12, 12 and 14 gives 12.
                var result = min == max ? own : sum / n;

                heights[vertex] = result;

                // A second walk over the same directions decides which neighbours still draw a
                // different height at this point.
                for (var dz = vz == 0 ? -1 : 0; dz <= (vz == width ? 1 : 0); ++dz)
                {
                    for (var dx = vx == 0 ? -1 : 0; dx <= (vx == width ? 1 : 0); ++dx)
                    {
                        if (dx == 0 && dz == 0)
                        {
                            continue;
                        }
                        var neighbour = neighbours[(dz + 1) * 3 + dx + 1];
                        // Maps already queued, or being edited further up the call chain, are not
                        // poked again.
                        if (neighbour == null || HasRef(toRebuild, neighbour) || HasRef(InPass, neighbour))
                        {
                            continue;
                        }
                        // A late update recompiles the whole map from TerrainOps at the next frame
                        // and would drop this level's write; it keeps its own pending compiler.
                        if (neighbour.m_doLateUpdate != 0 && neighbour.m_regenRequest == Heightmap.RegenRequest.LateUpdate)
                        {
                            continue;
                        }
                        // Uses the same index arithmetic as the raw lookup above, but reads the
                        // neighbour's current drawn heights.
                        if (Mathf.Abs(neighbour.m_heights[(vz - dz * width) * side + vx - dx * width]
                                      - result) > RebuildTolerance)
                        {
                            toRebuild.Add(neighbour);
                        }
                    }
                }
            }

            // Poking waits until every vertex is done, and because toRebuild holds no duplicates,
            // each neighbour is poked at most once per pass.
            for (var i = 0; i < toRebuild.Count; ++i)
            {
                toRebuild[i].Poke(true, false);
            }
        }

        /// <summary>
        /// For each neighbour with a pending late update, checks whether this map's raw border
        /// changed since its previous build along the shared edge (side vertices) or the shared
        /// corner (one vertex). If it did, the neighbour is poked with s_level raised to 1, so a
        /// postfix run inside that call uses the second set of scratch arrays.
        /// </summary>
        private static void RebuildQueuedAcrossSeam(Heightmap hmap, float[] built, Heightmap[] neighbours)
        {
            var width = hmap.m_width;
            var side = width + 1;
            for (var dz = -1; dz <= 1; ++dz)
            {
                for (var dx = -1; dx <= 1; ++dx)
                {
                    if (dx == 0 && dz == 0)
                    {
                        continue;
                    }
                    var neighbour = neighbours[(dz + 1) * 3 + dx + 1];
                    if (neighbour == null || neighbour.m_doLateUpdate == 0 || HasRef(InPass, neighbour))
                    {
                        continue;
                    }

                    var line = dx != 0 && dz != 0 ? 1 : side;
                    var changed = false;
                    for (var l = 0; l < line && !changed; ++l)
                    {
                        // For dx = 1, the edge is x = width with z running from 0 to width; for a
                        // corner, both coordinates are fixed.
                        var x = dx > 0 ? width : dx < 0 ? 0 : l;
                        var z = dz > 0 ? width : dz < 0 ? 0 : l;
                        var slot = s_slotOfVertex[z * side + x];
                        // Exact float comparison; the loop stops at the first changed vertex.
                        changed = built[slot] != s_previous[slot];
                    }
                    if (!changed)
                    {
                        continue;
                    }
                    ++s_level;
                    try
                    {
                        neighbour.Poke(false, false);
                    }
                    finally
                    {
                        // Lowered in finally so an exception from Poke cannot leave the depth
                        // raised for later passes.
                        --s_level;
                    }
                }
            }
        }

        /// <summary>
        /// Holds one operation's swap: the map, the reconciled heights it held (Drawn, indexed by
        /// slot) and the slots that were replaced.
        /// </summary>
        private sealed class Swap
        {
            internal Heightmap Map;
            internal float[] Drawn;
            internal readonly List<int> Moved = new List<int>();
        }

        // Swaps in the built heights while the operation runs; the finalizer restores them even if it throws.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.InternalDoOperation))]
        private static void InternalDoOperationPrefix(TerrainComp __instance, out Swap __state)
        {
            // Stays null when no slot differs, so nothing is allocated and the finalizer has
            // nothing to restore.
            __state = null;
            if (Enabled == null || !Enabled.Value)
            {
                return;
            }

            var hmap = __instance.m_hmap;
            if (hmap == null || !Built.TryGetValue(hmap.GetInstanceID(), out var built))
            {
                return;
            }

            var heights = hmap.m_heights;
            var side = hmap.m_width + 1;
            // The slot tables belong to s_tableWidth, so a map of another width cannot use them.
            if (hmap.m_width != s_tableWidth || heights == null || heights.Count != side * side)
            {
                return;
            }

            for (var i = 0; i < built.Length; ++i)
            {
                var vertex = s_vertexOfSlot[i];
                // Only slots whose drawn height differs from the raw one are swapped and
                // remembered.
                if (heights[vertex] == built[i])
                {
                    continue;
                }
                if (__state == null)
                {
                    __state = new Swap { Map = hmap, Drawn = new float[built.Length] };
                }
                __state.Drawn[i] = heights[vertex];
                __state.Moved.Add(i);
                heights[vertex] = built[i];
            }
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.InternalDoOperation))]
        private static void InternalDoOperationFinalizer(Swap __state)
        {
            if (__state == null || __state.Map == null)
            {
                return;
            }
            // Puts the reconciled height back at each swapped slot after the operation, including
            // when it threw.
            var heights = __state.Map.m_heights;
            foreach (var slot in __state.Moved)
            {
                heights[s_vertexOfSlot[slot]] = __state.Drawn[slot];
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.OnDestroy))]
        private static void OnDestroyPostfix(Heightmap __instance)
        {
            // Keeps Built from growing with destroyed maps and stops neighbours from reading their
            // borders.
            Built.Remove(__instance.GetInstanceID());
        }

        private static bool FindNeighbours(Heightmap hmap, Heightmap[] neighbours, float[][] borders)
        {
            // Adjacent maps are looked for one map width of world units (width times scale) away
            // on each axis.
            var size = hmap.m_width * hmap.m_scale;
            var centre = hmap.transform.position;
            var any = false;
            for (var dz = -1; dz <= 1; ++dz)
            {
                for (var dx = -1; dx <= 1; ++dx)
                {
                    if (dx == 0 && dz == 0)
                    {
                        continue;
                    }
                    if (Neighbour(hmap, centre, size, dx, dz, out var theirs) is Heightmap other)
                    {
                        var i = (dz + 1) * 3 + dx + 1;
                        neighbours[i] = other;
                        borders[i] = theirs;
                        any = true;
                    }
                }
            }
            // False when no neighbour qualifies, in which case the caller skips reconciling.
            return any;
        }

        private static Heightmap Neighbour(
            Heightmap hmap, Vector3 centre, float size, int dx, int dz, out float[] theirs)
        {
            theirs = null;
            var other = Heightmap.FindHeightmap(centre + new Vector3(dx * size, 0f, dz * size));
            if (other == null || ReferenceEquals(other, hmap) || other.IsDistantLod)
            {
                return null;
            }
            // Only maps with the same grid can share border indices.
            if (other.m_width != hmap.m_width || other.m_scale != hmap.m_scale)
            {
                return null;
            }
            // The offset also rejects another template at the same cell rounding.
            var offset = other.transform.position - centre;
            // A found map must lie within 0.01 units of the exact offset on x and z; y is not
            // checked.
            if (Mathf.Abs(offset.x - dx * size) > 0.01f || Mathf.Abs(offset.z - dz * size) > 0.01f)
            {
                return null;
            }
            // A neighbour without a raw border stored at the current table size is skipped, and
            // theirs is reset so the caller never gets a partial result.
            if (!Built.TryGetValue(other.GetInstanceID(), out theirs) || theirs.Length != s_vertexOfSlot.Length)
            {
                theirs = null;
                return null;
            }
            if (other.m_heights == null || other.m_heights.Count != hmap.m_heights.Count)
            {
                theirs = null;
                return null;
            }
            return other;
        }

        /// <summary>
        /// Numbers the perimeter vertices row by row, z then x, giving 4·width slots: width 4 has
        /// 25 vertices, 16 border slots and 9 interior vertices mapped to -1.
        /// </summary>
        private static void EnsureTables(int width)
        {
            if (width == s_tableWidth)
            {
                return;
            }
            var side = width + 1;
            s_slotOfVertex = new int[side * side];
            var order = new List<int>(4 * width);
            for (var z = 0; z < side; ++z)
            {
                for (var x = 0; x < side; ++x)
                {
                    var vertex = z * side + x;
                    if (x == 0 || z == 0 || x == width || z == width)
                    {
                        s_slotOfVertex[vertex] = order.Count;
                        order.Add(vertex);
                    }
                    else
                    {
                        s_slotOfVertex[vertex] = -1;
                    }
                }
            }
            s_vertexOfSlot = order.ToArray();

            Built.Clear();
            s_tableWidth = width;
        }
    }
}
