/*
 * Draws building pieces on the client through per-cell merged meshes held by PieceMerge, in place
 * of each piece's own renderers. Each frame a finalizer on MonoUpdaters.LateUpdate checks the
 * config and switch, calls Begin or End when the wanted state changes, and runs Frame under a time
 * budget. New pieces enter a timed queue from Begin or the Awake postfix and are adopted through
 * Collect. The SetHealthVisual and UpdateBlock hooks and a rolling Sweep keep the adopted entries
 * in step with the game. A transpiled fragment call lets hidden pieces still leave debris. All
 * tracking lives in static collections that End clears, so Begin and End must alternate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Performance
{
    // Draws the plain building pieces of each 16 m area as a few merged meshes, instead of
    // one mesh per piece. Pieces that are highlighted, or whose mesh or material values can't be
    // merged, keep their own mesh.
    [PatchSideAttribute(Side.Client)]
    [ModDisableableAttribute]
    [HarmonyPatch(typeof(WearNTear))]
    internal static class PieceRenderBatchPatch
    {
        private const string FixName = "Fix Building Renderer Overhead";

        private const float CellSize = 16.0f;
        /// <summary>
        /// Seconds a queued piece must wait before it is read. Begin stamps existing pieces this
        /// far in the past, so they are due at once.
        /// </summary>
        private const float AdoptAfter = 0.5f;
        /// <summary>
        /// Delay before a highlighted piece is tried again. Entries are stamped Time.time +
        /// RetryTransient - AdoptAfter, so at t=10 the stamp is 10.5 and the entry is due at 11.0.
        /// </summary>
        private const float RetryTransient = 1.0f;
        /// <summary>
        /// Main-thread milliseconds per frame that Adopt and PieceMerge.Tick may use. Frame turns
        /// this into a Stopwatch deadline.
        /// </summary>
        private const double BudgetMs = 1.0;
        /// <summary>
        /// Larger budget used while RunMode reports a loading screen.
        /// </summary>
        private const double LoadingBudgetMs = 8.0;
        /// <summary>
        /// Sweep checks this many entries per second of unscaled time, and never more than
        /// SweepPerFrame in one frame.
        /// </summary>
        private const float SweepPerSecond = 2400.0f;
        private const int SweepPerFrame = 40;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Verify;

        private static readonly FixSwitch ApiSwitch = FixRegistry.SwitchOf(typeof(PieceRenderBatchPatch));
        private static readonly MethodInfo UpdateBlockMethod = AccessTools.DeclaredMethod(typeof(MaterialMan.PropertyContainer), "UpdateBlock");
        private static readonly MethodInfo CreateFragmentsMethod = AccessTools.DeclaredMethod(typeof(Destructible), "CreateFragments", new[] { typeof(GameObject), typeof(bool) });
        /// <summary>
        /// Decide refuses to engage unless every listed hook is installed and the fragments
        /// transpiler found its call.
        /// </summary>
        private static readonly HookHealth Hooks = new HookHealth(typeof(PieceRenderBatchPatch), FixName, () =>
            PatchHelper.HasHook(AccessTools.DeclaredMethod(typeof(WearNTear), "Awake"), typeof(PieceRenderBatchPatch)) &&
            PatchHelper.HasHook(AccessTools.DeclaredMethod(typeof(WearNTear), "SetHealthVisual"), typeof(PieceRenderBatchPatch)) &&
            PatchHelper.HasHook(AccessTools.DeclaredMethod(typeof(WearNTear), "OnDestroy"), typeof(TeardownHooks.PieceHook)) &&
            PatchHelper.HasHook(UpdateBlockMethod, typeof(BlockHook)) &&
            PatchHelper.HasHook(AccessTools.DeclaredMethod(typeof(MonoUpdaters), "LateUpdate"), typeof(DriverHook)) &&
            PatchHelper.HasHook(AccessTools.DeclaredMethod(typeof(ZNetScene), "Shutdown"), typeof(ShutdownHook)) &&
            FragmentsHook.Matched);

        /// <summary>
        /// If another patch owns bool prefixes or transpilers on UpdateBlock, or any hook on
        /// Destructible.CreateFragments, Decide returns false.
        /// </summary>
        private static readonly TakeoverCheck[] Takeovers =
        {
            new TakeoverCheck(typeof(PieceRenderBatchPatch), UpdateBlockMethod, HookKinds.BoolPrefixes | HookKinds.Transpilers,
                owners => "MaterialMan's property blocks are changed by " + owners + ", so '" + FixName + "' stands down."),
            new TakeoverCheck(typeof(PieceRenderBatchPatch), CreateFragmentsMethod, HookKinds.Any,
                owners => "Destruction debris is changed by " + owners + ", so '" + FixName + "' stands down.")
        };

        /// <summary>
        /// Adopted entries keyed by the WearNTear instance id.
        /// </summary>
        private static readonly Dictionary<int, PieceEntry> ById = new Dictionary<int, PieceEntry>();
        /// <summary>
        /// Maps each adopted MeshRenderer's instance id to its entry, so BlockHook can find the
        /// piece that a property block belongs to.
        /// </summary>
        private static readonly Dictionary<int, PieceEntry> ByRenderer = new Dictionary<int, PieceEntry>();
        /// <summary>
        /// Dense list of adopted entries. Each entry's Index must equal its slot, because Forget
        /// swap-removes by that Index.
        /// </summary>
        private static readonly List<PieceEntry> All = new List<PieceEntry>();
        /// <summary>
        /// Pieces waiting for adoption, each paired with the time its wait is counted from. Queued
        /// mirrors its membership so a piece is never queued twice.
        /// </summary>
        private static readonly Queue<KeyValuePair<WearNTear, float>> Queue = new Queue<KeyValuePair<WearNTear, float>>();
        private static readonly HashSet<int> Queued = new HashSet<int>();
        /// <summary>
        /// Ids refused for good. They are not queued again until OnPieceDestroyed removes them.
        /// </summary>
        private static readonly HashSet<int> Released = new HashSet<int>();
        /// <summary>
        /// Count of refusals and releases per reason, reported in the verify summary.
        /// </summary>
        private static readonly Dictionary<string, int> Rejects = new Dictionary<string, int>();
        private static readonly int UVOffset = Shader.PropertyToID("_UVOffset");
        private static readonly int SnowLevel = Shader.PropertyToID("_SnowLevel");
        private static readonly int Ash = Shader.PropertyToID("_TakingAshlandsDamage");
        /// <summary>
        /// True while the current timestamp is before _deadline, which Frame sets at the start of
        /// each frame. Adopt and PieceMerge.Tick use it as their budget check.
        /// </summary>
        private static readonly Func<bool> Left = () => Stopwatch.GetTimestamp() < _deadline;
        /// <summary>
        /// Fixed seed, so verify sampling is repeatable from run to run.
        /// </summary>
        private static readonly System.Random Sampler = new System.Random(1);

        /// <summary>
        /// _decided is set on the first frame that wants batching and is never reset, so Decide
        /// runs once per session. _engaged holds its result and is cleared after a frame throws.
        /// </summary>
        private static bool _decided;
        private static bool _engaged;
        private static bool _active;
        private static PieceMerge _merge;
        /// <summary>
        /// Round-robin cursor of Sweep into All.
        /// </summary>
        private static int _sweep;
        /// <summary>
        /// Fractional sweep allowance carried over between frames.
        /// </summary>
        private static float _sweepCredit;
        private static int _adopted;
        /// <summary>
        /// Frame timing totals, reset after each 30 s summary.
        /// </summary>
        private static double _frameMs;
        private static double _worstFrameMs;
        private static int _frames;
        /// <summary>
        /// Next unscaled times at which verify samples are taken and the summary is logged.
        /// </summary>
        private static float _verifyAt;
        private static float _summaryAt;
        private static long _deadline;

        internal static void BindConfig()
        {
            // DriverHook reads this each frame, so changing it calls Begin or End while playing.
            Enabled = ValConfig.cfg.Bind("Client config", "Building Render Batching", true,
                new ConfigDescription(
                    "Draws the plain building pieces of each 16 m area as a few merged meshes, which makes big bases much faster to draw; can be switched while playing."));
            // Read in Frame. When true, VerifyTick runs every frame.
            Verify = ValConfig.BindServerConfig("Debug", "Verify Building Render Batching", false,
                "Diagnostic. Checks a sample of merged pieces each second against their real state and logs any difference, plus a summary every 30 s.",
                null, true);
        }

        // Decided once, when the first world is loaded.
        private static bool Decide()
        {
            // Headless runs never batch, and neither do runs where any required hook is missing.
            if (RunMode.IsHeadless || !Hooks.Healthy)
                return false;

            // Runs every takeover check rather than stopping at the first one that reports a
            // takeover.
            bool taken = false;
            foreach (TakeoverCheck check in Takeovers)
                taken |= check.TakenOver;
            if (taken)
                return false;

            // Non-null when another mod is found that draws pieces itself. Only this refusal path
            // marks the fix as stood down in FixRegistry.
            string other = BuildingMergeCompat.Other();
            if (other != null)
            {
                FixRegistry.MarkStoodDown(typeof(PieceRenderBatchPatch));
                Logger.LogInfo(other + " draws building pieces its own way, so '" + FixName + "' stands down.");
                return false;
            }
            return true;
        }

        private static void Begin()
        {
            _active = true;
            // A fresh PieceMerge is created each time, since End destroys the previous one.
            _merge = new PieceMerge(CellSize);

            // Pieces are only queued here; they are read later, in the frame loop.
            float due = Time.time - AdoptAfter;
            // Stamping with due = now - AdoptAfter makes every existing piece eligible on the
            // first frame, within the budget.
            foreach (WearNTear w in WearNTear.s_allInstances)
                Enqueue(w, due);
            Logger.LogDebug(FixName + ": on, " + Queue.Count + " pieces queued.");
        }

        private static void End()
        {
            // Put the pieces back.
            foreach (PieceEntry e in All)
            {
                // Clearing both flags before SyncHidden shows each piece's own renderers again
                // before the merged meshes are destroyed.
                e.InMesh = false;
                e.Suspended = false;
                PieceMerge.SyncHidden(e);
            }

            _merge?.DestroyAll();
            _merge = null;
            ById.Clear();
            ByRenderer.Clear();
            All.Clear();
            Queue.Clear();
            Queued.Clear();
            Released.Clear();
            // The cursor is reset because All is now empty.
            _sweep = 0;
            _active = false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(WearNTear.Awake))]
        private static void AwakePostfix(WearNTear __instance)
        {
            // Pieces are stamped with the current time, so one destroyed within AdoptAfter is
            // skipped as null when it reaches the head of the queue.
            if (_active)
                Enqueue(__instance, Time.time);
        }

        private static void Enqueue(WearNTear w, float at)
        {
            if (w == null)
                return;
            int id = w.GetInstanceID();
            // Queued.Add both tests and marks membership, so a piece that is already adopted,
            // refused or queued is ignored.
            if (ById.ContainsKey(id) || Released.Contains(id) || !Queued.Add(id))
                return;
            Queue.Enqueue(new KeyValuePair<WearNTear, float>(w, at));
        }

        // Takes queued pieces that have survived AdoptAfter seconds, up to the per-frame budget.
        private static void Adopt(Func<bool> left)
        {
            float now = Time.time;
            int taken = 0;
            // The taken == 0 term guarantees one adoption per frame even after the budget is used
            // up, so the queue always moves.
            while (Queue.Count > 0 && (taken == 0 || left()))
            {
                KeyValuePair<WearNTear, float> head = Queue.Peek();
                // Only the head is checked for its due time, so entries behind an undue head also
                // wait.
                if (now - head.Value < AdoptAfter)
                    break;
                Queue.Dequeue();
                WearNTear w = head.Key;
                // A destroyed Unity object compares equal to null. Its entry is dropped without
                // counting toward taken.
                if (w == null)
                    continue;
                int id = w.GetInstanceID();
                // The id leaves Queued before the checks, so Adopt(w, id) can enqueue it again on
                // retry.
                Queued.Remove(id);
                if (ById.ContainsKey(id) || Released.Contains(id))
                    continue;
                taken++;
                Adopt(w, id);
            }
        }

        private static void Adopt(WearNTear w, int id)
        {
            PieceEntry e = new PieceEntry { W = w, Id = id };
            // Collect fills the new entry. A retry result means a passing highlight, and a
            // non-null reason without retry means a permanent refusal.
            string why = Collect(e, out bool retry);
            if (retry)
            {
                // Mid highlight flash; tried again a little later.
                Queued.Add(id);
                // Uses the same stamp arithmetic as Recollect, so the piece is due RetryTransient
                // seconds from now.
                Queue.Enqueue(new KeyValuePair<WearNTear, float>(w, Time.time + RetryTransient - AdoptAfter));
                return;
            }
            if (why != null)
            {
                Count(why);
                Released.Add(id);
                return;
            }

            // The entry is appended last, with Index set to its slot before the add, which keeps
            // the All invariant.
            ById[id] = e;
            e.Index = All.Count;
            All.Add(e);
            Register(e);
            _adopted++;
        }

        // Records everything a piece is drawn from. Does nothing that affects the piece itself, so a
        // piece can be read again at any time if it turns out to have lost one of its renderers.
        private static string Collect(PieceEntry e, out bool retry)
        {
            retry = false;
            // Fills Parts, Renderers and Groups, and returns a refusal reason or null.
            string why = PieceRenderTemplate.Collect(e.W, e.Parts, e.Renderers, e.Groups);
            if (why != null)
                return why;

            // Reads values from the piece's MaterialMan block. A piece with no block gets default
            // Props and passes.
            Props props = ReadProps(e.W);
            if (props.Unknown)
                return "material values";
            if (props.Transient)
            {
                retry = true;
                return "highlighted";
            }
            // Read it now, so a piece with a bad mesh doesn't hide itself when the build breaks on it.
            foreach (PiecePart part in e.Parts)
            {
                PieceMeshCopy.Get(part.Mesh, out bool failed);
                if (failed)
                    return "unreadable mesh";
            }

            // Cell membership is set only after every check passes, so a refused or retried piece
            // never enters a cell. BlockHook, Sweep and Check later compare against the values
            // recorded here.
            e.UVOffset = props.UV;
            e.SnowBucket = PieceMerge.SnowStep(props.Snow);
            e.Stage = Stage(e.W);
            // The cell comes from the piece's world position, with cells CellSize wide.
            e.Cell = _merge.CellFor(e.W.transform.position);
            e.Cell.Pieces.Add(e);
            PieceMerge.Touch(e.Cell);
            return null;
        }

        private static void Register(PieceEntry e)
        {
            // A renderer id already in the map is pointed at this entry instead.
            foreach (MeshRenderer r in e.Renderers)
                ByRenderer[r.GetInstanceID()] = e;
        }

        private static void UnregisterRenderers(PieceEntry e)
        {
            // Null renderers are skipped because their ids can no longer be read.
            foreach (MeshRenderer r in e.Renderers)
                if (r != null)
                    ByRenderer.Remove(r.GetInstanceID());
        }

        private static void Forget(PieceEntry e)
        {
            UnregisterRenderers(e);
            ById.Remove(e.Id);
            // Swap-remove: with five entries, removing Index 1 moves the entry from slot 4 into
            // slot 1 and sets its Index to 1. When e is last, it is overwritten by itself and then
            // removed.
            int last = All.Count - 1;
            PieceEntry moved = All[last];
            All[e.Index] = moved;
            moved.Index = e.Index;
            All.RemoveAt(last);
        }

        // Always counted; a destroyed piece isn't remembered as released.
        private static void Release(PieceEntry e, string why)
        {
            Count(why);
            // Detach runs while the entry still holds its cell and mesh state, before Forget drops
            // the bookkeeping.
            _merge.Detach(e);
            if (e.W != null)
                Released.Add(e.Id);
            Forget(e);
        }

        // The piece's renderers or their mesh changed. Re-reads it rather than giving up on it.
        private static void Recollect(PieceEntry e)
        {
            // The old cell link and renderer ids are cleared first, because Collect records them
            // afresh.
            _merge.Detach(e);
            UnregisterRenderers(e);
            string why = Collect(e, out bool retry);
            // On success the entry keeps its Id and its Index in All, and only its renderer ids
            // are registered again.
            if (why == null)
            {
                Register(e);
                return;
            }
            // On failure the entry is dropped. A destroyed piece goes no further, a highlighted
            // one is queued again with the retry delay, and any other failure is counted and
            // refused for good.
            Forget(e);
            if (e.W == null)
                return;
            if (retry)
                Enqueue(e.W, Time.time + RetryTransient - AdoptAfter);
            else
            {
                Count(why);
                Released.Add(e.Id);
            }
        }

        internal static void OnPieceDestroyed(int id)
        {
            if (!_active)
                return;
            // Clearing these lets an id be used again. Any stale queue entry is skipped as null in
            // Adopt.
            Queued.Remove(id);
            Released.Remove(id);
            if (!ById.TryGetValue(id, out PieceEntry e))
                return;
            _merge.Detach(e);
            Forget(e);
        }

        private static void Count(string why)
        {
            // TryGetValue leaves n at 0 for a new reason, so the first count stores 1.
            Rejects.TryGetValue(why, out int n);
            Rejects[why] = n + 1;
        }

        // Which of the three models is enabled.
        private static int Stage(WearNTear w)
        {
            // Bit mask of active models. New only gives 1, worn only gives 2, and worn with broken
            // gives 6.
            return (w.m_new != null && w.m_new.activeSelf ? 1 : 0)
                 | (w.m_worn != null && w.m_worn.activeSelf ? 2 : 0)
                 | (w.m_broken != null && w.m_broken.activeSelf ? 4 : 0);
        }

        // Only pieces already taken.
        [HarmonyPostfix]
        [HarmonyPatch(nameof(WearNTear.SetHealthVisual))]
        private static void SetHealthVisualPostfix(WearNTear __instance)
        {
            if (!_active || ById.Count == 0)
                return;
            if (!ById.TryGetValue(__instance.GetInstanceID(), out PieceEntry e))
                return;
            // Recollects only when the mask changes, for example from 1 to 2 when the piece wears.
            // Calls that leave the models as they were cost one dictionary lookup.
            if (Stage(__instance) == e.Stage)
                return;
            Recollect(e);
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
        internal static class ShutdownHook
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // Tears down batching and clears the shared mesh caches on world unload. _decided
                // stays set, so the next world does not run Decide again.
                if (_active)
                    End();
                PieceMeshCopy.Clear();
                PieceRenderTemplate.Clear();
            }
        }

        [HarmonyPatch]
        internal static class BlockHook
        {
            /// <summary>
            /// Harmony patches the method this returns: MaterialMan.PropertyContainer.UpdateBlock.
            /// </summary>
            private static MethodBase TargetMethod() => UpdateBlockMethod;

            [HarmonyPostfix]
            private static void Postfix(MaterialMan.PropertyContainer __instance)
            {
                // Most blocks belong to objects that are not merged, so the empty map exits early.
                if (!_active || ByRenderer.Count == 0)
                    return;

                // Finds the merged piece the block belongs to, if any.
                List<Renderer> assigned = __instance.m_assignedRenderers;
                PieceEntry piece = null;
                // The first assigned renderer found in ByRenderer decides which piece the block
                // belongs to.
                for (int i = 0; i < assigned.Count && piece == null; i++)
                {
                    Renderer r = assigned[i];
                    if (r != null)
                        ByRenderer.TryGetValue(r.GetInstanceID(), out piece);
                }
                if (piece == null)
                    return;

                // Reads the block's current property set and sorts it the same way Collect does.
                Props p = ReadProps(__instance.m_shaderProperties);
                if (p.Unknown)
                {
                    // Any property other than UV offset, snow, ash or highlight colour cannot be
                    // merged, so the piece is released for good.
                    Release(piece, "material values");
                    return;
                }
                if (p.Transient)
                {
                    // Suspended is set only once per flash, so repeated updates during the flash
                    // do nothing more.
                    if (!piece.Suspended)
                    {
                        piece.Suspended = true;
                        if (piece.InMesh)
                            _merge.SetRanges(piece, false); // back to the instanced copy, which draws the flash
                        PieceMerge.SyncHidden(piece);
                    }
                    return;
                }

                // When the block holds no transient property, a suspended piece returns to the
                // merged mesh.
                if (piece.Suspended)
                {
                    piece.Suspended = false;
                    if (piece.InMesh)
                        _merge.SetRanges(piece, true);
                    PieceMerge.SyncHidden(piece);
                }

                // Snow is compared by step, so changes within one step leave the cell as it is. A
                // change in UV offset or snow step bumps Gen and touches the cell.
                int snow = PieceMerge.SnowStep(p.Snow);
                if (p.UV != piece.UVOffset || snow != piece.SnowBucket)
                {
                    piece.UVOffset = p.UV;
                    piece.SnowBucket = snow;
                    piece.Gen++;
                    if (piece.Cell != null)
                        PieceMerge.Touch(piece.Cell);
                }
            }
        }

        // Destruction debris. Pieces not in a merged mesh behave exactly as before.
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_CreateFragments))]
        internal static class FragmentsHook
        {
            /// <summary>
            /// Set by the transpiler and required by Hooks.Healthy.
            /// </summary>
            internal static bool Matched;

            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
            {
                // Redirects calls to Destructible.CreateFragments inside RPC_CreateFragments to
                // this class's CreateFragments.
                IEnumerable<CodeInstruction> patched = PatchHelper.ReplaceCalls(
                    instructions,
                    CreateFragmentsMethod,
                    AccessTools.DeclaredMethod(typeof(PieceRenderBatchPatch), nameof(CreateFragments)),
                    "WearNTear.RPC_CreateFragments", 2, original);
                // True only when ReplaceCalls returned a different sequence from the one it was
                // given.
                Matched = !ReferenceEquals(patched, instructions);
                return patched;
            }
        }

        [HarmonyPatch(typeof(MonoUpdaters), nameof(MonoUpdaters.LateUpdate))]
        internal static class DriverHook
        {
            /// <summary>
            /// Harmony runs a finalizer even when LateUpdate throws, so this driver runs every
            /// frame.
            /// </summary>
            [HarmonyFinalizer]
            private static void Finalizer()
            {
                // Batching is wanted only with the option on, the API switch not off, and a scene
                // loaded.
                bool want = Enabled != null && Enabled.Value && !ApiSwitch.Off && ZNetScene.instance != null;
                // Decide runs on the first frame that wants batching, and its answer stays until
                // an exception clears _engaged.
                if (want && !_decided)
                {
                    _decided = true;
                    _engaged = Decide();
                }
                want &= _engaged;

                if (want != _active)
                {
                    if (want) Begin(); else End();
                }
                if (!_active)
                    return;

                long start = Stopwatch.GetTimestamp();
                // An exception in Frame turns batching off for the rest of the session, because
                // _engaged is cleared while _decided stays true.
                try
                {
                    Frame(start);
                }
                catch (Exception e)
                {
                    Logger.LogError(FixName + ": " + e);
                    End();
                    _engaged = false;
                }
                // Time spent in Frame, summed and tracked for the worst frame. VerifyTick reports
                // both.
                double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                _frameMs += ms;
                _worstFrameMs = Math.Max(_worstFrameMs, ms);
                _frames++;
            }
        }

        private static void Frame(long start)
        {
            // Deadline in Stopwatch ticks. At 1 ms with a 10,000,000 Hz Stopwatch this is start +
            // 10,000.
            _deadline = start + (long)((RunMode.InLoadingScreen() ? LoadingBudgetMs : BudgetMs) * Stopwatch.Frequency / 1000.0);

            PieceMeshCopy.Pump();
            // Entries whose meshes failed to read are released only while still in a cell or mesh,
            // and the list is then emptied.
            foreach (PieceEntry e in _merge.Unreadable)
                if (e.Cell != null || e.InMesh)
                    Release(e, "unreadable mesh");
            _merge.Unreadable.Clear();

            // Adopt and Tick share the budget through Left. The number of entries Sweep checks
            // does not depend on it.
            Adopt(Left);
            _merge.Tick(Left);
            Sweep();
            _merge.Flush();
            if (Verify.Value)
                VerifyTick();
        }

        // Catches the change that never arrives as SetHealthVisual or UpdateBlock: the renderer
        // disabled outright, its mesh or materials changed, or the piece destroyed by something
        // that doesn't come through WearNTear or MaterialMan.
        private static void Sweep()
        {
            // At 60 fps the credit gains about 40 per frame. At 30 fps the 80 earned is capped to
            // 40, and at 200 fps it gains 12.
            _sweepCredit = Mathf.Min(_sweepCredit + SweepPerSecond * Time.unscaledDeltaTime, SweepPerFrame);
            int count = (int)_sweepCredit;
            _sweepCredit -= count;
            for (int taken = 0; taken < count && All.Count > 0; taken++)
            {
                // The cursor wraps, and is also reset when removals have shrunk All below it.
                if (_sweep >= All.Count)
                    _sweep = 0;
                PieceEntry e = All[_sweep++];
                // Pieces destroyed without reaching OnPieceDestroyed are removed here.
                if (e.W == null)
                {
                    _merge.Detach(e);
                    Forget(e);
                    continue;
                }
                // Only hidden pieces are checked, because only their renderers are expected to be
                // forced off.
                if (!e.Hidden)
                    continue;

                foreach (PiecePart part in e.Parts)
                {
                    MeshRenderer r = part.Renderer;
                    // A missing or disabled renderer means the piece's parts changed, so it is
                    // read again rather than dropped.
                    if (r == null || !r.gameObject.activeInHierarchy || !r.enabled)
                    {
                        Recollect(e);
                        break;
                    }
                    // A hidden renderer that is no longer forced off was turned back on from
                    // outside, so the piece is refused for good.
                    if (!r.forceRenderingOff)
                    {
                        Release(e, "shown by another mod");
                        break;
                    }
                    // Only parts with submesh 0 compare their material with sharedMaterial.
                    if (part.Submesh == 0 && r.sharedMaterial != part.Material)
                    {
                        Recollect(e);
                        break;
                    }
                }
            }
        }

        private static void VerifyTick()
        {
            float now = Time.unscaledTime;
            if (now >= _verifyAt && All.Count > 0)
            {
                _verifyAt = now + 1.0f;
                // Takes 64 random samples per second, with replacement, so an entry can be checked
                // twice.
                for (int taken = 0; taken < 64; taken++)
                {
                    PieceEntry e = All[Sampler.Next(All.Count)];
                    string why = Check(e);
                    if (why != null)
                        Logger.LogWarning(FixName + " verify: " + (e.W != null ? e.W.name : "?") + ": " + why);
                }
            }
            if (now >= _summaryAt)
            {
                _summaryAt = now + 30.0f;
                // Logs at most the 12 most common refusal reasons, then resets the frame averages.
                Logger.LogInfo(FixName + ": " + All.Count + " pieces taken (" + _adopted + " adopted in all), " + Queue.Count + " queued, " +
                    _merge.Cells + " cells, " + _merge.MeshCount + " meshes, " + _merge.VertexCount + " vertices, " + _merge.BuildsDone + " builds, " +
                    PieceMeshCopy.GpuReads + " meshes read from the GPU (" + PieceMeshCopy.Failures + " failed); " +
                    "main thread " + (_frames > 0 ? _frameMs / _frames : 0.0).ToString("F3") + " ms/frame, worst " + _worstFrameMs.ToString("F1") +
                    " ms, worst mesh " + _merge.WorstApplyMs.ToString("F1") + " ms; left alone: " +
                    string.Join(", ", Rejects.OrderByDescending(kv => kv.Value).Take(12).Select(kv => kv.Key + " " + kv.Value)));
                _frameMs = 0.0;
                _worstFrameMs = 0.0;
                _frames = 0;
            }
        }

        private static string Check(PieceEntry e)
        {
            if (e.W == null)
                return "destroyed but still tracked";
            // Invariant: a piece is hidden exactly when it is in a merged mesh and not suspended.
            if (e.Hidden != (e.InMesh && !e.Suspended))
                return "hidden " + e.Hidden + " but in mesh " + e.InMesh + ", suspended " + e.Suspended;
            if (e.Stage != Stage(e.W))
                return "health stage changed unseen";
            foreach (PiecePart part in e.Parts)
            {
                MeshRenderer r = part.Renderer;
                if (r == null)
                    return "renderer destroyed";
                if (e.Hidden && !r.forceRenderingOff)
                    return "renderer shown while merged";
                if (!e.Hidden && r.forceRenderingOff)
                    return "renderer hidden while not merged";
                // Every element of the renderer matrix must match the recorded one within 0.001,
                // or the piece is reported as moved.
                Matrix4x4 m = r.localToWorldMatrix;
                for (int i = 0; i < 16; i++)
                    if (Mathf.Abs(m[i] - part.LocalToWorld[i]) > 0.001f)
                    {
                        return "moved";
                    }
            }
            Props p = ReadProps(e.W);
            // Unseen material changes matter only for pieces in a mesh, and transient or unknown
            // blocks are not compared.
            if (!p.Transient && !p.Unknown && (p.UV != e.UVOffset || PieceMerge.SnowStep(p.Snow) != e.SnowBucket) && e.InMesh)
                return "material values changed unseen";
            return null;
        }

        private struct Props
        {
            /// <summary>
            /// Unknown is set by any property that is not UV offset, snow, ash or highlight colour.
            /// Transient marks a passing highlight or visible ash damage.
            /// </summary>
            public bool Unknown;
            public bool Transient;
            public Vector4 UV;
            public float Snow;
        }

        // The piece's instance block.
        private static Props ReadProps(WearNTear w)
        {
            // With no MaterialMan or no block, the result is default: nothing unknown or
            // transient, zero UV and zero snow.
            if (MaterialMan.instance == null ||
                !MaterialMan.instance.m_blocks.TryGetValue(w.gameObject.GetInstanceID(), out MaterialMan.PropertyContainer c))
                return default;
            return ReadProps(c.m_shaderProperties);
        }

        /// <summary>
        /// A known key whose value has an unexpected type falls through to the final branch and is
        /// counted as Unknown.
        /// </summary>
        private static Props ReadProps(Dictionary<int, MaterialMan.ShaderPropertyBase> values)
        {
            Props p = default;
            foreach (KeyValuePair<int, MaterialMan.ShaderPropertyBase> kv in values)
            {
                int key = kv.Key;
                if (key == UVOffset && kv.Value is MaterialMan.ShaderProperty<Vector4> uv)
                {
                    p.UV = uv.Get();
                }
                else if (key == SnowLevel && kv.Value is MaterialMan.ShaderProperty<float> snow)
                {
                    p.Snow = snow.Get();
                }
                else if (key == Ash && kv.Value is MaterialMan.ShaderProperty<float> ash)
                {
                    // Counts as a flash only while the ash damage is showing.
                    if (ash.Get() > 0.0f)
                        p.Transient = true;
                }
                else if (key == ShaderProps._Color || key == ShaderProps._EmissionColor)
                {
                    // Transient: a highlight colour.
                    p.Transient = true;
                }
                else
                {
                    p.Unknown = true;
                }
            }
            return p;
        }

        /// <summary>
        /// Stands in for Destructible.CreateFragments in RPC_CreateFragments.
        /// </summary>
        private static void CreateFragments(GameObject rootObject, bool visibleOnly)
        {
            // The original call handles everything except visible-only debris for an adopted piece
            // that is hidden.
            WearNTear w = _active && visibleOnly && rootObject != null ? rootObject.GetComponent<WearNTear>() : null;
            if (w == null || !ById.TryGetValue(w.GetInstanceID(), out PieceEntry e) || !e.Hidden)
            {
                Destructible.CreateFragments(rootObject, visibleOnly);
                return;
            }

            Camera cam = Utils.GetMainCamera();
            Plane[] planes = cam != null ? GeometryUtility.CalculateFrustumPlanes(cam) : null;

            int frag = LayerMask.NameToLayer("effect");
            List<Rigidbody> parts = new List<Rigidbody>();
            Vector3 center = Vector3.zero;
            foreach (MeshRenderer r in rootObject.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!r.gameObject.activeInHierarchy)
                    continue;
                // A hidden renderer reports isVisible false, so DrawnByMerge decides whether the
                // merged mesh was drawing it.
                if (!r.isVisible && !DrawnByMerge(e, r, cam, planes))
                    continue;
                MeshFilter filter = r.gameObject.GetComponent<MeshFilter>();
                if (filter == null)
                    continue;
                if (filter.sharedMesh == null)
                {
                    ZLog.Log("Meshfilter missing mesh " + filter.gameObject.name);
                    continue;
                }
                GameObject debris = new GameObject();
                debris.layer = frag;
                debris.transform.position = filter.transform.position;
                debris.transform.rotation = filter.transform.rotation;
                // Debris copies the part's pose at 90% of its world scale.
                debris.transform.localScale = filter.transform.lossyScale * 0.9f;
                debris.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                debris.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
                MaterialMan.instance.SetValue(debris, ShaderProps._RippleDistance, 0.0f, false);
                MaterialMan.instance.SetValue(debris, ShaderProps._ValueNoise, 0.0f, false);
                Rigidbody rb = debris.AddComponent<Rigidbody>();
                debris.AddComponent<BoxCollider>();
                parts.Add(rb);
                // UnityEngine.Random.Range with ints excludes the upper bound, so each piece of
                // debris lasts 2 or 3 seconds.
                debris.AddComponent<TimedDestruction>().Trigger(UnityEngine.Random.Range(2, 4));
            }
            if (parts.Count == 0)
                return;
            // Debris is pushed away from the mean centre of mass at speed 4, plus up to 1 in a
            // random direction.
            foreach (Rigidbody rb in parts)
                center += rb.worldCenterOfMass;
            center /= parts.Count;
            foreach (Rigidbody rb in parts)
            {
                Vector3 dir = (rb.worldCenterOfMass - center).normalized * 4f;
                dir += UnityEngine.Random.onUnitSphere * 1f;
                rb.AddForce(dir, ForceMode.VelocityChange);
            }
        }

        private static bool DrawnByMerge(PieceEntry e, MeshRenderer r, Camera cam, Plane[] planes)
        {
            // Without a camera, a renderer of another piece or bounds outside the frustum, the
            // part counts as not drawn.
            if (cam == null || !e.Renderers.Contains(r) || !GeometryUtility.TestPlanesAABB(planes, r.bounds))
                return false;
            foreach (PiecePart part in e.Parts)
            {
                if (part.Renderer != r)
                    continue;
                if (part.Lod == null)
                    return true;
                // Half-FOV tangent passed to ChooseLevel, for example tan 30° ≈ 0.577 for a 60°
                // view.
                float drop = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                int level = PieceRenderTemplate.ChooseLevel(part.Lod, cam.transform.position, drop, QualitySettings.lodBias, QualitySettings.maximumLODLevel);
                // Drawn when the chosen level is the part's own level, or when its LOD group has
                // one level and level 0 is chosen.
                return level == part.Level || (part.Lod.Heights.Length == 1 && level == 0);
            }
            return false;
        }
    }
}
