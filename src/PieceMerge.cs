/*
 * Groups building pieces into square grid cells by world X and Z and draws each cell from a few
 * combined meshes, keyed by material, layer, shadow settings, LOD class and snow step, in place of
 * each piece's own renderers. Tick runs on the main thread: it applies finished builds a mesh at a
 * time while the frame has time left, then snapshots due cells and hands the merging to the thread
 * pool, two at most. A piece that is later removed or suspended has its triangles zeroed in place
 * through SetRanges, and Flush uploads those index changes. A cell is rebuilt once its changes
 * settle or its dead strips outnumber live ones, and an emptied cell is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimCommunityPatch
{
    // Draws a cell's building pieces from combined meshes instead
    // of one mesh of its own per piece.
    internal sealed class PieceMerge
    {
        /// <summary>
        /// Kept below 65536 so every index in a chunk fits the UInt16 index buffers that MakeMesh
        /// creates.
        /// </summary>
        internal const int MaxVertices = 65000;
        private static readonly int SnowLevel = Shader.PropertyToID("_SnowLevel");

        /// <summary>
        /// Snow is quantized to this many steps so pieces with nearly equal snow can share one
        /// merged mesh.
        /// </summary>
        private const int SnowSteps = 8;
        private const int BuildsInFlight = 2;
        private const float FirstBuildDelay = 1.5f;
        private const float RebuildDelay = 3f;
        private const float MinRebuildInterval = 5f;
        private const float ReclaimDelay = 10f;

        // Side of a grid cell.
        private readonly float _cellSize;

        // Parent of every combined mesh.
        private GameObject _root;

        /// <summary>
        /// Uploads skip Unity's bounds recalculation and index checks; MakeMesh sets the bounds
        /// itself from the chunk's own min and max.
        /// </summary>
        private const MeshUpdateFlags Quiet = MeshUpdateFlags.DontRecalculateBounds
            | MeshUpdateFlags.DontNotifyMeshUsers
            | MeshUpdateFlags.DontValidateIndices
            | MeshUpdateFlags.DontResetBoneBounds;

        /// <summary>
        /// Must match PackedVertex field for field: 12 bytes of position, 8 of normal, 8 of tangent
        /// and 8 of UV, 36 bytes a vertex. Reordering either one corrupts every merged mesh.
        /// </summary>
        private static readonly VertexAttributeDescriptor[] Layout =
        {
            new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.SNorm16, 4),
            new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.SNorm16, 4),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2)
        };

        // Whether index buffers can be written straight into the
        // GPU buffer; null until first tried.
        private bool? _gpuIndex;

        // Every cell, by its grid coordinates packed into a key.
        private readonly Dictionary<long, PieceCell> _cells = new Dictionary<long, PieceCell>();

        internal int Cells => _cells.Count;
        /// <summary>
        /// Running totals of live merged meshes and their vertices; MakeMesh adds to them and
        /// Release subtracts.
        /// </summary>
        internal int MeshCount;
        internal long VertexCount;
        internal int BuildsDone;
        /// <summary>
        /// Slowest single MakeMesh call seen, in milliseconds; it only ever grows.
        /// </summary>
        internal double WorstApplyMs;

        // Cells being merged on another thread or waiting to be
        // applied; at most two at a time.
        private readonly List<PieceBuild> _building = new List<PieceBuild>();

        // Combined meshes whose indices changed; uploaded in Flush.
        private readonly List<PieceGroupMesh> _dirty = new List<PieceGroupMesh>();

        // Empty cells set aside while the cells go through.
        private readonly List<PieceCell> _empty = new List<PieceCell>();

        // Pieces with a drawn mesh that could not be read.
        internal readonly List<PieceEntry> Unreadable = new List<PieceEntry>();

        internal PieceMerge(float cellSize)
        {
            _cellSize = cellSize;
        }

        /// <summary>
        /// The key holds the X cell in the high 32 bits and the Z cell in the low 32; the uint cast
        /// keeps a negative Z from spilling into the X half. Example with cell size 32 and position
        /// (-10, 0, 25): X cell -1, Z cell 0, key 0xFFFFFFFF00000000, origin (-32, 0, 0). Cells are
        /// created on first request and never merged.
        /// </summary>
        internal PieceCell CellFor(Vector3 position)
        {
            long key = ((long)Mathf.FloorToInt(position.x / _cellSize) << 32)
                ^ (uint)Mathf.FloorToInt(position.z / _cellSize);
            if (!_cells.TryGetValue(key, out PieceCell cell))
            {
                cell = new PieceCell
                {
                    Key = key,
                    Origin = new Vector3((int)(key >> 32) * _cellSize, 0f,
                        (int)unchecked((uint)key) * _cellSize)
                };
                _cells[key] = cell;
            }
            return cell;
        }

        /// <summary>
        /// Marks the cell for rebuilding and restarts its settle timer, so Due waits for a quiet
        /// spell after the latest change.
        /// </summary>
        internal static void Touch(PieceCell cell)
        {
            cell.Stale = true;
            cell.LastChange = Time.unscaledTime;
        }

        /// <summary>
        /// Zero or less gives step 0; any positive amount gives at least 1. Example: 0.3 × 8 = 2.4,
        /// rounded to 2; 0.01 rounds to 0 but is lifted to 1; anything above 1 stops at 8.
        /// </summary>
        internal static int SnowStep(float snow)
        {
            return snow <= 0f ? 0
                : Mathf.Clamp(Mathf.RoundToInt(snow * SnowSteps), 1, SnowSteps);
        }

        // A merged piece's own renderers are hidden only while it
        // is in a mesh and not suspended.
        internal static void SyncHidden(PieceEntry e)
        {
            bool hidden = e.InMesh && !e.Suspended;
            // Nothing is touched when the state is unchanged, so this is cheap to call after every
            // change.
            if (hidden == e.Hidden)
            {
                return;
            }
            e.Hidden = hidden;

            foreach (MeshRenderer r in e.Renderers)
            {
                if (r != null)
                {
                    r.forceRenderingOff = hidden;
                }
            }
            // Only LOD groups marked Owned are switched; others keep their own enabled state.
            foreach (PieceLodGroup lg in e.Groups)
            {
                if (lg.Group != null && lg.Owned)
                {
                    lg.Group.enabled = !hidden;
                }
            }
        }

        // A piece's strips are collapsed or restored where it stands;
        // no other piece in the mesh moves.
        internal void SetRanges(PieceEntry e, bool visible)
        {
            // Zeroed indices turn every triangle in the range into a degenerate one that draws
            // nothing. Restoring copies the built indices back from Orig, so vertex data is never
            // rewritten.
            foreach (PieceRange r in e.Ranges)
            {
                PieceGroupMesh m = r.Mesh;
                // A mesh already released by Release has a null Mesh and is skipped.
                if (m.Mesh == null)
                {
                    continue;
                }
                if (visible)
                {
                    Array.Copy(m.Orig, r.Start, m.Cur, r.Start, r.Count);
                }
                else
                {
                    Array.Clear(m.Cur, r.Start, r.Count);
                }
                // The new indices reach the GPU only at the next Flush.
                MarkDirty(m);
            }
        }

        /// <summary>
        /// Takes a piece out of its mesh and its cell. The strips stay in the mesh, zeroed, until
        /// the cell is rebuilt.
        /// </summary>
        internal void Detach(PieceEntry e)
        {
            bool wasInMesh = e.InMesh;
            if (wasInMesh)
            {
                SetRanges(e, false);
            }
            e.InMesh = false;
            e.Ranges.Clear();
            SyncHidden(e);
            // Bumping Gen makes a build snapshotted before this call see the piece as changed at
            // Swap, so its strips are cleared there.
            e.Gen++;

            PieceCell cell = e.Cell;
            if (cell == null)
            {
                return;
            }
            e.Cell = null;
            cell.Pieces.Remove(e);
            if (wasInMesh)
            {
                // Counts strips still occupying mesh space without drawing; Due rebuilds the cell
                // once these outnumber the live pieces.
                cell.Dead++;
            }
            // An empty cell is marked stale so the next Tick that finds it without a build
            // destroys and removes it.
            if (cell.Pieces.Count == 0)
            {
                cell.Stale = true;
                cell.LastChange = float.MinValue;
            }
            else if (!cell.Stale)
            {
                // A cell that is already built and not stale keeps its reclaim timer running from
                // the latest removal.
                cell.LastChange = Time.unscaledTime;
            }
        }

        /// <summary>
        /// The Dirty flag keeps a mesh from being queued twice between flushes.
        /// </summary>
        private void MarkDirty(PieceGroupMesh m)
        {
            if (m.Dirty)
            {
                return;
            }
            m.Dirty = true;
            _dirty.Add(m);
        }

        // Uploads the changed index buffers.
        internal void Flush()
        {
            // Each queued mesh's whole current index array is written, either into the GPU index
            // buffer or through the Mesh API.
            foreach (PieceGroupMesh m in _dirty)
            {
                m.Dirty = false;
                if (m.Mesh == null)
                {
                    continue;
                }
                if (m.Index != null)
                {
                    m.Index.SetData(m.Cur);
                }
                else
                {
                    m.Mesh.SetIndexBufferData(m.Cur, 0, 0, m.Cur.Length, Quiet);
                }
            }
            _dirty.Clear();
        }

        /// <summary>
        /// left is polled for remaining frame time; the work below stops as soon as it returns
        /// false.
        /// </summary>
        internal void Tick(Func<bool> left)
        {
            // Finished builds are handled first, before new work is started.
            for (int i = 0; i < _building.Count; i++)
            {
                PieceBuild build = _building[i];
                if (!build.Done)
                {
                    continue;
                }
                // A build that threw, or that its cell no longer points at, is thrown away and its
                // cell queued again.
                if (build.Error != null || build.Cell.Build != build)
                {
                    if (build.Error != null)
                    {
                        Logger.LogWarning("Fix Building Renderer Overhead: a cell build failed ("
                            + build.Error.Message + "); it is rebuilt.");
                    }
                    Discard(build);
                    _building.RemoveAt(i--);
                    Touch(build.Cell);
                    continue;
                }
                // Apply returns false when time ran out mid-build; the build stays in the list and
                // resumes from b.Applied on a later tick.
                if (Apply(build, left))
                {
                    _building.RemoveAt(i--);
                    BuildsDone++;
                }
                if (!left())
                {
                    return;
                }
            }

            // No new builds start while two are still in flight.
            if (_building.Count >= BuildsInFlight)
            {
                return;
            }
            float now = Time.unscaledTime;

            _empty.Clear();
            foreach (PieceCell cell in _cells.Values)
            {
                if (cell.Build != null)
                {
                    continue;
                }
                // Empty cells are only collected here, since the dictionary cannot be changed
                // while it is being enumerated.
                if (cell.Pieces.Count == 0)
                {
                    if (cell.Stale)
                    {
                        _empty.Add(cell);
                    }
                    continue;
                }
                if (!Due(cell, now))
                {
                    continue;
                }
                if (!left())
                {
                    break;
                }
                if (_building.Count >= BuildsInFlight)
                {
                    break;
                }
                // A null snapshot means the cell was put off; its timer has already been moved
                // forward.
                PieceBuild build = Snapshot(cell);
                if (build == null)
                {
                    continue;
                }
                // The cell is marked clean before the merge runs, so any change made during the
                // build marks it stale again and schedules another.
                cell.Stale = false;
                cell.Dead = 0;
                cell.LastBuild = now;
                cell.Build = build;
                _building.Add(build);
                // Run never throws; errors land in build.Error and Done is set either way, so the
                // first loop always collects it.
                ThreadPool.QueueUserWorkItem(_ => build.Run());
            }

            // Cells that have emptied are removed.
            foreach (PieceCell cell in _empty)
            {
                DestroyCellObjects(cell);
                _cells.Remove(cell.Key);
            }
        }

        /// <summary>
        /// Example: a built, clean cell with 5 dead strips and 4 pieces is rebuilt 10 seconds after
        /// its last change. A stale cell never built waits 1.5 seconds; a stale built cell waits 3
        /// seconds of quiet and at least 5 since its previous build.
        /// </summary>
        private static bool Due(PieceCell cell, float now)
        {
            if (!cell.Stale)
            {
                // A built cell is rebuilt to drop its dead pieces
                // once they outnumber the live ones.
                return cell.Dead > cell.Pieces.Count
                    && now - cell.LastChange >= ReclaimDelay;
            }
            if (cell.Root == null)
            {
                return now - cell.LastChange >= FirstBuildDelay;
            }
            return now - cell.LastChange >= RebuildDelay
                && now - cell.LastBuild >= MinRebuildInterval;
        }

        // Everything the merge reads is gathered here on the main
        // thread; the merging itself runs on another thread. A cell
        // with a mesh that cannot be read yet is put off.
        private PieceBuild Snapshot(PieceCell cell)
        {
            // Missing readable data only defers the cell; any piece with a failed read is added
            // once to Unreadable.
            bool defer = false;

            foreach (PieceEntry e in cell.Pieces)
            {
                foreach (PiecePart part in e.Parts)
                {
                    // A null copy with failed set is a mesh that is drawn but cannot be read. A
                    // null copy without it is a mesh still to be waited for.
                    if (PieceMeshCopy.Get(part.Mesh, out bool failed) != null)
                    {
                        continue;
                    }
                    if (failed)
                    {
                        if (!Unreadable.Contains(e))
                        {
                            Unreadable.Add(e);
                        }
                        continue;
                    }
                    defer = true;
                }
            }
            // While Unreadable holds any entry, from this cell or another, every cell is put off
            // here; nothing in this method empties that list.
            if (defer || Unreadable.Count > 0)
            {
                // Retried a quarter of a second later.
                cell.LastChange = Time.unscaledTime
                    - (cell.Root == null ? FirstBuildDelay : RebuildDelay)
                    + 0.25f;
                return null;
            }

            var build = new PieceBuild { Cell = cell };
            var near = new List<float>();
            var far = new List<float>();

            foreach (PieceEntry e in cell.Pieces)
            {
                // Members and Gens are parallel lists; Swap compares each entry's Gen against the
                // one recorded here.
                int member = build.Members.Count;
                build.Members.Add(e);
                build.Gens.Add(e.Gen);

                foreach (PieceLodGroup lg in e.Groups)
                {
                    // Each LOD height is divided by the group's world size so cells with groups of
                    // different size can share one per-size threshold.
                    if (lg.WorldSize <= 0f)
                    {
                        continue;
                    }
                    // The first height is where the near level ends;
                    // the last, where the group is culled.
                    if (lg.Heights.Length > 1)
                    {
                        near.Add(lg.Heights[0] / lg.WorldSize);
                    }
                    far.Add(lg.Heights[lg.Heights.Length - 1] / lg.WorldSize);
                }

                foreach (PiecePart part in e.Parts)
                {
                    // The piece's UV offset is in tiled texture space; dividing by the tiling
                    // turns it into mesh UV units. Example: offset 0.5 with tiling 2 gives a shift
                    // of 0.25. Zero tiling gives no shift.
                    Vector2 tile = part.Material.HasProperty("_MainTex")
                        ? part.Material.mainTextureScale : Vector2.one;
                    var item = new PieceBuild.Item
                    {
                        Member = member,
                        Data = PieceMeshCopy.Get(part.Mesh, out _),
                        Submesh = part.Submesh,
                        Matrix = Matrix4x4.Translate(-cell.Origin) * part.LocalToWorld,
                        UVShift = new Vector2(
                            tile.x != 0f ? e.UVOffset.x / tile.x : 0f,
                            tile.y != 0f ? e.UVOffset.y / tile.y : 0f)
                    };
                    var key = new PieceBuild.Key
                    {
                        Material = build.MaterialIndex(part.Material),
                        Layer = part.Renderer.gameObject.layer,
                        Shadow = (int)part.Renderer.shadowCastingMode,
                        Receive = part.Renderer.receiveShadows,
                        Snow = e.SnowBucket
                    };
                    // The last renderer seen for a material supplies the probe and rendering-layer
                    // settings copied onto its merged renderer.
                    build.Like[key.Material] = part.Renderer;

                    // Class 2 renderers are added to neither LOD list, so they are drawn at every
                    // distance; class 0 is near, class 1 far.
                    if (part.Lod == null)
                    {
                        key.Class = 2;
                        build.Add(key, item);
                    }
                    else if (part.Lod.Heights.Length == 1)
                    {
                        // A single level is drawn both near and far.
                        key.Class = 0;
                        // The part's vertices are written into both a near and a far mesh.
                        build.Add(key, item);
                        key.Class = 1;
                        build.Add(key, item);
                    }
                    else
                    {
                        key.Class = part.Level != 0 ? 1 : 0;
                        build.Add(key, item);
                    }
                }
            }

            // Fallbacks apply when no piece in the cell has a sized LOD group.
            build.SwitchPerSize = Median(near, 0.025f);
            build.CullPerSize = Median(far, 0.007f);
            return build;
        }

        /// <summary>
        /// Sorts the list in place and takes the upper middle on even counts. Example: [0.01, 0.02,
        /// 0.03, 0.04] gives index 2, 0.03.
        /// </summary>
        private static float Median(List<float> v, float fallback)
        {
            if (v.Count == 0)
            {
                return fallback;
            }
            v.Sort();
            return v[v.Count / 2];
        }

        // Meshes are produced off the main thread but handed to
        // Unity's mesh API only here, a chunk at a time while the
        // frame has time left. The old cell keeps on working
        // throughout and is only destroyed at the swap.
        private bool Apply(PieceBuild b, Func<bool> left)
        {
            PieceCell cell = b.Cell;
            // The root is made once per build and stays inactive until Swap, so the half-built
            // cell draws nothing while the old one stays on screen.
            if (b.Root == null)
            {
                if (_root == null)
                {
                    _root = new GameObject("VCP merged buildings");
                }
                b.Root = new GameObject("cell");
                b.Root.SetActive(false);
                b.Root.transform.SetParent(_root.transform, false);
                b.Root.transform.position = cell.Origin;
            }

            // At least one chunk is made per call, so every build makes progress even when the
            // frame has no time left.
            while (b.Applied < b.Chunks.Count)
            {
                long t0 = Stopwatch.GetTimestamp();
                b.Meshes.Add(MakeMesh(b, b.Chunks[b.Applied]));
                b.Applied++;
                WorstApplyMs = Math.Max(WorstApplyMs,
                    (Stopwatch.GetTimestamp() - t0) * 1000.0
                    / Stopwatch.Frequency);
                // The time check comes after a chunk, and the last chunk falls through to the swap
                // without one.
                if (b.Applied < b.Chunks.Count && !left())
                {
                    return false;
                }
            }

            if (b.Near.Count + b.Far.Count > 0)
            {
                var lodg = b.Root.AddComponent<LODGroup>();
                // Placeholder heights only, so the group knows its renderers before
                // RecalculateBounds sizes it.
                lodg.SetLODs(new[]
                {
                    new LOD(0.5f, b.Near.ToArray()),
                    new LOD(0.1f, b.Far.ToArray())
                });
                // An inactive object's renderers have empty bounds, so the root is on only while
                // the group is sized; nothing is drawn before Swap turns it on for good.
                b.Root.SetActive(true);
                lodg.RecalculateBounds();
                b.Root.SetActive(false);
                // The per-size thresholds are scaled by the group's size. The cull height is
                // clamped below the switch height so the two levels stay in strictly decreasing
                // order. Example: size 4 with medians 0.025 and 0.007 gives a switch at 0.1 and a
                // cull at 0.028.
                float switchAt = Mathf.Clamp(
                    b.SwitchPerSize * lodg.size, 0.0002f, 0.999f);
                float cullAt = Mathf.Clamp(
                    b.CullPerSize * lodg.size, 0.0001f, switchAt * 0.999f);
                lodg.SetLODs(new[]
                {
                    new LOD(switchAt, b.Near.ToArray()),
                    new LOD(cullAt, b.Far.ToArray())
                });
            }

            Swap(b);
            return true;
        }

        private PieceGroupMesh MakeMesh(PieceBuild b, PieceBuild.Chunk c)
        {
            var mesh = new Mesh { name = "VCP merged" };
            mesh.SetVertexBufferParams(c.VertexCount, Layout);
            // The pooled vertex array is returned as soon as its data is uploaded, and the chunk's
            // reference dropped so Discard cannot return it a second time.
            mesh.SetVertexBufferData(c.Vertices, 0, 0, c.VertexCount, 0, Quiet);
            VertexPool.Return(c.Vertices);
            c.Vertices = null;
            mesh.SetIndexBufferParams(c.Indices.Length, IndexFormat.UInt16);
            mesh.SetIndexBufferData(c.Indices, 0, 0, c.Indices.Length, Quiet);
            mesh.subMeshCount = 1;
            // The submesh is set without validation, with its bounds
            // already known.
            mesh.SetSubMesh(0,
                new SubMeshDescriptor(0, c.Indices.Length, MeshTopology.Triangles)
                {
                    bounds = c.Bounds,
                    vertexCount = c.VertexCount
                }, Quiet);
            mesh.bounds = c.Bounds;

            // Orig keeps the indices as built and Cur is the copy that SetRanges zeroes and
            // restores; the two start identical.
            var gm = new PieceGroupMesh { Mesh = mesh, Orig = c.Indices, Cur = (ushort[])c.Indices.Clone() };

            // Index changes go straight into the GPU buffer where
            // that works; otherwise through the Mesh API.
            if (_gpuIndex != false)
            {
                try
                {
                    // Uploading with true also drops the mesh's CPU-side copy, making it
                    // unreadable from then on.
                    mesh.UploadMeshData(true);
                    gm.Index = mesh.GetIndexBuffer();
                    _gpuIndex = true;
                }
                catch (Exception ex)
                {
                    if (_gpuIndex == null)
                    {
                        Logger.LogDebug("Fix Building Renderer Overhead: writing index"
                            + " buffers directly failed (" + ex.Message
                            + "); using the Mesh API.");
                    }
                    _gpuIndex = false;
                    gm.Index = null;
                }
            }

            var go = new GameObject("g") { layer = c.Key.Layer };
            go.transform.SetParent(b.Root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            MeshRenderer like = b.Like[c.Key.Material];
            mr.sharedMaterial = b.Materials[c.Key.Material];
            mr.shadowCastingMode = (ShadowCastingMode)c.Key.Shadow;
            mr.receiveShadows = c.Key.Receive;
            if (like != null)
            {
                mr.lightProbeUsage = like.lightProbeUsage;
                mr.reflectionProbeUsage = like.reflectionProbeUsage;
                mr.renderingLayerMask = like.renderingLayerMask;
            }
            if (c.Key.Snow > 0)
            {
                // The merged renderer carries its pieces' snow level.
                var props = new MaterialPropertyBlock();
                // Turns the bucket back into a level. Example: bucket 3 gives 3 / 8 = 0.375.
                props.SetFloat(SnowLevel, c.Key.Snow / (float)SnowSteps);
                mr.SetPropertyBlock(props);
            }
            if (c.Key.Class == 0)
            {
                b.Near.Add(mr);
            }
            else if (c.Key.Class == 1)
            {
                b.Far.Add(mr);
            }
            MeshCount++;
            // Chunks are turned into meshes in order, so a chunk's index is also its mesh's index
            // in b.Meshes, which Swap relies on.
            VertexCount += c.VertexCount;
            return gm;
        }

        // Replaces the cell's old meshes with the build's.
        private void Swap(PieceBuild b)
        {
            PieceCell cell = b.Cell;

            // Every piece starts out of the mesh; the members still
            // current go back in below.
            foreach (PieceEntry e in cell.Pieces)
            {
                e.InMesh = false;
                e.Ranges.Clear();
            }
            // The old root and meshes are destroyed only now, after the new ones are ready.
            DestroyCellObjects(cell);
            cell.Root = b.Root;
            cell.Meshes.AddRange(b.Meshes);
            cell.Build = null;

            cell.Dead = 0;
            for (int i = 0; i < b.Members.Count; i++)
            {
                PieceEntry e = b.Members[i];
                // A member still counts only if it is in this cell, still has a W, and has not
                // been detached or changed since the snapshot.
                bool matches = e.Cell == cell && e.W != null && e.Gen == b.Gens[i];
                if (!matches)
                {
                    cell.Dead++;
                }
                foreach (PieceBuild.Span s in b.Spans[i])
                {
                    PieceGroupMesh m = b.Meshes[s.Chunk];
                    if (matches)
                    {
                        e.Ranges.Add(new PieceRange { Mesh = m, Start = s.Start, Count = s.Count });
                    }
                    else
                    {
                        // Already gone or changed: its strips are
                        // cleared.
                        Array.Clear(m.Orig, s.Start, s.Count);
                        Array.Clear(m.Cur, s.Start, s.Count);
                        MarkDirty(m);
                    }
                }
                if (matches)
                {
                    e.InMesh = true;
                }
            }
            // Pieces that joined the cell after the snapshot are left out of the mesh and keep
            // drawing their own renderers until the cell is rebuilt.
            foreach (PieceEntry e in cell.Pieces)
            {
                if (!e.InMesh)
                {
                    // Not in this build: the cell is built again.
                    Touch(cell);
                }
                if (e.InMesh && e.Suspended)
                {
                    // A suspended member is collapsed right away so it does not reappear through
                    // the merged mesh.
                    SetRanges(e, false);
                }
                SyncHidden(e);
            }
            if (cell.Pieces.Count == 0)
            {
                // It emptied while it was being built: removed on
                // the next tick.
                cell.Stale = true;
                cell.LastChange = float.MinValue;
            }
            b.Root.SetActive(true);
        }

        /// <summary>
        /// Unhooks the build from its cell only if the cell still points at it, then frees whatever
        /// it produced.
        /// </summary>
        private void Discard(PieceBuild b)
        {
            if (b.Cell.Build == b)
            {
                b.Cell.Build = null;
            }
            // A chunk never applied still holds its borrowed array.
            for (int i = b.Applied; i < b.Chunks.Count; i++)
            {
                VertexPool.Return(b.Chunks[i].Vertices);
            }
            // Meshes already made are released.
            foreach (PieceGroupMesh m in b.Meshes)
            {
                Release(m);
            }
            if (b.Root != null)
            {
                UnityEngine.Object.Destroy(b.Root);
            }
        }

        private void DestroyCellObjects(PieceCell cell)
        {
            foreach (PieceGroupMesh m in cell.Meshes)
            {
                Release(m);
            }
            cell.Meshes.Clear();
            if (cell.Root != null)
            {
                UnityEngine.Object.Destroy(cell.Root);
            }
            cell.Root = null;
        }

        /// <summary>
        /// The counters are reduced only for a mesh not already released, so releasing twice does
        /// not count twice.
        /// </summary>
        private void Release(PieceGroupMesh gm)
        {
            gm.Index?.Dispose();
            gm.Index = null;
            if (gm.Mesh != null)
            {
                MeshCount--;
                VertexCount -= gm.Mesh.vertexCount;
                UnityEngine.Object.Destroy(gm.Mesh);
            }
            gm.Mesh = null;
        }

        internal void DestroyAll()
        {
            // A build still running on the thread pool cannot be freed yet; it is only unhooked
            // from its cell and dropped from the list, so its results are never applied.
            foreach (PieceBuild b in _building)
            {
                if (b.Done)
                {
                    Discard(b);
                }
                else
                {
                    b.Cell.Build = null;
                }
            }
            _building.Clear();
            foreach (PieceCell cell in _cells.Values)
            {
                DestroyCellObjects(cell);
            }
            _cells.Clear();
            _dirty.Clear();
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }
            _root = null;
        }

        // Spare vertex arrays by power-of-two size, at most four of
        // each; shared between threads.
        private static class VertexPool
        {
            private const int KeepPerSize = 4;
            /// <summary>
            /// Buckets 8 to 16 are used, 256 to 65536 vertices; 65536 covers MaxVertices.
            /// </summary>
            private static readonly Stack<PackedVertex[]>[] Free = new Stack<PackedVertex[]>[17];

            /// <summary>
            /// Rounds up to the bucket's power of two. Example: 300 vertices gives bucket 9, an
            /// array of 512. A new array is made outside the lock when the bucket has none spare.
            /// </summary>
            internal static PackedVertex[] Take(int count)
            {
                int bucket = Bucket(count);
                lock (Free)
                {
                    Stack<PackedVertex[]> stack = Free[bucket];
                    if (stack != null && stack.Count > 0)
                    {
                        return stack.Pop();
                    }
                }
                return new PackedVertex[1 << bucket];
            }

            internal static void Return(PackedVertex[] array)
            {
                if (array == null)
                {
                    return;
                }
                int bucket = Bucket(array.Length);
                // Arrays whose length is not exactly a bucket size are not kept; neither is
                // anything past four per bucket.
                if (1 << bucket != array.Length)
                {
                    return;
                }
                lock (Free)
                {
                    Stack<PackedVertex[]> stack = Free[bucket]
                        ?? (Free[bucket] = new Stack<PackedVertex[]>());
                    if (stack.Count < KeepPerSize)
                    {
                        stack.Push(array);
                    }
                }
            }

            private static int Bucket(int count)
            {
                int bucket = 8;
                while ((1 << bucket) < count)
                {
                    bucket++;
                }
                return bucket;
            }
        }

        // One cell's merge: a copy of everything it needs, taken on
        // the main thread, and the mesh data it produces on another
        // thread. The renderers are made on the main thread once
        // the build is done.
        internal sealed class PieceBuild
        {
            public PieceCell Cell;
            public float SwitchPerSize;
            public float CullPerSize;
            /// <summary>
            /// Members and Gens are filled in Snapshot on the main thread; Spans, Chunks and Error
            /// are filled by Run on the worker. The main thread reads them only after Done is set.
            /// </summary>
            public readonly List<PieceEntry> Members = new List<PieceEntry>();
            public readonly List<int> Gens = new List<int>();

            public readonly List<Material> Materials = new List<Material>();
            public readonly Dictionary<int, MeshRenderer> Like = new Dictionary<int, MeshRenderer>();
            private readonly Dictionary<Material, int> _materialIndex = new Dictionary<Material, int>();

            private readonly Dictionary<Key, List<Item>> _groups = new Dictionary<Key, List<Item>>();
            public readonly List<Chunk> Chunks = new List<Chunk>();
            public List<Span>[] Spans;
            public readonly List<PieceGroupMesh> Meshes = new List<PieceGroupMesh>();
            public readonly List<Renderer> Near = new List<Renderer>();
            public readonly List<Renderer> Far = new List<Renderer>();

            /// <summary>
            /// Volatile, so the main thread sees Done only after the worker's writes that come
            /// before it.
            /// </summary>
            public volatile bool Done;
            public Exception Error;
            public int Applied;
            public GameObject Root;
            /// <summary>
            /// Scratch buffers per worker thread, reused by every build that thread runs; Emit
            /// copies out of them before they are reused.
            /// </summary>
            [ThreadStatic] private static PackedVertex[] t_verts;
            [ThreadStatic] private static List<ushort> t_idx;
            [ThreadStatic] private static Dictionary<int, int> t_remap;

            internal struct Key : IEquatable<Key>
            {
                public int Material;
                public int Layer;
                public int Shadow;
                public int Class;
                public int Snow; // SnowBucket
                public bool Receive;

                public bool Equals(Key o) => Material == o.Material
                    && Layer == o.Layer && Shadow == o.Shadow
                    && Class == o.Class && Snow == o.Snow
                    && Receive == o.Receive;

                public override bool Equals(object o) => o is Key k && Equals(k);

                /// <summary>
                /// Receive takes the lowest bit; the other fields are mixed into the bits above it.
                /// </summary>
                public override int GetHashCode() => (((((Material * 31 + Layer)
                    * 31 + Shadow) * 31 + Class) * 31 + Snow) << 1)
                    + (Receive ? 1 : 0);
            }

            internal struct Item
            {
                public int Member;
                public PieceMeshData Data;
                public int Submesh;
                public Matrix4x4 Matrix;
                public Vector2 UVShift;
            }

            // One merged mesh's data, in this cell's own space.
            internal sealed class Chunk
            {
                public Key Key;
                public PackedVertex[] Vertices;
                public int VertexCount;
                public ushort[] Indices;
                public Bounds Bounds;
            }

            // Where a member's part was written, mesh by mesh.
            internal struct Span
            {
                public int Chunk;
                public int Start;
                public int Count;
            }

            /// <summary>
            /// Gives each distinct material a small index within this build; Key, Like and MakeMesh
            /// all refer to materials by it.
            /// </summary>
            public int MaterialIndex(Material m)
            {
                if (!_materialIndex.TryGetValue(m, out int i))
                {
                    i = Materials.Count;
                    Materials.Add(m);
                    _materialIndex[m] = i;
                }
                return i;
            }

            public void Add(Key key, Item item)
            {
                if (!_groups.TryGetValue(key, out List<Item> list))
                {
                    list = new List<Item>();
                    _groups[key] = list;
                }
                list.Add(item);
            }

            public void Run()
            {
                try
                {
                    // One span list per member, indexed as in Members.
                    Spans = new List<Span>[Members.Count];
                    for (int i = 0; i < Spans.Length; i++)
                    {
                        Spans[i] = new List<Span>();
                    }
                    foreach (KeyValuePair<Key, List<Item>> group in _groups)
                    {
                        Merge(group.Key, group.Value);
                    }
                }
                catch (Exception e)
                {
                    Error = e;
                }
                finally
                {
                    Done = true;
                }
            }

            private void Merge(Key key, List<Item> items)
            {
                // Vertices are deduplicated within each item only: a source index used several
                // times in a submesh becomes one merged vertex, but two items never share
                // vertices.
                PackedVertex[] verts = t_verts ?? (t_verts = new PackedVertex[MaxVertices]);
                List<ushort> idx = t_idx ?? (t_idx = new List<ushort>());
                Dictionary<int, int> remap = t_remap ?? (t_remap = new Dictionary<int, int>());
                idx.Clear();
                int count = 0;
                Vector3 min = Vector3.positiveInfinity;
                Vector3 max = Vector3.negativeInfinity;

                foreach (Item it in items)
                {
                    int[] tris = it.Data.Tris[it.Submesh];
                    remap.Clear();
                    // First pass only counts the item's distinct vertices, to see whether it fits
                    // in the open chunk.
                    foreach (int t in tris)
                    {
                        remap[t] = 0;
                    }
                    // A mesh is never split across two.
                    if (count + remap.Count > MaxVertices && count > 0)
                    {
                        Emit(key, verts, count, idx, min, max);
                        count = 0;
                        min = Vector3.positiveInfinity;
                        max = Vector3.negativeInfinity;
                    }
                    Matrix4x4 m = it.Matrix;
                    // Normals go through the inverse transpose so they stay perpendicular to
                    // surfaces under non-uniform scale.
                    Matrix4x4 it4 = m.inverse.transpose;
                    remap.Clear();
                    int first = idx.Count;
                    foreach (int t in tris)
                    {
                        if (!remap.TryGetValue(t, out int v))
                        {
                            v = count++;
                            remap[t] = v;

                            Vector3 p = m.MultiplyPoint3x4(it.Data.Pos[t]);
                            min = Vector3.Min(min, p);
                            max = Vector3.Max(max, p);

                            Vector3 n = it4.MultiplyVector(it.Data.Nrm[t]).normalized;
                            Vector4 tg = it.Data.Tan[t];
                            Vector3 tan = m.MultiplyVector(tg).normalized;
                            verts[v] = new PackedVertex
                            {
                                Pos = p,
                                Nx = Pack(n.x), Ny = Pack(n.y), Nz = Pack(n.z),
                                Tx = Pack(tan.x), Ty = Pack(tan.y), Tz = Pack(tan.z),
                                Tw = Pack(tg.w < 0f ? -1f : 1f),
                                UV = it.Data.UV[t] + it.UVShift
                            };
                        }
                        // Indices are relative to the open chunk and never exceed MaxVertices, so
                        // they fit in a ushort.
                        idx.Add((ushort)v);
                    }

                    // Chunks.Count is the index the open chunk will get when it is emitted, so the
                    // span points at the right mesh.
                    Spans[it.Member].Add(new Span
                    {
                        Chunk = Chunks.Count,
                        Start = first,
                        Count = idx.Count - first
                    });
                }

                if (count > 0)
                {
                    Emit(key, verts, count, idx, min, max);
                }
            }

            private void Emit(Key key, PackedVertex[] verts, int count,
                List<ushort> idx, Vector3 min, Vector3 max)
            {
                var bounds = new Bounds();
                bounds.SetMinMax(min, max);

                // Only the part that was written is copied out, into
                // an array from the pool.
                var vertices = VertexPool.Take(count);
                // The scratch array is reused for the next chunk, so its first count vertices are
                // copied out before it is overwritten.
                Array.Copy(verts, vertices, count);
                Chunks.Add(new Chunk
                {
                    Key = key,
                    Vertices = vertices,
                    VertexCount = count,
                    Indices = idx.ToArray(),
                    Bounds = bounds
                });
                idx.Clear();
            }

            private static short Pack(float v)
            {
                // Maps -1..1 onto the signed 16-bit range for SNorm16. Example: 1 gives 32767 and
                // -1 gives -32767; -32768 is never produced.
                return (short)Mathf.Clamp(Mathf.RoundToInt(v * 32767f), -32767, 32767);
            }
        }

        internal struct PackedVertex
        {
            public Vector3 Pos;
            /// <summary>
            /// Nw is never set and stays 0; it pads the normal to the four components that Layout
            /// declares.
            /// </summary>
            public short Nx, Ny, Nz, Nw;
            public short Tx, Ty, Tz, Tw;
            public Vector2 UV;
        }
    }

    // A mesh's data read into managed arrays.
    internal sealed class PieceMeshData
    {
        public Vector3[] Pos;
        public Vector3[] Nrm;
        public Vector4[] Tan;
        public Vector2[] UV;
        /// <summary>
        /// One index array per submesh; each item reads only the one its Submesh picks.
        /// </summary>
        public int[][] Tris;
    }
}
