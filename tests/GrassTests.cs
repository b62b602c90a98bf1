/*
 * GrassWorld builds one 64 m zone with wavy heights, four corner biomes, ocean depths and a paint
 * mask, together with a ClutterSystem whose view point is the zone centre. Its Dispose destroys
 * everything it made. The tests ask GenerateVegPatch for patches in the 3 × 3 block PatchesInView
 * gives, then use RunUntil, which steps frameCount and LateUpdate, to wait for the background
 * build to fill them. The first test compares those builds blade by blade with the patches built
 * while m_menuHack is set. The second test frees a patch whose work is pending. The third
 * registers HearthBelow as loaded and checks that none of the fix's hooks are applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using ValheimCommunityPatch;
using ValheimCommunityPatch.Patches.Performance;
using Xunit;
using Object = UnityEngine.Object;

// Grass Build Stall: patches answered empty by GenerateVegPatch and filled in LateUpdate from the worker's build.
[Collection("Plugin")]
public class GrassTests
{
    // A zone away from the origin, where other tests put their terrain.
    private static readonly Vector3 ZoneCentre = new Vector3(40 * 64f, 0f, 40 * 64f);
    /// <summary>
    /// Used both as the ClutterSystem's patch size and as the size passed to GenerateVegPatch, so
    /// patch IDs line up with what LateUpdate keeps.
    /// </summary>
    private const float PatchSize = 10f;

    [Fact]
    public void BackgroundBuild_MatchesTheGamesBuild_BladeForBlade()
    {
        // The previous Verify value is restored at the end so that later tests keep their setting.
        bool verify = GrassBuildThreadPatch.Verify.Value;
        GrassBuildThreadPatch.Verify.Value = true;
        using (var world = new GrassWorld())
        {
            ClutterSystem clutter = world.Clutter;
            try
            {
                // The game's own build of every patch in view, through 'Fix Grass Ground Raycasts' as the worker reproduces it.
                clutter.m_menuHack = true;
                // These reference builds are made with m_menuHack set, and everything later is
                // compared against them.
                Dictionary<Vector2Int, ClutterSystem.PatchData> game = world.PatchesInView().ToDictionary(id => id, id => clutter.GenerateVegPatch(id, PatchSize));
                // Switched off again before the patches are asked for a second time, so those
                // requests take the path the fix handles.
                clutter.m_menuHack = false;

                // The same patches asked for as the game's loop does: each comes back empty at once.
                foreach (Vector2Int id in game.Keys)
                {
                    ClutterSystem.PatchData patch = clutter.GenerateVegPatch(id, PatchSize);
                    Assert.Empty(patch.m_objects);
                    // The empty patches are stored where the game keeps them, which is where the
                    // build is applied and where RunUntil checks.
                    clutter.m_patches[id] = patch;
                }

                // The wait ends only when every stored patch has at least as many objects as its
                // reference.
                world.RunUntil(() => game.All(p => clutter.m_patches[p.Key].m_objects.Count >= p.Value.m_objects.Count));
                foreach (KeyValuePair<Vector2Int, ClutterSystem.PatchData> reference in game)
                {
                    List<GameObject> built = clutter.m_patches[reference.Key].m_objects;
                    // The names must match in order, so the objects are paired by index below.
                    Assert.Equal(reference.Value.m_objects.Select(o => o.name), built.Select(o => o.name));
                    for (int i = 0; i < built.Count; i++)
                    {
                        // Each grass object's instance matrices, with position, tilt and scale,
                        // must equal the reference's.
                        Assert.Equal(Blades(reference.Value.m_objects[i]), Blades(built[i]));
                    }
                }
                // Both grass and fern objects are present, so both the meadow entry and the forest
                // entry are compared.
                Assert.Equal(new[] { "fern(Clone)", "grass(Clone)" }, game.Values.SelectMany(p => p.m_objects).Select(o => o.name).Distinct().OrderBy(n => n));
            }
            finally
            {
                clutter.m_menuHack = false;
                GrassBuildThreadPatch.Verify.Value = verify;
            }
        }

        // The verifier logs one summary; a line per differing patch would match the second check.
        Assert.True(PluginFixture.Logged("Fix Grass Build Stall verify:", "patches compared, 0 differed."));
        Assert.False(PluginFixture.Logged("Fix Grass Build Stall verify: patch"));
    }

    [Fact]
    public void FreeingAPatch_CancelsItsPendingWork()
    {
        using (var world = new GrassWorld())
        {
            ClutterSystem clutter = world.Clutter;
            Vector2Int[] ids = world.PatchesInView().ToArray();
            // The freed patch is asked for first, so its work is queued ahead of the kept patch's.
            ClutterSystem.PatchData freed = clutter.GenerateVegPatch(ids[0], PatchSize);
            ClutterSystem.PatchData kept = clutter.GenerateVegPatch(ids[1], PatchSize);
            // Only the kept patch is stored in m_patches; the freed one is handed straight to
            // FreePatch.
            clutter.m_patches[ids[1]] = kept;
            Assert.Empty(kept.m_objects);
            clutter.FreePatch(freed);

            // The freed patch's work is older, so it would have been applied before the kept one's.
            world.RunUntil(() => kept.m_objects.Count > 0);
            Assert.Empty(freed.m_objects);
        }
    }

    [Fact]
    public void HearthBelowLoaded_FixStandsDown()
    {
        // A fake PluginInfo under HearthBelow's GUID makes it look loaded to the fix.
        Chainloader.PluginInfos[HearthBelowCompat.Guid] = new PluginInfo { Metadata = new BepInPlugin(HearthBelowCompat.Guid, "HearthBelow", "1.0.0") };
        var harmony = new Harmony("tests.grass.hearthbelow");
        try
        {
            // Patching the fix's classes as the plugin does applies none of their hooks.
            foreach (Type hooks in new[] { typeof(GrassBuildThreadPatch), typeof(GrassBuildThreadPatch.ApplyHook), typeof(GrassBuildThreadPatch.FreePatchHook),
                         typeof(GrassBuildThreadPatch.LifecycleHook), typeof(GrassBuildThreadPatch.TerrainHooks), typeof(ClutterGroundDataPatch) })
            {
                // Patch() may return null, so null is treated as an empty list.
                Assert.Empty(harmony.CreateClassProcessor(hooks).Patch() ?? new List<System.Reflection.MethodInfo>());
            }
            Assert.True(PluginFixture.Logged("HearthBelow is loaded, so 'Fix Grass Build Stall' stands down"));
        }
        finally
        {
            // The fake plugin is removed and any applied patches undone, so later tests see the
            // normal setup.
            Chainloader.PluginInfos.Remove(HearthBelowCompat.Guid);
            harmony.UnpatchAll("tests.grass.hearthbelow");
        }
    }

    /// <summary>
    /// Only the first m_instanceCount entries hold live blades; the array may be longer.
    /// </summary>
    private static Matrix4x4[] Blades(GameObject grass)
    {
        InstanceRenderer renderer = grass.GetComponent<InstanceRenderer>();
        return renderer.m_instances.Take(renderer.m_instanceCount).ToArray();
    }

    // One hilly zone, meadow to the south and forest to the north, partly cleared, and a clutter system with
    // grass in the meadow and ferns in the forest.
    private sealed class GrassWorld : IDisposable
    {
        internal readonly ClutterSystem Clutter;
        private readonly List<GameObject> _objects = new List<GameObject>();

        internal GrassWorld()
        {
            GameObject ground = Add(new GameObject("ground"));
            ground.transform.position = ZoneCentre;
            Heightmap hmap = ground.AddComponent<Heightmap>();
            hmap.Regenerate();
            // The heights form a (width + 1) squared grid stored row by row at z * (width + 1) +
            // x, and they stay within ±7 m (4 + 3).
            for (int z = 0; z <= hmap.m_width; z++)
                for (int x = 0; x <= hmap.m_width; x++)
                    hmap.m_heights[z * (hmap.m_width + 1) + x] = 4f * Mathf.Sin(x * 0.21f) + 3f * Mathf.Cos(z * 0.17f + x * 0.05f);
            // Two corners are Meadows and two are BlackForest, so the biome changes across the
            // zone.
            hmap.m_cornerBiomes = new[] { Corner(Heightmap.Biome.Meadows), Corner(Heightmap.Biome.Meadows), Corner(Heightmap.Biome.BlackForest), Corner(Heightmap.Biome.BlackForest) };
            hmap.m_oceanDepth = new[] { 0f, 1f, 3f, 2f };
            var mask = new Color[(hmap.m_width + 1) * (hmap.m_width + 1)];
            // The red channel is 1 on every 11th sample and 0 elsewhere; alpha is (i mod 13) / 12,
            // for example 0.5 at i = 6.
            for (int i = 0; i < mask.Length; i++) mask[i] = new Color(i % 11 == 0 ? 1f : 0f, 0f, 0f, i % 13 / 12f);
            hmap.SetPaintMask(mask);

            Clutter = Add(new GameObject("clutter")).AddComponent<ClutterSystem>();
            Clutter.m_distance = 15f;
            Clutter.m_grassPatchSize = PatchSize;
            // The water level is far below the −7 m lowest terrain, so no clutter is dropped for
            // being under water.
            Clutter.m_waterLevel = -100f;
            Clutter.m_amountScale = 1.5f;
            Clutter.m_viewPoint = ZoneCentre;
            Clutter.m_clutter.Add(new ClutterSystem.Clutter
            {
                m_prefab = Prefab("grass"), m_biome = Heightmap.Biome.Meadows, m_amount = 160, m_terrainTilt = true, m_maxTilt = 40f,
                m_scaleMin = 0.6f, m_scaleMax = 1.4f, m_randomOffset = 0.05f, m_minVegetation = 0.2f, m_maxVegetation = 1f
            });
            // A second grass entry that is switched off, so it is part of the setup both builds
            // see.
            Clutter.m_clutter.Add(new ClutterSystem.Clutter { m_prefab = Prefab("grass"), m_biome = Heightmap.Biome.Meadows, m_enabled = false });
            // The fern entry adds forest, fractal, ocean depth and cleared-ground settings; its 0
            // to 2.5 depth range leaves out part of the zone, whose corner depths reach 3.
            Clutter.m_clutter.Add(new ClutterSystem.Clutter
            {
                m_prefab = Prefab("fern"), m_biome = Heightmap.Biome.BlackForest, m_amount = 120, m_maxTilt = 30f, m_inForest = true,
                m_forestTresholdMin = 0.2f, m_forestTresholdMax = 0.9f, m_fractalScale = 3f, m_fractalOffset = 7f, m_fractalTresholdMin = 0.3f,
                m_minOceanDepth = 0f, m_maxOceanDepth = 2.5f, m_onCleared = true
            });
        }

        private static Heightmap.CornerBiome Corner(Heightmap.Biome biome) => new Heightmap.CornerBiome { Biome = biome };

        private GameObject Prefab(string name)
        {
            GameObject prefab = Add(new GameObject(name));
            // Both prefabs get an InstanceRenderer with a scale of (1, 1.5, 1), which is what
            // Blades later reads back.
            prefab.AddComponent<InstanceRenderer>().m_scale = new Vector3(1f, 1.5f, 1f);
            return prefab;
        }

        private GameObject Add(GameObject obj)
        {
            _objects.Add(obj);
            return obj;
        }

        // The patches LateUpdate keeps around the view point.
        internal IEnumerable<Vector2Int> PatchesInView()
        {
            // The centre is round(2560 / 10) = 256 on both axes, so the patches run from 255 to
            // 257 on each axis, nine in all.
            int cx = Mathf.RoundToInt(ZoneCentre.x / PatchSize), cz = Mathf.RoundToInt(ZoneCentre.z / PatchSize);
            for (int z = cz - 1; z <= cz + 1; z++)
                for (int x = cx - 1; x <= cx + 1; x++)
                    yield return new Vector2Int(x, z);
        }

        // Game frames until done holds; the worker builds in the background meanwhile.
        internal void RunUntil(Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                // The test fails after 20 s of real time.
                Assert.True(clock.Elapsed.TotalSeconds < 20, "the background build did not finish");
                Thread.Sleep(5);
                // Each loop counts as one game frame before LateUpdate runs.
                Time.frameCount++;
                Clutter.LateUpdate();
            }
        }

        public void Dispose()
        {
            foreach (GameObject obj in _objects) Object.Destroy(obj);
        }
    }
}
