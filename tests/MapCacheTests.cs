/*
 * Checks that a client's generated world map is written to a per-world cache file and restored
 * from it on a later join. Each test points the save-data path at its own temporary directory and
 * clears the shared log, because saves finish on other threads and are detected only by their log
 * lines. WaitFor polls a condition while running the main thread's queued work. Dispose restores
 * the path, clears the world and generator, destroys every object the test made, waits for a
 * pending save to release the fix's write lock, and then deletes the directory. One test loads
 * Expand World Size through the mod loader and removes it again afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using ExpandWorldSize;
using HarmonyLib;
using UnityEngine;
using ValheimCommunityPatch;
using ValheimCommunityPatch.Patches.Performance;
using Xunit;

// Server Map Rebuild: the map a client generates on joining a server's world is kept on disk and restored on
// the next join to that world.
[Collection("Plugin")]
public class MapCacheTests : IDisposable
{
    /// <summary>
    /// Log text that marks a finished save and a cache load.
    /// </summary>
    private const string Saved = "saved this server's world map";
    private const string Loaded = "loaded this server's world map from the cache";
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own directory.
    /// </summary>
    private readonly string _saveData = Path.Combine(Path.GetTempPath(), "vcp-map-" + Guid.NewGuid().ToString("N"));
    private readonly string _previousSaveData = Utils.SaveDataPath;
    /// <summary>
    /// Static, because the Harmony postfix that counts generations is static.
    /// </summary>
    private static int _generations;
    private static readonly List<GameObject> Made = new List<GameObject>();

    public MapCacheTests()
    {
        Utils.SaveDataPath = _saveData;
        // The log is locked because other threads add to it.
        lock (PluginFixture.Log) PluginFixture.Log.Clear();
    }

    public void Dispose()
    {
        Utils.SaveDataPath = _previousSaveData;
        ZNet.World = null;
        WorldGenerator.instance = null;
        foreach (GameObject made in Made) UnityEngine.Object.Destroy(made);
        Made.Clear();
        // A save still finishing (its trim) holds the fix's write lock.
        lock (AccessTools.Field(typeof(ServerMapCachePatch), "WriteGate").GetValue(null)) { }
        // A directory that cannot be deleted is left behind rather than failing the test.
        try { Directory.Delete(_saveData, true); }
        catch (IOException) { }
    }

    /// <summary>
    /// The .map files in the cache folder, or none when the folder does not exist yet.
    /// </summary>
    private string[] CacheFiles() =>
        Directory.Exists(Path.Combine(_saveData, "vcp_map_cache")) ? Directory.GetFiles(Path.Combine(_saveData, "vcp_map_cache"), "*.map") : new string[0];

    // A client joins a server's world: the session, the world's generator and a fresh, empty map.
    private static Minimap Join(int seed)
    {
        // A ZNet is created only when none is live, and it is tracked in Made so that Dispose
        // destroys it.
        if (ZNet.instance == null) Made.Add(new GameObject("ZNet").AddComponent<ZNet>().gameObject);
        ZNet.instance.m_isServer = false;
        // Name and uid stay the same while the seed changes, so seeds 1 and 2 must produce
        // separate cache files.
        ZNet.World = new World { m_name = "Server World", m_seedName = "seed" + seed, m_seed = seed, m_uid = 77, m_worldGenVersion = 2 };
        WorldGenerator.Initialize(ZNet.World);
        Made.Add(new GameObject("Minimap"));
        return Made[Made.Count - 1].AddComponent<Minimap>();
    }

    /// <summary>
    /// Raw data of the map, forest-mask and height textures, which a restored map must match byte
    /// for byte.
    /// </summary>
    private static byte[][] Bytes(Minimap map) =>
        new[] { map.m_mapTexture.GetRawTextureData(), map.m_forestMaskTexture.GetRawTextureData(), map.m_heightTexture.GetRawTextureData() };

    private static bool Same(byte[][] a, byte[][] b) => a.Zip(b, (x, y) => x.SequenceEqual(y)).All(same => same);

    private static int Count(string part)
    {
        lock (PluginFixture.Log) return PluginFixture.Log.Count(line => line.Contains(part));
    }

    // Runs the main thread's queued work until the condition holds (saves and fills finish on other threads).
    private static void WaitFor(Func<bool> condition)
    {
        // Up to 1000 tries 10 ms apart, about 10 s. Each try runs the work queued for the main
        // thread, since finished saves report back through it.
        for (int i = 0; i < 1000 && !condition(); i++)
        {
            Thread.Sleep(10);
            ThreadingHelper.Instance.Update();
        }
        Assert.True(condition());
    }

    private static void CountGeneration(bool __runOriginal)
    {
        // Harmony's __runOriginal is false when a prefix skipped the method, so only real
        // generations are counted and cache loads are not.
        if (__runOriginal) _generations++;
    }

    [Fact]
    public void FirstJoinGeneratesAndSavesSecondJoinLoadsAnotherSeedMisses()
    {
        var counter = new Harmony("tests.map.generations");
        counter.Patch(AccessTools.Method(typeof(Minimap), nameof(Minimap.GenerateWorldMap)),
            postfix: new HarmonyMethod(typeof(MapCacheTests), nameof(CountGeneration)));
        try
        {
            _generations = 0;
            Minimap first = Join(1);
            // The first join generates the map once and saves one file.
            first.GenerateWorldMap();
            WaitFor(() => Count(Saved) == 1);
            Assert.Single(CacheFiles());
            byte[][] generated = Bytes(first);
            Assert.Equal(1, _generations);

            // Joining the same seed again loads the map with no new generation, and it matches the
            // first map byte for byte.
            Minimap second = Join(1);
            second.GenerateWorldMap();
            Assert.Equal(1, Count(Loaded));
            Assert.Equal(1, _generations);
            Assert.True(Same(generated, Bytes(second)));

            // A different seed misses the cache, so it generates and saves a second file.
            Join(2).GenerateWorldMap();
            Assert.Equal(2, _generations);
            WaitFor(() => Count(Saved) == 2);
            Assert.Equal(2, CacheFiles().Length);
        }
        finally { counter.UnpatchAll("tests.map.generations"); }
    }

    [Fact]
    public void CutCacheFileIsDeletedAndTheMapGeneratedAndSavedAgain()
    {
        Minimap first = Join(1);
        first.GenerateWorldMap();
        WaitFor(() => Count(Saved) == 1);
        string file = CacheFiles().Single();
        byte[] whole = File.ReadAllBytes(file);
        // Keeps only the first half of the saved file.
        File.WriteAllBytes(file, whole.Take(whole.Length / 2).ToArray());

        Minimap again = Join(1);
        // The cut file must be reported and not loaded. The map is then generated again and saved
        // again, rewriting the file to its full earlier bytes.
        again.GenerateWorldMap();
        Assert.Equal(1, Count("the cached map could not be loaded, so it is generated again"));
        Assert.Equal(0, Count(Loaded));
        WaitFor(() => Count(Saved) == 2);
        Assert.Equal(whole, File.ReadAllBytes(file));
        Assert.True(Same(Bytes(first), Bytes(again)));
    }

    [Fact]
    public void ExpandWorldSizeFillIsSavedThenAnsweredFromTheCache()
    {
        using (new ExpandWorldSizeLoaded())
        {
            Minimap first = Join(1);
            first.GenerateWorldMap();
            WaitFor(() => Count(Saved) == 1);
            byte[][] generated = Bytes(first);
            // The generation filled the map texture with something other than zeros.
            Assert.Contains(generated[0], b => b != 0);

            Minimap second = Join(1);
            second.GenerateWorldMap();
            // The second map is filled from the cache asynchronously, so the test waits for it to
            // match. It is loaded once, and no second save is made.
            WaitFor(() => Same(generated, Bytes(second)));
            Assert.Equal(1, Count(Loaded));
            Assert.Equal(1, Count(Saved));
        }
    }

    // Expand World Size as the mod loader brings it in before this plugin: loaded, so that it puts its prefix on the
    // map generation, and the fix's hooks on its fill applied, as in a run that started with it.
    private sealed class ExpandWorldSizeLoaded : IDisposable
    {
        /// <summary>
        /// Used only to take Expand World Size's own patches off again.
        /// </summary>
        private readonly Harmony _ews = new Harmony(ServerMapCachePatch.ExpandWorldSizeGuid);
        private readonly Harmony _plugin = new Harmony(Plugin.Guid);

        internal ExpandWorldSizeLoaded()
        {
            // Loads the plugin from its assembly, so that it puts its prefix on map generation.
            Chainloader.Start(new[] { typeof(ExpandWorldSizePlugin).Assembly.Location });
            // Clears the fix's earlier look-up so that it finds the plugin just loaded.
            Restart(false);
            _plugin.CreateClassProcessor(typeof(ServerMapCachePatch.ExpandWorldSize.GenerateHook)).Patch();
            _plugin.CreateClassProcessor(typeof(ServerMapCachePatch.ExpandWorldSize.UploadHook)).Patch();
        }

        // The fix looks for the plugin once per run; this starts that look-up afresh.
        private static void Restart(bool resolved)
        {
            AccessTools.Field(typeof(ServerMapCachePatch.ExpandWorldSize), "_resolved").SetValue(null, resolved);
            AccessTools.Field(typeof(ServerMapCachePatch.ExpandWorldSize), "_active").SetValue(null, null);
            AccessTools.Field(typeof(ServerMapCachePatch), "_takeovers").SetValue(null, null);
            ServerMapCachePatch.ExpandWorldSize.Generate = null;
        }

        public void Dispose()
        {
            // Unpatches Generate before Restart sets it to null, since Restart would otherwise
            // lose the method to unpatch.
            _plugin.Unpatch(ServerMapCachePatch.ExpandWorldSize.Generate, HarmonyPatchType.All, Plugin.Guid);
            _plugin.Unpatch(AccessTools.Method(typeof(Minimap), nameof(Minimap.GenerateWorldMap)),
                AccessTools.Method(typeof(ServerMapCachePatch.ExpandWorldSize.UploadHook), "Prefix"));
            _ews.UnpatchAll(ServerMapCachePatch.ExpandWorldSizeGuid);
            UnityEngine.Object.Destroy(Chainloader.PluginInfos[ServerMapCachePatch.ExpandWorldSizeGuid].Instance.gameObject);
            Chainloader.PluginInfos.Remove(ServerMapCachePatch.ExpandWorldSizeGuid);
            // MapGeneration.DoFakeGenerate is set back to false.
            MapGeneration.DoFakeGenerate = false;
            // Restart(true) records the look-up as done with no plugin found, so later tests run
            // without Expand World Size.
            Restart(true);
        }
    }
}
