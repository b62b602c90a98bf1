/*
 * Each test places pieces through Piece, which builds an object with a network view, a WearNTear
 * and one child model drawing a quad mesh. Frame moves the engine clock on by a quarter second and
 * runs LateUpdate, and RunUntil repeats frames until the pieces' own renderers are forced off,
 * which the tests take as the sign that they are drawn from merged meshes. Entry reaches the
 * patch's private ById table to get a piece's PieceEntry. Drawn and Indices read the merged
 * meshes' vertex and index buffers back from the GPU, so that the drawn triangles can be compared
 * with the quad's corners shifted into cell space. Objects go into _made and are destroyed by
 * Cleanup, while config values a test switches are restored in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimCommunityPatch;
using ValheimCommunityPatch.Patches.Performance;
using Xunit;

// Building Render Batching: pieces drawn from merged meshes per 16 m cell, driven frame by frame
// through MonoUpdaters.LateUpdate as the game drives it.
[Collection("Plugin")]
public class BatchingTests
{
    /// <summary>
    /// A 1 m by 2 m quad in the XY plane; QuadTris splits it into two triangles, so Corners always
    /// gives six points.
    /// </summary>
    private static readonly Vector3[] Quad = { new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(1f, 2f, 0f), new Vector3(0f, 2f, 0f) };
    private static readonly int[] QuadTris = { 0, 1, 2, 0, 2, 3 };
    /// <summary>
    /// These statics are created once by the first constructor that finds them missing and are then
    /// shared by every test in the class; _now carries the fake clock from one test to the next.
    /// </summary>
    private static MonoUpdaters _updaters;
    private static Material _material;
    private static float _now;
    /// <summary>
    /// xUnit makes a new instance for each test, so this list holds only the current test's
    /// objects.
    /// </summary>
    private readonly List<GameObject> _made = new List<GameObject>();

    public BatchingTests(PluginFixture fixture)
    {
        if (ZNetScene.instance == null) new GameObject("scene").AddComponent<ZNetScene>();
        if (MaterialMan.instance == null) new GameObject("materials").AddComponent<MaterialMan>();
        if (_updaters == null) _updaters = new GameObject("updaters").AddComponent<MonoUpdaters>();
        // Every piece shares this one material, so the pieces can be merged together.
        if (_material == null) _material = new Material(Shader.Find("Custom/Piece"));
    }

    [Fact]
    public void PiecesOfTwoCellsAreDrawnFromMergedMeshesInCellSpace()
    {
        // Baseline taken first, so the later check counts only the GPU reads caused by this test.
        int gpuReads = PieceMeshCopy.GpuReads;
        PieceRenderBatchPatch.Verify.Value = true;
        try
        {
            // Piece a at x = 2 lies in cell 0 (0 to 16 m); piece b at x = 20 lies in cell 1 (16 to
            // 32 m).
            WearNTear a = Piece(new Vector3(2f, 0f, 3f), Mesh(true));
            // Not readable on the CPU, so it is read back from the GPU buffers.
            WearNTear b = Piece(new Vector3(20f, 0f, 3f), Mesh(false));
            RunUntil(() => Hidden(a) && Hidden(b));

            Assert.NotSame(Entry(a).Cell, Entry(b).Cell);
            // Cell 0 starts at the origin in x and z, so piece a's corners keep their world offset
            // (2, 0, 3).
            Assert.Equal(Corners(new Vector3(2f, 0f, 3f)), Drawn(a));
            // Cell 1 starts at x = 16.
            Assert.Equal(Corners(new Vector3(4f, 0f, 3f)), Drawn(b));
            // Piece b's mesh was made unreadable by Mesh(false), so merging it needs at least one
            // GPU read.
            Assert.True(PieceMeshCopy.GpuReads > gpuReads);

            // Two seconds of frames give the verifier two passes over the pieces.
            for (int i = 0; i < 8; i++) Frame();
            Assert.False(PluginFixture.Logged("verify:"));
            // Neither a verifier mismatch nor any error from the fix may appear in the log.
            Assert.False(PluginFixture.Logged("[Error]", "Fix Building Renderer Overhead"));
        }
        finally
        {
            PieceRenderBatchPatch.Verify.Value = false;
            Cleanup();
        }
    }

    [Fact]
    public void MergedCellSwitchesAndCullsAtItsPiecesDistances()
    {
        try
        {
            WearNTear w = Piece(new Vector3(-60f, 0f, -60f), Mesh(true));
            LODGroup g = w.gameObject.AddComponent<LODGroup>();
            // One level, culled below 2% of screen height, with the piece's own renderer as its
            // only member; with size 2 this is 0.01 per metre.
            g.SetLODs(new[] { new LOD(0.02f, new Renderer[] { w.m_new.GetComponent<MeshRenderer>() }) });
            g.size = 2f;
            RunUntil(() => Hidden(w));

            // One level culled at 0.01 per metre; the switch keeps the fallback 0.025. The quad's
            // largest side is 2 m.
            LOD[] lods = Entry(w).Cell.Root.GetComponent<LODGroup>().GetLODs();
            // Both heights scale with the 2 m largest side: the switch is 0.025 × 2 = 0.05 and
            // culling is 0.01 × 2 = 0.02.
            Assert.Equal(0.05f, lods[0].screenRelativeTransitionHeight, 4);
            Assert.Equal(0.02f, lods[1].screenRelativeTransitionHeight, 4);
        }
        finally
        {
            Cleanup();
        }
    }

    [Fact]
    public void HighlightedPieceDrawsItselfUntilTheHighlightEnds()
    {
        try
        {
            WearNTear w = Piece(new Vector3(40f, 0f, 40f), Mesh(true));
            WearNTear other = Piece(new Vector3(42f, 0f, 40f), Mesh(true));
            RunUntil(() => Hidden(w) && Hidden(other));
            // The strips are copied out before the highlight, because the test checks those same
            // index ranges after the piece is pulled out and destroyed.
            PieceRange[] strips = Entry(w).Ranges.ToArray();

            // A colour set through MaterialMan on this piece makes the patch draw the piece itself
            // again on the next frame.
            MaterialMan.instance.SetValue(w.gameObject, ShaderProps._Color, new Color(1f, 0f, 0f, 1f));
            Frame();
            Assert.False(Hidden(w));
            // Every index in the piece's strips becomes 0, which collapses its triangles in the
            // merged mesh, so they draw nothing.
            Assert.All(strips, r => Assert.All(Indices(r), i => Assert.Equal(0, i)));

            MaterialMan.instance.ResetValue(w.gameObject, ShaderProps._Color);
            Frame();
            Assert.True(Hidden(w));
            // Piece w at (40, 0, 40) lies in the cell that starts at 32 m on both axes, so its
            // cell-space offset is (8, 0, 8).
            Assert.Equal(Corners(new Vector3(8f, 0f, 8f)), Drawn(w));

            // A destroyed piece's strips collapse; its neighbour keeps drawing.
            UnityEngine.Object.Destroy(w.gameObject);
            // The frame lets the patch react to the destroyed piece.
            Frame();
            Assert.All(strips, r => Assert.All(Indices(r), i => Assert.Equal(0, i)));
            // The neighbour at x = 42 sits 10 m into the same cell.
            Assert.Equal(Corners(new Vector3(10f, 0f, 8f)), Drawn(other));
        }
        finally
        {
            // Clearing the stored values leaves no highlight for later tests.
            MaterialMan.instance.m_blocks.Clear();
            Cleanup();
        }
    }

    [Fact]
    public void SwitchingTheEntryOffShowsEveryPieceAgain()
    {
        try
        {
            WearNTear w = Piece(new Vector3(-30f, 0f, 5f), Mesh(true));
            RunUntil(() => Hidden(w));
            // The merged mesh is kept so the test can check that switching the fix off destroys
            // it.
            Mesh merged = Entry(w).Ranges[0].Mesh.Mesh;

            PieceRenderBatchPatch.Enabled.Value = false;
            Frame();
            Assert.False(Hidden(w));
            // This uses Unity's overloaded ==, which is also true for a destroyed object;
            // Assert.Null would only check the reference.
            Assert.True(merged == null);
        }
        finally
        {
            PieceRenderBatchPatch.Enabled.Value = true;
            Cleanup();
        }
    }

    [Fact]
    public void DebrisOfAMergedPieceIsMadeFromItsRenderers()
    {
        Camera cam = null;
        try
        {
            Mesh mesh = Mesh(true);
            WearNTear w = Piece(new Vector3(60f, 0f, 60f), mesh);
            RunUntil(() => Hidden(w));
            // A main camera about 10 m from the piece, at 1 m height, is in place before the
            // fragments are made.
            cam = new GameObject("camera") { tag = "MainCamera" }.AddComponent<Camera>();
            cam.transform.position = new Vector3(60.5f, 1f, 50f);
            w.RPC_CreateFragments(0L);
            // Each fragment gets its own MaterialMan values; the game's own debris skips a renderer forced off.
            Assert.Contains(MaterialMan.instance.m_blocks.Values, c => c.m_assignedRenderers.Any(r => r.GetComponent<MeshFilter>().sharedMesh == mesh));
        }
        finally
        {
            if (cam != null) UnityEngine.Object.Destroy(cam.gameObject);
            MaterialMan.instance.m_blocks.Clear();
            Cleanup();
        }
    }

    /// <summary>
    /// UploadMeshData(true) drops the CPU copy of the mesh, so only its GPU buffers remain for the
    /// patch to read.
    /// </summary>
    private static Mesh Mesh(bool readable)
    {
        Mesh mesh = new Mesh { name = "wall" };
        mesh.vertices = Quad;
        mesh.triangles = QuadTris;
        if (!readable) mesh.UploadMeshData(true);
        return mesh;
    }

    // A placed piece whose one model draws the mesh.
    private WearNTear Piece(Vector3 at, Mesh mesh)
    {
        GameObject go = new GameObject("wood_wall");
        go.transform.position = at;
        go.AddComponent<ZNetView>().m_zdo = new ZDO { m_prefab = 4711 };
        // The model is stored in m_new, and its MeshRenderer is what Hidden checks.
        GameObject model = new GameObject("new");
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = _material;
        WearNTear w = go.AddComponent<WearNTear>();
        w.m_new = model;
        _made.Add(go);
        return w;
    }

    private void Cleanup()
    {
        foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
        // A frame after the destroys lets the patch drop the destroyed pieces before the next
        // test.
        Frame();
    }

    /// <summary>
    /// The patch sets forceRenderingOff on a piece's own renderer while the merged mesh draws it.
    /// </summary>
    private static bool Hidden(WearNTear w) => w.m_new.GetComponent<MeshRenderer>().forceRenderingOff;

    private static PieceEntry Entry(WearNTear w)
    {
        // ById is keyed by the WearNTear's instance ID; a piece the patch never registered makes
        // the indexer throw KeyNotFoundException.
        var byId = (Dictionary<int, PieceEntry>)typeof(PieceRenderBatchPatch).GetField("ById", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        return byId[w.GetInstanceID()];
    }

    // The quad's triangle corners moved by the offset.
    private static Vector3[] Corners(Vector3 offset) => QuadTris.Select(i => Quad[i] + offset).ToArray();

    // The corners a piece's strips draw, read back from its merged meshes.
    private static Vector3[] Drawn(WearNTear w)
    {
        var corners = new List<Vector3>();
        foreach (PieceRange r in Entry(w).Ranges)
        {
            Mesh m = r.Mesh.Mesh;
            // The first 12 bytes of each vertex in stream 0 are read as the position's x, y and z
            // floats; the stride steps from one vertex to the next.
            int stride = m.GetVertexBufferStride(0);
            byte[] v = ReadBack(m.GetVertexBuffer(0));
            foreach (int i in Indices(r))
                corners.Add(new Vector3(BitConverter.ToSingle(v, i * stride), BitConverter.ToSingle(v, i * stride + 4), BitConverter.ToSingle(v, i * stride + 8)));
        }
        return corners.ToArray();
    }

    private static int[] Indices(PieceRange r)
    {
        byte[] ix = ReadBack(r.Mesh.Mesh.GetIndexBuffer());
        // Indices are read as 16-bit values, two bytes each; for example, Start 6 and Count 6 read
        // bytes 12 to 23.
        return Enumerable.Range(r.Start, r.Count).Select(i => (int)BitConverter.ToUInt16(ix, i * 2)).ToArray();
    }

    private static byte[] ReadBack(GraphicsBuffer buffer)
    {
        // The GraphicsBuffer handed out by GetVertexBuffer or GetIndexBuffer is disposed once its
        // bytes are copied.
        using (buffer) return AsyncGPUReadback.Request(buffer).GetData<byte>().ToArray();
    }

    // One frame of a quarter second.
    private static void Frame()
    {
        // The clock never runs backwards: if another test left Time.time at 10060, the next frame
        // is at 10060.25.
        _now = Math.Max(_now, Math.Max(Time.time, Time.unscaledTime)) + 0.25f;
        Time.time = Time.unscaledTime = _now;
        Time.deltaTime = Time.unscaledDeltaTime = 0.25f;
        Time.frameCount++;
        // LateUpdate on MonoUpdaters is where the patch does its work each frame.
        _updaters.LateUpdate();
    }

    // The cells are merged on pool threads, so each frame leaves them a moment.
    private static void RunUntil(Func<bool> done)
    {
        // At most 200 frames, which is 50 s of game time and at least 1 s of real time because of
        // the sleeps; the assertion after the loop fails if the condition never holds.
        for (int i = 0; i < 200 && !done(); i++)
        {
            Frame();
            Thread.Sleep(5);
        }
        Assert.True(done());
    }
}
