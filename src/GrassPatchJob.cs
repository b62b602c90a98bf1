/*
 * Builds instanced grass placements for one square patch off the game thread. The game thread
 * fills the input fields. Build then walks each clutter entry and scatters seeded random points
 * over the patch. It drops points that fail the entry's forest, noise, biome, altitude, tilt,
 * ocean depth, vegetation and clearing filters, and appends a transform matrix for each one that
 * passes. Results land in one flat Matrices array, with Start and Count marking each entry's
 * slice; ground lookups go through the Terrain array, and Cancelled is polled between entries.
 */
namespace ValheimCommunityPatch
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BepInEx.Configuration;
    using HarmonyLib;
    using UnityEngine;

    // The clutter builder, handed to a background thread.
    internal sealed class GrassPatchJob
    {
        /// <summary>
        /// Center and Size give the patch in the x/z plane: points are drawn from Center ± Size/2
        /// on both axes, so Size 64 spans 32 units each way.
        /// </summary>
        internal Vector2Int PatchId;
        internal Vector3 Center;
        internal float Size;

        // What the enabled clutter may spawn, gathered up front.
        internal Heightmap.Biome PatchBiomes;

        internal ClutterSystem.Quality Quality;
        internal float AmountScale;
        internal float WaterLevel;
        internal GrassClutterSpec[] Clutter;
        /// <summary>
        /// Zones and Terrain are parallel: Terrain[i] is the ground data for zone Zones[i], and its
        /// entries may be null.
        /// </summary>
        internal Vector2s[] Zones;
        internal GrassTerrain[] Terrain;

        // filled in by the build
        internal int[] Start;

        /// <summary>
        /// Count[i] is how many matrices entry i placed, starting at Start[i] in Matrices; skipped
        /// entries keep 0.
        /// </summary>
        internal int[] Count;
        internal Exception Error;
        /// <summary>
        /// Volatile because these flags are read across threads without a lock.
        /// </summary>
        internal volatile bool Done;
        internal volatile bool Cancelled;

        // owned by the game thread once the job retires
        internal object Patch;

        internal System.Collections.Generic.List<UnityEngine.Matrix4x4[]> Reference;

        // Same contract as Grass.TerrainAt, minus Instance.
        private GrassTerrain TerrainAt(Vector3 point)
        {
            // Prefers the terrain registered for the point's own zone, then falls back to any
            // terrain whose bounds contain it, so a point near a zone edge still finds ground;
            // null when none does.
            var zone = ZoneSystem.GetZone(point);
            for (var i = 0; i < Zones.Length; i++)
            {
                if (Zones[i] == zone && Terrain[i] != null && Terrain[i].Contains(point)) return Terrain[i];
            }

            for (var i = 0; i < Terrain.Length; i++)
            {
                if (Terrain[i] != null && Terrain[i].Contains(point)) return Terrain[i];
            }

            return null;
        }

        private bool GetGroundInfo(Vector3 p, out Vector3 point, out Vector3 normal, out GrassTerrain map,
            out Heightmap.Biome biome)
        {
            map = TerrainAt(p);
            float surface;
            // Accepts only a surface within 500 units of p.y; Build passes y = 0, so ground
            // between -500 and 500 counts. On failure map is null and the other outputs are
            // fillers.
            if (map != null && map.TryGetSurface(p, out surface, out normal)
                && surface <= p.y + 500f && surface >= p.y - 500f)
            {
                point = new Vector3(p.x, surface, p.z);
                biome = map.GetBiome(point);
                return true;
            }

            point = p;
            normal = Vector3.up;
            map = null;
            biome = Heightmap.Biome.Meadows;
            return false;
        }

        // Whether the enabled clutter puts game objects on this patch, which only the game thread can spawn.
        internal static bool SpawnsObjects(GrassClutterSpec[] clutter, Heightmap.Biome patchBiomes)
        {
            // True when any enabled, non-instanced entry shares a biome bit with the patch; Build
            // skips exactly these entries.
            foreach (var entry in clutter)
            {
                if (entry.Enabled && !entry.Instanced && (patchBiomes & entry.Biome) != 0) return true;
            }

            return false;
        }

        // The matrices the game thread turns into renderers. Everything in here is value types and plain arrays,
        // nothing that touches a UnityEngine.Object.
        internal void Build()
        {
            var clutterCount = Clutter.Length;
            Start = new int[clutterCount];
            Count = new int[clutterCount];

            var matrices = new System.Collections.Generic.List<Matrix4x4>();
            var halfSize = Size / 2f;
            for (var index = 0; index < clutterCount; index++)
            {
                var clutter = Clutter[index];
                Start[index] = matrices.Count;
                // Checked per entry, after Start is set; returning here leaves Matrices as its
                // empty initial array.
                if (Cancelled) return;
                if (!clutter.Enabled || !clutter.Instanced || (PatchBiomes & clutter.Biome) == 0) continue;

                // Seeded from the patch id and entry index, so the same patch rebuilds identically
                // and each entry draws its own sequence.
                var rng = new UnityRandom(PatchId.x * (PatchId.y * 1374) + index * 9321);
                var fractalOffset = new Vector3(clutter.FractalOffset, 0.0f, 0.0f);
                // Cosine falls as tilt grows, so normal.y must lie in [cos MaxTilt, cos MinTilt].
                // For example, tilts 0..30 give [0.866, 1].
                var maxY = Mathf.Cos(Mathf.Deg2Rad * clutter.MaxTilt);
                var minY = Mathf.Cos(Mathf.Deg2Rad * clutter.MinTilt);
                int amount;
                // Med keeps a quarter of Amount and High half, other levels all of it; AmountScale
                // then scales and truncates, so Amount 80 at Med with scale 1.5 gives 20, then 30
                // attempts.
                switch (Quality)
                {
                    case ClutterSystem.Quality.Med:
                        amount = clutter.Amount / 4;
                        break;
                    case ClutterSystem.Quality.High:
                        amount = clutter.Amount / 2;
                        break;
                    default:
                        amount = clutter.Amount;
                        break;
                }

                amount = (int) (amount * AmountScale);
                var placed = 0;
                for (var attempt = 0; attempt < amount; attempt++)
                {
                    var point = new Vector3(rng.Range(Center.x - halfSize, Center.x + halfSize), 0.0f,
                        rng.Range(Center.z - halfSize, Center.z + halfSize));
                    var yaw = (float) rng.Range(0, 360);

                    if (clutter.InForest)
                    {
                        var forest = WorldGenerator.GetForestFactor(point);
                        if (forest < clutter.ForestThresholdMin || forest > clutter.ForestThresholdMax) continue;
                    }

                    if (clutter.FractalScale > 0.0f)
                    {
                        var n = Utils.Fbm(point * 0.01f * clutter.FractalScale + fractalOffset, 3, 1.6f, 0.7f);
                        if (n < clutter.FractalThresholdMin || n > clutter.FractalThresholdMax) continue;
                    }

                    Vector3 surfacePoint, normal;
                    GrassTerrain map;
                    Heightmap.Biome biome;
                    if (!GetGroundInfo(point, out surfacePoint, out normal, out map, out biome)) continue;
                    if ((clutter.Biome & biome) == 0) continue;
                    var altitude = surfacePoint.y - WaterLevel;
                    if (altitude < clutter.MinAlt || altitude > clutter.MaxAlt) continue;
                    if (normal.y < maxY || normal.y > minY) continue;
                    // Equal bounds turn the depth test off; map is non-null here because
                    // GetGroundInfo succeeded.
                    if (clutter.MinOceanDepth != clutter.MaxOceanDepth)
                    {
                        var depth = map.GetOceanDepth(point);
                        if (depth < clutter.MinOceanDepth || depth > clutter.MaxOceanDepth) continue;
                    }

                    if (clutter.MinVegetation != clutter.MaxVegetation)
                    {
                        var vegetation = map.GetVegetationMask(surfacePoint);
                        if (vegetation > clutter.MaxVegetation || vegetation < clutter.MinVegetation) continue;
                    }

                    // Tested only when one flag is off: OnCleared alone demands cleared ground,
                    // OnUncleared alone demands uncleared ground, and both off rejects nothing.
                    if (!clutter.OnCleared || !clutter.OnUncleared)
                    {
                        var cleared = map.IsCleared(surfacePoint);
                        if (clutter.OnCleared && !cleared) continue;
                        if (clutter.OnUncleared && cleared) continue;
                    }

                    point = surfacePoint;
                    if (clutter.SnapToWater) point.y = WaterLevel;
                    // Consumes an rng draw only when RandomOffset is non-zero.
                    if (clutter.RandomOffset != 0.0f) point.y += rng.Range(-clutter.RandomOffset, clutter.RandomOffset);

                    Quaternion rotation;
                    if (clutter.TerrainTilt)
                        rotation = Quaternion.AngleAxis(yaw, normal);
                    else
                        rotation = Quaternion.Euler(0.0f, yaw, 0.0f);
                    // Drawn here so the rng sequence stays the one the game thread produced
                    var scale = rng.Range(clutter.ScaleMin, clutter.ScaleMax);
                    // Caps each entry at 1023 matrices; the check comes after every draw of the
                    // attempt.
                    if (placed >= 1023) continue;
                    matrices.Add(Matrix4x4.TRS(point, rotation, clutter.RendererScale * scale));
                    placed++;
                }

                Count[index] = matrices.Count - Start[index];
            }

            // Matrices is replaced only when every entry has finished.
            Matrices = matrices.ToArray();
        }

        internal Matrix4x4[] Matrices = new Matrix4x4[0];

        // Renderers the settings menu handed back while the build was running.
        internal readonly List<GameObject> Retired = new List<GameObject>();
    }
}
