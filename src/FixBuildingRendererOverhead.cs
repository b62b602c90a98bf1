/*
 * Prepares placed building pieces to be drawn from plain data. PieceMeshCopy extracts each mesh's
 * positions, normals, tangents, first UV set and triangles. It reads readable meshes on the CPU at
 * once, and other meshes through queued asynchronous GPU readbacks of their vertex and index
 * buffers, caching the result or the failure per mesh. PieceRenderTemplate checks a WearNTear
 * piece (scripts per prefab, rigidbody, renderers, materials, LOD groups) and either fills
 * PiecePart and PieceLodGroup lists or returns a reason string, and ChooseLevel later picks an LOD
 * level from camera distance. Non-readable meshes only advance while Pump is called repeatedly
 * after Get, and each class has a Clear that drops its cached state. ReflectionProbeRender follows
 * one reflection probe render and gives the probe its full size once that render finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = ValheimCommunityPatch.Logger;

namespace ValheimCommunityPatch
{
    /// <summary>
    /// A non-readable mesh moves from Waiting into InProgress and then into Ready or Failed. It
    /// stays in Requested from Get's enqueue until Pump settles or drops it, so it is queued at
    /// most once.
    /// </summary>
    internal static class PieceMeshCopy
    {
        // Up to two readbacks at once.
        private const int InFlight = 2;

        // The meshes decoded so far.
        private readonly static Dictionary<Mesh, PieceMeshData> Ready = new Dictionary<Mesh, PieceMeshData>();

        /// <summary>
        /// Meshes that could not be read; Get answers null with failed true for them until Clear.
        /// </summary>
        private readonly static HashSet<Mesh> Failed = new HashSet<Mesh>();
        private readonly static Queue<Mesh> Waiting = new Queue<Mesh>();
        /// <summary>
        /// Guards Waiting against duplicates: Get enqueues a mesh only when adding it here
        /// succeeds.
        /// </summary>
        private readonly static HashSet<Mesh> Requested = new HashSet<Mesh>();

        /// <summary>
        /// Readbacks started and not yet collected; Pump keeps no more than InFlight of them
        /// running.
        /// </summary>
        private readonly static List<Pending> InProgress = new List<Pending>();

        /// <summary>
        /// One entry per mesh. Buffers and Requests are parallel, with one slot per vertex stream
        /// followed by a last slot for the index buffer.
        /// </summary>
        private sealed class Pending
        {
            public Mesh Mesh;
            public GraphicsBuffer[] Buffers;
            public AsyncGPUReadbackRequest[] Requests;
        }

        /// <summary>
        /// Counts readbacks that Start launched successfully, not ones that finished; Clear does
        /// not reset it.
        /// </summary>
        internal static int GpuReads { get; private set; }

        /// <summary>
        /// Read from the set, so it drops back to zero after Clear.
        /// </summary>
        internal static int Failures { get { return Failed.Count; } }

        // The mesh decoded, or null with failed false when it may still arrive.
        internal static PieceMeshData Get(Mesh mesh, out bool failed)
        {
            failed = Failed.Contains(mesh);
            if (failed) { return null; }
            PieceMeshData data;
            if (Ready.TryGetValue(mesh, out data)) { return data; }
            if (mesh.isReadable)
            {
                // A readable mesh is read on the CPU at once; a refused read is the same as any failed one.
                data = TryRead(mesh, FromCpu);
                failed = data == null;
                return data;
            }
            if (Requested.Add(mesh)) { Waiting.Enqueue(mesh); }
            return null;
        }

        /// <summary>
        /// Must be called repeatedly for queued meshes to progress. It first collects finished
        /// readbacks, walking backwards so RemoveAt does not skip an entry, then starts new ones
        /// from Waiting.
        /// </summary>
        internal static void Pump()
        {
            for (int i = InProgress.Count - 1; i >= 0; i--)
            {
                Pending p = InProgress[i];
                bool done = true;
                bool error = false;
                foreach (AsyncGPUReadbackRequest r in p.Requests)
                {
                    // An entry is handled only when all of its requests are done; an error in any
                    // one of them fails the whole mesh.
                    if (!r.done) { done = false; break; }
                    if (r.hasError) { error = true; }
                }
                if (!done) { continue; }
                InProgress.RemoveAt(i);
                // A mesh destroyed while its readback ran compares equal to null, and Fail then
                // records nothing for it.
                if (error || p.Mesh == null) { Fail(p.Mesh, "the GPU readback failed"); }
                else
                {
                    // The last request is the index buffer, so the vertex streams are every
                    // request but the last. ToArray copies the bytes into managed arrays before
                    // the buffers are disposed below.
                    byte[][] streams = new byte[p.Requests.Length - 1][];
                    for (int s = 0; s < streams.Length; s++) { streams[s] = p.Requests[s].GetData<byte>(0).ToArray(); }
                    byte[] index = p.Requests[p.Requests.Length - 1].GetData<byte>(0).ToArray();
                    // TryRead itself stores the result in Ready or marks the mesh failed, so its
                    // return value is not needed here.
                    TryRead(p.Mesh, m => FromBytes(m, streams, index));
                }
                // Buffers are released whether the decode succeeded or not.
                foreach (GraphicsBuffer b in p.Buffers) { if (b != null) { b.Dispose(); } }
                Requested.Remove(p.Mesh);
            }
            while (InProgress.Count < InFlight && Waiting.Count > 0)
            {
                Mesh mesh = Waiting.Dequeue();
                // A mesh that was destroyed or already settled while waiting is dropped without a
                // readback.
                if (mesh == null || Ready.ContainsKey(mesh) || Failed.Contains(mesh))
                {
                    Requested.Remove(mesh);
                    continue;
                }
                // Start has already recorded the failure; only the Requested mark is left to drop.
                if (!Start(mesh)) { Requested.Remove(mesh); }
            }
        }

        /// <summary>
        /// Disposes the buffers of readbacks still running and forgets every queued, ready and
        /// failed mesh, so the next Get reads each mesh again.
        /// </summary>
        internal static void Clear()
        {
            foreach (Pending p in InProgress)
            {
                foreach (GraphicsBuffer b in p.Buffers) { if (b != null) { b.Dispose(); } }
            }
            InProgress.Clear();
            Waiting.Clear();
            Requested.Clear();
            Ready.Clear();
            Failed.Clear();
        }

        // Returns false when the readback cannot start, with the buffers released.
        private static bool Start(Mesh mesh)
        {
            // A mesh with 2 vertex streams uses slots 0 and 1 for them and slot 2 for its index
            // buffer.
            Pending p = new Pending { Mesh = mesh, Buffers = new GraphicsBuffer[mesh.vertexBufferCount + 1] };
            p.Requests = new AsyncGPUReadbackRequest[p.Buffers.Length];
            try
            {
                for (int s = 0; s < mesh.vertexBufferCount; s++)
                {
                    p.Buffers[s] = mesh.GetVertexBuffer(s);
                    p.Requests[s] = AsyncGPUReadback.Request(p.Buffers[s]);
                }
                p.Buffers[mesh.vertexBufferCount] = mesh.GetIndexBuffer();
                p.Requests[mesh.vertexBufferCount] = AsyncGPUReadback.Request(p.Buffers[mesh.vertexBufferCount]);
                // Counted and tracked only once every request, index buffer included, has started.
                GpuReads++;
                InProgress.Add(p);
                return true;
            }
            catch (Exception e)
            {
                // Buffers fetched before the exception are released; slots not reached are still
                // null and skipped.
                foreach (GraphicsBuffer b in p.Buffers) { if (b != null) { b.Dispose(); } }
                Fail(mesh, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs read and caches its result in Ready; if read throws, the mesh is marked failed and
        /// null is returned.
        /// </summary>
        private static PieceMeshData TryRead(Mesh mesh, Func<Mesh, PieceMeshData> read)
        {
            PieceMeshData data;
            try { data = read(mesh); }
            catch (Exception e) { Fail(mesh, e.Message); return null; }
            Ready[mesh] = data;
            return data;
        }

        private static void Fail(Mesh mesh, string why)
        {
            // A null or destroyed mesh cannot be added or named, so the failure goes unrecorded.
            if (mesh == null) { return; }
            Failed.Add(mesh);
            Logger.LogDebug("Fix Building Renderer Overhead: mesh '" + mesh.name + "' could not be read (" + why + "); its pieces stay as they are.");
        }

        // Reads a readable mesh from its managed arrays. A submesh that is not triangles throws, and the caller marks
        // the mesh failed.
        private static PieceMeshData FromCpu(Mesh m)
        {
            // Every array in the result gets exactly one entry per vertex.
            int n = m.vertexCount;
            PieceMeshData d = new PieceMeshData { Pos = m.vertices, Nrm = m.normals, Tan = m.tangents };
            List<Vector2> uv = new List<Vector2>(n);
            m.GetUVs(0, uv);
            // Absent attributes become zero-filled arrays; a 24-vertex mesh without UV0 fills uv
            // with 0 entries and so gets 24 zero vectors.
            d.UV = uv.Count == n ? uv.ToArray() : new Vector2[n];
            if (d.Nrm.Length != n) { d.Nrm = new Vector3[n]; }
            if (d.Tan.Length != n) { d.Tan = new Vector4[n]; }
            d.Tris = new int[m.subMeshCount][];
            for (int i = 0; i < m.subMeshCount; i++)
            {
                if (m.GetTopology(i) != MeshTopology.Triangles) { throw new InvalidOperationException("not triangles"); }
                d.Tris[i] = m.GetTriangles(i);
            }
            return d;
        }

        /// <summary>
        /// Decodes the same four attributes from raw stream bytes. Vertex v's value starts at v *
        /// stride + offset within its stream, so with stride 32 and a normal offset of 12, vertex
        /// 3's normal begins at byte 108.
        /// </summary>
        private static PieceMeshData FromBytes(Mesh m, byte[][] streams, byte[] index)
        {
            int n = m.vertexCount;
            PieceMeshData d = new PieceMeshData
            {
                Pos = new Vector3[n],
                Nrm = new Vector3[n],
                Tan = new Vector4[n],
                UV = new Vector2[n]
            };
            foreach (VertexAttributeDescriptor a in m.GetVertexAttributes())
            {
                if (a.attribute != VertexAttribute.Position && a.attribute != VertexAttribute.Normal
                    && a.attribute != VertexAttribute.Tangent && a.attribute != VertexAttribute.TexCoord0) { continue; }
                // Attributes the mesh lacks are never visited and keep their zero-filled arrays.
                int stride = m.GetVertexBufferStride(a.stream);
                int at = m.GetVertexAttributeOffset(a.attribute);
                byte[] data = streams[a.stream];
                for (int v = 0; v < n; v++)
                {
                    Vector4 val = Read(data, v * stride + at, a.format, a.dimension);
                    // val is a Vector4; assigning it to a Vector3 or Vector2 keeps only the
                    // leading components.
                    if (a.attribute == VertexAttribute.Position) { d.Pos[v] = val; }
                    else if (a.attribute == VertexAttribute.Normal) { d.Nrm[v] = val; }
                    else if (a.attribute == VertexAttribute.Tangent) { d.Tan[v] = val; }
                    else { d.UV[v] = val; }
                }
            }
            bool fmt32 = m.indexFormat == IndexFormat.UInt32;
            d.Tris = new int[m.subMeshCount][];
            for (int sub = 0; sub < m.subMeshCount; sub++)
            {
                SubMeshDescriptor s = m.GetSubMesh(sub);
                if (s.topology != MeshTopology.Triangles) { throw new InvalidOperationException("not triangles"); }
                int[] t = new int[s.indexCount];
                for (int i = 0; i < t.Length; i++)
                {
                    int at = s.indexStart + i;
                    // Indices are read at indexStart + i in 2- or 4-byte units and shifted by
                    // baseVertex; with 16-bit indices and indexStart 6, the first index is read at
                    // byte 12.
                    t[i] = (int)(fmt32 ? BitConverter.ToUInt32(index, at * 4) : BitConverter.ToUInt16(index, at * 2)) + s.baseVertex;
                }
                d.Tris[sub] = t;
            }
            return d;
        }

        // One attribute of one vertex. Formats Unity reports for the attributes a mesh carries.
        private static Vector4 Read(byte[] b, int at, VertexAttributeFormat f, int dimension)
        {
            Vector4 v = Vector4.zero;
            for (int i = 0; i < Mathf.Min(dimension, 4); i++)
            {
                switch (f)
                {
                    case VertexAttributeFormat.Float32: v[i] = BitConverter.ToSingle(b, at + i * 4); break;
                    case VertexAttributeFormat.Float16: v[i] = Mathf.HalfToFloat(BitConverter.ToUInt16(b, at + i * 2)); break;
                    case VertexAttributeFormat.UNorm8: v[i] = b[at + i] / 255f; break;
                    case VertexAttributeFormat.SNorm8: v[i] = Mathf.Max((sbyte)b[at + i] / 127f, -1f); break;
                    case VertexAttributeFormat.UNorm16: v[i] = BitConverter.ToUInt16(b, at + i * 2) / 65535f; break;
                    case VertexAttributeFormat.SNorm16: v[i] = Mathf.Max(BitConverter.ToInt16(b, at + i * 2) / 32767f, -1f); break;
                    default: throw new InvalidOperationException("vertex format " + f);
                }
            }
            return v;
        }
    }

    // One LODGroup a piece's renderers belong to, with the measurements level choice needs.
    internal sealed class PieceLodGroup
    {
        public LODGroup Group;
        /// <summary>
        /// World-space reference point; ChooseLevel measures camera distance from it.
        /// </summary>
        public Vector3 WorldRef;
        /// <summary>
        /// Group size times the largest absolute axis of the lossy scale.
        /// </summary>
        public float WorldSize;
        /// <summary>
        /// One transition height per LOD, in LOD order.
        /// </summary>
        public float[] Heights;
        /// <summary>
        /// Set by Collect; true only when every renderer in every level is one of the collected
        /// renderers.
        /// </summary>
        public bool Owned;
    }

    // A drawable surface taken once; everything after reads back plain data.
    internal sealed class PiecePart
    {
        public MeshRenderer Renderer;
        public Mesh Mesh;
        public int Submesh;
        public Material Material;
        public Matrix4x4 LocalToWorld;
        public PieceLodGroup Lod;
        /// <summary>
        /// Index of the first LOD listing this renderer; 0 when it has no LODGroup or the group
        /// does not list it.
        /// </summary>
        public int Level;
    }

    // Decides what a placed piece may draw as, or says why not.
    internal static class PieceRenderTemplate
    {
        /// <summary>
        /// Only materials whose shader has exactly this name can pass MaterialBlocker.
        /// </summary>
        private const string PieceShader = "Custom/Piece";

        // Scripts a drawn piece may carry. Everything else, including unknown ones, keeps the piece real.
        private readonly static HashSet<Type> AllowedScripts = new HashSet<Type>
        {
            typeof(WearNTear), typeof(Piece), typeof(ZNetView), typeof(RandomMaterialValues),
            typeof(RandomPieceRotation), typeof(DropOnDestroyed), typeof(EffectArea), typeof(HoverText),
            typeof(LodFadeInOut), typeof(MaterialManNotifier), typeof(SimpleMeshCombine)
        };

        private readonly static int ValueNoise = Shader.PropertyToID("_ValueNoise");
        private readonly static int ValueNoiseVertex = Shader.PropertyToID("_ValueNoiseVertex");

        /// <summary>
        /// Script verdicts keyed by prefab hash, so every instance of a prefab shares the answer
        /// worked out for the first one checked; a null value means the scripts pass.
        /// </summary>
        private readonly static Dictionary<int, string> PrefabVerdict = new Dictionary<int, string>();
        /// <summary>
        /// Material verdicts cached per material; a null value means the material is usable.
        /// </summary>
        private readonly static Dictionary<Material, string> MaterialVerdict = new Dictionary<Material, string>();

        /// <summary>
        /// Scratch lists shared by all calls and refilled by each one.
        /// </summary>
        private readonly static List<MonoBehaviour> ScriptBuffer = new List<MonoBehaviour>();
        private readonly static List<MeshRenderer> Renderers = new List<MeshRenderer>();
        private readonly static List<Material> Materials = new List<Material>();

        internal static void Clear()
        {
            PrefabVerdict.Clear();
            MaterialVerdict.Clear();
        }

        // Null with the parts filled, or the reason with nothing in a usable state.
        internal static string Collect(WearNTear w, List<PiecePart> parts, List<MeshRenderer> renderers, List<PieceLodGroup> groups)
        {
            // The caller's lists are cleared first, then filled renderer by renderer until a
            // blocker returns early.
            parts.Clear();
            renderers.Clear();
            groups.Clear();
            ZNetView nview = w.m_nview;
            if (nview == null || nview.m_ghost || !nview.IsValid()) { return "not placed"; }
            int prefab = nview.GetZDO().GetPrefab();
            string verdict;
            if (!PrefabVerdict.TryGetValue(prefab, out verdict))
            {
                verdict = Scripts(w);
                PrefabVerdict[prefab] = verdict;
            }
            if (verdict != null) { return verdict; }
            // A Rigidbody on the piece or any of its parents rejects it.
            if (w.GetComponentInParent<Rigidbody>() != null) { return "moves"; }

            Transform wet = w.m_wet != null ? w.m_wet.transform : null;
            // Inactive children are excluded; the false argument leaves them out.
            w.GetComponentsInChildren(false, Renderers);
            foreach (MeshRenderer r in Renderers)
            {
                // Hidden renderers and snow overlays are skipped rather than blocking the piece.
                if (!r.enabled || r.forceRenderingOff) { continue; }
                if (r == w.m_snow || r == w.m_snowWorn || r == w.m_snowBroken) { continue; }
                // Everything under the wet object is skipped as well.
                if (wet != null && r.transform.IsChildOf(wet)) { continue; }
                MeshFilter f = r.GetComponent<MeshFilter>();
                Mesh mesh = f != null ? f.sharedMesh : null;
                if (mesh == null) { return "renderer without a mesh"; }
                if (mesh.vertexCount > PieceMerge.MaxVertices) { return "mesh too large"; }
                if (r.additionalVertexStreams != null) { return "extra vertex streams"; }
                Matrix4x4 l2w = r.localToWorldMatrix;
                // A negative determinant means a mirroring scale such as (-1, 1, 1); zero means a
                // collapsed transform. Both are rejected.
                if (l2w.determinant <= 0f) { return "mirrored"; }
                r.GetSharedMaterials(Materials);
                // Material i is paired with submesh i, so more materials than submeshes is
                // rejected, while fewer leaves the extra submeshes without a part.
                if (Materials.Count == 0 || Materials.Count > mesh.subMeshCount) { return "material count"; }

                PieceLodGroup lod = null;
                int level = 0;
                LODGroup g = r.GetComponentInParent<LODGroup>();
                if (g != null)
                {
                    if (g.fadeMode == LODFadeMode.CrossFade) { return "cross-faded LOD"; }
                    lod = LodOf(g, r, groups, out level);
                }
                for (int i = 0; i < Materials.Count; i++)
                {
                    Material m = Materials[i];
                    string why = MaterialBlocker(m);
                    if (why != null) { return why; }
                    // One part per material and submesh, all sharing the renderer's matrix, LOD
                    // group and level.
                    parts.Add(new PiecePart { Renderer = r, Mesh = mesh, Submesh = i, Material = m, LocalToWorld = l2w, Lod = lod, Level = level });
                }
                renderers.Add(r);
            }
            if (parts.Count == 0) { return "nothing drawn"; }

            // An LODGroup counts as ours only when every level holds nothing but renderers counted here; otherwise it is
            // left wholly alone rather than split in two.
            foreach (PieceLodGroup g in groups)
            {
                // Null slots in a level are ignored; any other renderer, including one that is not
                // a MeshRenderer, clears Owned.
                g.Owned = true;
                LOD[] lods = g.Group.GetLODs();
                for (int i = 0; i < lods.Length; i++)
                {
                    foreach (Renderer r in lods[i].renderers)
                    {
                        if (r == null) { continue; }
                        MeshRenderer m = r as MeshRenderer;
                        if (m == null || !renderers.Contains(m)) { g.Owned = false; }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Includes inactive children and compares exact types, so a subclass of an allowed script
        /// still blocks; the first blocker's type name becomes the reason.
        /// </summary>
        private static string Scripts(WearNTear w)
        {
            w.GetComponentsInChildren(true, ScriptBuffer);
            foreach (MonoBehaviour s in ScriptBuffer)
            {
                if (s == null) { continue; }
                if (!AllowedScripts.Contains(s.GetType())) { return "script " + s.GetType().Name; }
            }
            return null;
        }

        private static string MaterialBlocker(Material m)
        {
            if (m == null) { return "missing material"; }
            string v;
            if (MaterialVerdict.TryGetValue(m, out v)) { return v; }
            if (m.shader == null || m.shader.name != PieceShader) { v = "shader " + (m.shader != null ? m.shader.name : "missing"); }
            // Queues past the opaque geometry draw after the opaque batch; a second opaque path would sort wrong against them.
            else if (m.renderQueue >= (int)RenderQueue.GeometryLast) { v = "transparent"; }
            // Per-object noise values differ per copy, so copies of one mesh cannot share a material unless the
            // value noise is taken per vertex.
            else if (m.HasProperty(ValueNoise) && m.GetFloat(ValueNoise) > 0f)
            {
                // The per-vertex switch counts as on at 0.5 or more; when it is absent, noise
                // above zero blocks the material.
                if (!m.HasProperty(ValueNoiseVertex) || m.GetFloat(ValueNoiseVertex) < 0.5f) { v = "per-object tint"; }
            }
            MaterialVerdict[m] = v;
            return v;
        }

        /// <summary>
        /// Returns the first level listing r, or level 0 with no group when the group does not list
        /// r. Groups are shared by a linear search of groups, so each LODGroup yields one
        /// PieceLodGroup per Collect call.
        /// </summary>
        private static PieceLodGroup LodOf(LODGroup g, Renderer r, List<PieceLodGroup> groups, out int level)
        {
            LOD[] lods = g.GetLODs();
            level = -1;
            for (int i = 0; i < lods.Length && level < 0; i++)
            {
                if (Array.IndexOf(lods[i].renderers, r) >= 0) { level = i; }
            }
            if (level < 0) { level = 0; return null; }
            foreach (PieceLodGroup p in groups)
            {
                if (p.Group == g) { return p; }
            }
            Vector3 sc = g.transform.lossyScale;
            PieceLodGroup lod = new PieceLodGroup
            {
                Group = g,
                WorldRef = g.transform.TransformPoint(g.localReferencePoint),
                WorldSize = g.size * Mathf.Max(Mathf.Abs(sc.x), Mathf.Max(Mathf.Abs(sc.y), Mathf.Abs(sc.z))),
                Heights = Array.ConvertAll(lods, l => l.screenRelativeTransitionHeight)
            };
            groups.Add(lod);
            return lod;
        }

        // First level, from maxLevel on, whose transition height the piece's screen fraction reaches; the level count
        // when none does.
        internal static int ChooseLevel(PieceLodGroup lod, Vector3 camera, float halfTan, float lodBias, int maxLevel)
        {
            float d = Vector3.Distance(lod.WorldRef, camera) / lodBias;
            // Fraction is the share of the screen height the group covers. With WorldSize 4,
            // distance 20, lodBias 1 and halfTan 0.5 it is 2 / 10 = 0.2, so the first level whose
            // height is 0.2 or less is picked. A camera at the reference point gives MaxValue and
            // so picks maxLevel itself.
            float fraction = d <= 0.0001f ? float.MaxValue : lod.WorldSize * 0.5f / (d * halfTan);
            for (int i = maxLevel; i < lod.Heights.Length; i++)
            {
                if (fraction >= lod.Heights[i]) { return i; }
            }
            // One past the last level when no height is reached, or when maxLevel is already past
            // the end.
            return lod.Heights.Length;
        }
    }

    static class ReflectionProbeRender
    {
        private const float HoldSlack = 0.001f;

        private static readonly Vector3 FullSize = new Vector3(2000f, 1000f, 2000f);

        /// <summary>
        /// Set by Force; Tick waits while the timer stays infinite and then takes the render id and
        /// probe seen on the first tick after that.
        /// </summary>
        private static bool _pending;
        private static ReflectionProbe _probe;
        private static int _renderId = -1;
        private static int _tickFrame = -1;

        internal static bool PendingForce { get { return _pending; } }

        internal static void Force(ReflectionUpdate r)
        {
            r.m_updateTimer = float.PositiveInfinity;
            _pending = true;
        }

        /// <summary>
        /// Takes the current render and probe at once, cancelling any pending Force.
        /// </summary>
        internal static void Adopt(ReflectionUpdate r)
        {
            r.m_updateTimer = 0f;
            _pending = false;
            _renderId = r.m_renderID;
            _probe = r.m_current;
        }

        // Keeps the update timer just short of its interval.
        internal static void Hold(ReflectionUpdate r, float dt)
        {
            // With interval 5 and dt 0.02, a timer of 4.99 would reach 5.01, so it is set to
            // 4.979; the next frame's dt then brings it to 4.999, still short of the interval.
            if (r.m_updateTimer + dt > r.m_interval)
            {
                r.m_updateTimer = r.m_interval - dt - HoldSlack;
            }
        }

        internal static void Clear()
        {
            _pending = false;
            _renderId = -1;
            _probe = null;
        }

        // Once a frame: after the tracked render finishes, the probe gets its full size.
        internal static void Tick(ReflectionUpdate r)
        {
            int frame = Time.frameCount;
            // Several callers in one frame run the body only once.
            if (_tickFrame == frame) { return; }
            _tickFrame = frame;
            if (_pending)
            {
                if (float.IsPositiveInfinity(r.m_updateTimer)) { return; }
                _pending = false;
                _renderId = r.m_renderID;
                _probe = r.m_current;
            }
            if (object.ReferenceEquals(_probe, null)) { return; }
            // Tracking stops when a new render has started, the current probe has changed, or the
            // timer has reached the transition duration.
            if (_renderId != r.m_renderID || !object.ReferenceEquals(_probe, r.m_current) || r.m_updateTimer >= r.m_transitionDuration)
            {
                _renderId = -1;
                _probe = null;
                return;
            }
            if (!_probe.IsFinishedRendering(_renderId)) { return; }
            // Reached only after the tracked render reports finished; the probe is never resized
            // back by this code.
            _probe.size = FullSize;
        }
    }
}
