/*
 * Tests the world and terrain fixes against a fresh ZDOMan and ZNetScene built for each test.
 * Dispose restores the saved static instances, the heightmap list and the terrain compiler lists,
 * so no world state carries over between tests. Helpers register prefabs by the stable hash of
 * their name, create ZDOs for them, spawn them through the scene and place heightmaps one 64-unit
 * zone apart. The log is cleared in the constructor, so log checks only see lines written by the
 * current test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ValheimCommunityPatch.Patches.Correctness;
using ValheimCommunityPatch.Patches.Terrain;
using Xunit;

// The world and terrain fixes, run through the game's ZDOMan, Pathfinding, TerrainComp and Heightmap
// as the plugin patched them, in a fresh world per test.
[Collection("Plugin")]
public class WorldTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor body, so these capture the instances in place
    /// before new ZDOMan() and AddComponent&lt;ZNetScene&gt;() replace them.
    /// </summary>
    private readonly ZDOMan _savedMan = ZDOMan.instance;
    private readonly ZNetScene _savedScene = ZNetScene.instance;
    private readonly List<Heightmap> _savedMaps = new List<Heightmap>(Heightmap.s_heightmaps);
    private readonly GameObject _world = new GameObject("world");
    private readonly List<GameObject> _spawned = new List<GameObject>();
    private readonly ZNetScene _scene;
    private readonly GameObject _compiler;

    public WorldTests()
    {
        // The new manager is reached only through ZDOMan.instance, which Dispose sets back.
        new ZDOMan();
        _scene = _world.AddComponent<ZNetScene>();
        Heightmap.s_heightmaps.Clear();
        TerrainComp.s_instances.Clear();
        TerrainComp.s_duplicateInstances.Clear();
        // Built before it is registered, so the prefab itself gets no ZDO.
        _compiler = Prefab("_TerrainCompiler", typeof(ZNetView), typeof(TerrainComp));
        lock (PluginFixture.Log) PluginFixture.Log.Clear();
    }

    public void Dispose()
    {
        foreach (GameObject go in _spawned) UnityEngine.Object.Destroy(go);
        UnityEngine.Object.Destroy(_world);
        ZDOMan.instance = _savedMan;
        ZNetScene.instance = _savedScene;
        Heightmap.s_heightmaps.Clear();
        Heightmap.s_heightmaps.AddRange(_savedMaps);
        TerrainComp.s_instances.Clear();
        TerrainComp.s_duplicateInstances.Clear();
    }

    private GameObject Prefab(string name, params Type[] components)
    {
        GameObject prefab = new GameObject(name, components);
        _spawned.Add(prefab);
        // Keyed by the same stable hash that Saved stores as the ZDO's prefab, so the scene's
        // CreateObject can find the prefab.
        _scene.m_namedPrefabs[name.GetStableHashCode()] = prefab;
        return prefab;
    }

    private ZDO Saved(GameObject prefab, Vector3 position, Vector3 rotation = default, int operations = 0)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefab.name.GetStableHashCode());
        zdo.m_rotation = rotation;
        zdo.m_owner = 0;
        // The operations key is written only for a positive count, so the default of 0 leaves it
        // unset.
        if (operations > 0) zdo.Set(TerrainComp.s_operationsKey, operations);
        return zdo;
    }

    private TerrainComp Spawn(ZDO zdo)
    {
        GameObject go = _scene.CreateObject(zdo);
        _spawned.Add(go);
        // When a fix destroys the spawned object, Unity's null check on the returned component is
        // true, which the duplicate test relies on.
        return go.GetComponent<TerrainComp>();
    }

    private Heightmap Map(int zoneX)
    {
        GameObject go = new GameObject("hmap");
        _spawned.Add(go);
        // Zones are 64 units wide; for example, zoneX 2 places the map at x = 128, the zone of a
        // compiler saved at (128, 0, 0).
        go.transform.position = new Vector3(zoneX * 64f, 0f, 0f);
        Heightmap hmap = go.AddComponent<Heightmap>();
        hmap.m_terrainCompilerPrefab = _compiler;
        return hmap;
    }

    // Saves the ZDOs into a chunk and loads it back as a world of that version.
    private static List<ZDO> LoadChunk(int version, params ZDO[] zdos)
    {
        // The package layout is a count followed by each ZDO; it is rewound to 0 before a fresh
        // manager reads it back as the given world version.
        ZPackage pkg = new ZPackage();
        pkg.Write(zdos.Length);
        foreach (ZDO zdo in zdos) zdo.Save(pkg);
        pkg.SetPos(0);
        new ZDOMan().LoadChunks(pkg, (Version.World)version);
        // Results are looked up by uid in the new manager, so the list order matches the argument
        // order.
        return zdos.Select(z => ZDOMan.instance.m_objectsByID[z.m_uid]).ToList();
    }

    private List<ZDO> LoadRotations()
    {
        GameObject wall = Prefab("wood_wall", typeof(Piece));
        GameObject rock = Prefab("rock", typeof(ZNetView));
        ZDO exact = Saved(wall, Vector3.zero, new Vector3(0f, 22f, 0f));
        // Extra data under this key marks the piece, which is expected to keep 22 whether the
        // repair is on or off.
        ZDOExtraData.Set(exact.m_uid, "VCP_ExactRotation".GetStableHashCode(), Vector3.one);
        // With the repair on, pieces at 22, 67 and 359.5 become 22.5, 67.5 and 0. The rock (no
        // Piece) stays at 22, 22.5 is already on the half-degree, and the piece tilted 10 degrees
        // on x stays at 22, giving 3 pieces turned.
        return LoadChunk(40,
            Saved(wall, Vector3.zero, new Vector3(0f, 22f, 0f)),
            Saved(wall, Vector3.zero, new Vector3(0f, 67f, 0f)),
            Saved(wall, Vector3.zero, new Vector3(0f, 359.5f, 0f)),
            Saved(rock, Vector3.zero, new Vector3(0f, 22f, 0f)),
            Saved(wall, Vector3.zero, new Vector3(0f, 22.5f, 0f)),
            Saved(wall, Vector3.zero, new Vector3(10f, 22f, 0f)),
            exact);
    }

    [Fact]
    public void SavedRotationsAreTurnedBackWhenOn()
    {
        // The finally sets the repair back to false, the state the off test relies on without
        // setting it.
        SavedRotationRepairPatch.Enabled.Entry.Value = true;
        try
        {
            List<ZDO> loaded = LoadRotations();
            Assert.Equal(new[] { 22.5f, 67.5f, 0f, 22f, 22.5f, 22f, 22f }, loaded.Select(z => z.m_rotation.y));
            Assert.Equal(10f, loaded[5].m_rotation.x);
            Assert.True(PluginFixture.Logged("turned 3 building piece(s)"));
        }
        finally
        {
            SavedRotationRepairPatch.Enabled.Entry.Value = false;
        }
    }

    [Fact]
    public void SavedRotationsAreOnlyCountedWhenOff()
    {
        List<ZDO> loaded = LoadRotations();
        Assert.Equal(new[] { 22f, 67f, 359.5f, 22f, 22.5f, 22f, 22f }, loaded.Select(z => z.m_rotation.y));
        Assert.True(PluginFixture.Logged("3 building piece(s) sit exactly half a degree short"));
        Assert.False(PluginFixture.Logged("Repair Saved Rotations: turned"));
    }

    private static Pathfinding.NavMeshTile Tile(Pathfinding pathfinding, int x, float age, int links = 0)
    {
        // Backdating the poke time makes the tile look idle for age seconds; id x + 1 keeps
        // instance ids distinct; the links are default entries that only add to the count.
        var tile = new Pathfinding.NavMeshTile { m_pokeTime = Time.time - age };
        tile.m_instance.id = x + 1;
        tile.m_links1.AddRange(new UnityEngine.AI.NavMeshLinkInstance[links]);
        pathfinding.m_tiles[new Vector3Int(x, 0, 0)] = tile;
        return tile;
    }

    // A fresh pathfinding object, with the fix's count timer, pressure state and once-only log reset.
    private Pathfinding NewPathfinding()
    {
        // Each static field gets a new default instance of its type, so the count timer, pressure
        // flag and once-only log start over.
        foreach (string field in new[] { "_nextCount", "_pressure", "_loggedPressure" })
        {
            FieldInfo info = typeof(PathfindingLinkLimitPatch).GetField(field, BindingFlags.NonPublic | BindingFlags.Static);
            info.SetValue(null, Activator.CreateInstance(info.FieldType));
        }
        GameObject go = new GameObject("pathfinding");
        _spawned.Add(go);
        return go.AddComponent<Pathfinding>();
    }

    [Fact]
    public void PathfindingDropsIdleTilesEarlyWhileLinksRunOut()
    {
        Pathfinding pathfinding = NewPathfinding();
        // Links total 45000 + 7 = 45007. Tile 1, idle for 15 s, is dropped. Tile 2, idle for 5 s,
        // is kept, and tile 3 is kept although idle for 30 s because it is the build tile.
        Time.time = 1000f;
        Tile(pathfinding, 0, 0f, 45000);
        Pathfinding.NavMeshTile idle = Tile(pathfinding, 1, 15f, 7);
        Tile(pathfinding, 2, 5f);
        pathfinding.m_buildTile = Tile(pathfinding, 3, 30f);

        pathfinding.TimeoutTiles();

        Assert.Equal(new[] { 0, 2, 3 }, pathfinding.m_tiles.Keys.Select(k => k.x).OrderBy(x => x));
        // The dropped tile's instance and its 7 links are queued for removal, not removed
        // directly.
        Assert.Equal(new[] { idle.m_instance }, pathfinding.m_tileRemoveQueue);
        Assert.Equal(7, pathfinding.m_linkRemoveQueue.Count);
        Assert.True(PluginFixture.Logged("Path-finding is using 45007 of the engine's 65,535 navigation links"));
    }

    [Fact]
    public void PathfindingPressureHoldsBetweenTheThresholds()
    {
        Pathfinding pathfinding = NewPathfinding();
        Pathfinding.NavMeshTile busy = Tile(pathfinding, 0, 0f, 42000);
        // Runs one clean-up 2 s later (past the fix's 1 s count interval) with the busy tile holding
        // that many links; true when a tile left idle for 15 s was dropped.
        bool DropsAt(int links)
        {
            Time.time += 2f;
            busy.m_pokeTime = Time.time;
            busy.m_links1.Clear();
            busy.m_links1.AddRange(new UnityEngine.AI.NavMeshLinkInstance[links]);
            // Replaces tile 1 on each call, so every check starts from a tile idle for exactly 15
            // s.
            Tile(pathfinding, 1, 15f);
            pathfinding.TimeoutTiles();
            return !pathfinding.m_tiles.ContainsKey(new Vector3Int(1, 0, 0));
        }

        // Links are counted from the busy tile alone. Pressure starts off, turns on at 45000 and
        // stays on at 42000. It turns off at 39999, stays off at 42000 and turns on again at
        // 45000.
        Time.time = 2000f;
        Assert.False(DropsAt(42000));
        Assert.True(DropsAt(45000));
        Assert.True(DropsAt(42000));
        Assert.False(DropsAt(39999));
        Assert.False(DropsAt(42000));
        Assert.True(DropsAt(45000));
        // Pressure rises twice but is logged once, because the once-only flag is not reset inside
        // one test.
        lock (PluginFixture.Log) Assert.Single(PluginFixture.Log, line => line.Contains("Path-finding is using"));
    }

    [Fact]
    public void TerrainCompilerDuplicatesKeepTheMostEditedAndSavedOnes()
    {
        Map(0);
        Map(1);
        // Both compilers lie in zone 0; the one with 5 operations spawns and the one with 2 is
        // destroyed together with its ZDO.
        TerrainComp edited = Spawn(Saved(_compiler, Vector3.zero, operations: 5));
        ZDO spareZdo = Saved(_compiler, new Vector3(1f, 0f, 1f), operations: 2);
        TerrainComp spare = Spawn(spareZdo);
        Assert.True(edited != null);
        Assert.True(spare == null);
        Assert.False(ZDOMan.instance.m_objectsByID.ContainsKey(spareZdo.m_uid));

        // A neighbouring zone's compiler waking leaves this zone's edits alone.
        Spawn(Saved(_compiler, new Vector3(64f, 0f, 0f), operations: 3));
        Assert.True(edited != null);

        // An edit reaching a zone whose saved compiler has not spawned gets that compiler.
        ZDO saved = Saved(_compiler, new Vector3(128f, 0f, 0f), operations: 4);
        // Zone 2's map picks up the compiler saved at x = 128 instead of creating a new one; the
        // result is added to _spawned so Dispose destroys it.
        TerrainComp found = Map(2).GetAndCreateTerrainCompiler();
        _spawned.Add(found.gameObject);
        Assert.Same(saved, found.m_nview.GetZDO());
        Assert.Equal(4, found.m_operations);

        // A saved compiler that spawned before its zone's heightmap is loaded then.
        TerrainComp early = Spawn(Saved(_compiler, new Vector3(192f, 0f, 0f), operations: 6));
        // It spawned before any heightmap existed for x = 192, so it is not initialised until
        // Map(3) asks for its compiler.
        Assert.False(early.m_initialized);
        Assert.Same(early, Map(3).GetAndCreateTerrainCompiler());
        Assert.Equal(6, early.m_operations);
    }

    [Fact]
    public void TerrainHeightSeamsMeetAtTheAverage()
    {
        Heightmap west = Map(0), east = Map(1);
        TerrainComp compiler = Spawn(Saved(_compiler, Vector3.zero));
        // The west map's edits raise its east edge by 2.
        for (int z = 0; z <= 64; z++) compiler.m_levelDelta[z * 65 + 64] = 2f;
        east.Regenerate();
        west.Regenerate();
        east.LateUpdate();
        // After the rebuild both sides of the seam read 1, the average of 2 and 0; the column just
        // inside, 63, stays 0.
        Assert.Equal(1f, west.GetHeight(64, 10));
        Assert.Equal(1f, east.GetHeight(0, 10));
        Assert.Equal(0f, west.GetHeight(63, 10));

        // Levelling the edge vertex (64, 42) to 5 starts from its generated height, 2.
        var level = new TerrainOp.Settings { m_levelOffset = 5f, m_levelRadius = 0.5f };
        compiler.InternalDoOperation(new Vector3(32f, 0f, 10f), level);
        Assert.Equal(5f, compiler.m_levelDelta[42 * 65 + 64]);
        Assert.Equal(1f, west.GetHeight(64, 42));
        // A null settings object throws, and the seam height read afterwards is still 1.
        Assert.Throws<NullReferenceException>(() => compiler.InternalDoOperation(new Vector3(32f, 0f, 10f), null));
        Assert.Equal(1f, west.GetHeight(64, 42));

        // With the fix off, each map keeps its own edge height: the west edge goes back to 2 and
        // the east edge to 0. The finally turns the shared entry back on.
        HeightSeamReconcilePatch.Enabled.Entry.Value = false;
        try
        {
            west.LateUpdate();
            east.LateUpdate();
            Assert.Equal(2f, west.GetHeight(64, 10));
            Assert.Equal(0f, east.GetHeight(0, 10));
        }
        finally
        {
            HeightSeamReconcilePatch.Enabled.Entry.Value = true;
        }
    }
}
