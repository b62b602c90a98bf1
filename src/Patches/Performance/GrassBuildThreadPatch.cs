/*
 * Moves ClutterSystem's grass patch build onto one background thread while keeping the game's
 * result. The GenerateVegPatch prefix decides per call whether to take over. If it does, it
 * gathers clutter specs and terrain copies on the main thread, registers an empty patch and queues
 * a job for the worker. The worker runs each job's Build and flags it Done. The LateUpdate postfix
 * fills finished patches oldest first under a time budget, while the FreePatch, OnDestroy and
 * Heightmap hooks cancel jobs and drop stale terrain copies. Only Queue is locked; the worker
 * talks back through each job's Done, Cancelled and Error fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Performance
{
    /// <summary>
    /// Takes the grass build off the main thread.
    ///
    /// <c>ClutterSystem.GenerateVegPatch</c> is answered with an empty patch, and the blade matrices are
    /// computed on a background <c>Thread</c>. Finished work is applied at the end of
    /// <c>ClutterSystem.LateUpdate</c>, oldest first and within a small per-frame budget: one grass object
    /// per clutter type is instantiated from its prefab and filled with a single array copy.
    ///
    /// The fix stands down when another mod changes grass placement, when HearthBelow is loaded, when
    /// 'Fix Grass Ground Raycasts' is not answering ground queries, or when its copy of the random number
    /// generator does not match the engine's.
    /// </summary>
    [PatchSide(Side.Client)]
    [ModDisableable]
    [HarmonyPatch(typeof(ClutterSystem))]
    internal static class GrassBuildThreadPatch
    {
        /// <summary>
        /// Used in every log line and takeover message, so users can match them to the setting.
        /// </summary>
        private const string FixName = "Fix Grass Build Stall";
        /// <summary>
        /// Turned into Stopwatch ticks in ApplyHook; with a Frequency of 10,000,000 ticks per
        /// second, 1 ms is 10,000 ticks.
        /// </summary>
        private const double ApplyBudgetMs = 1d;
        /// <summary>
        /// Read on every call to Engaged; when Off, the prefix lets the game's build run without
        /// touching any cached decision.
        /// </summary>
        private static readonly FixSwitch ApiSwitch = FixRegistry.SwitchOf(typeof(GrassBuildThreadPatch));

        /// <summary>
        /// Turned into the AllocatePatch delegate by ResolveMembers, so new patches come from the
        /// game's own allocator.
        /// </summary>
        private static readonly MethodInfo AllocatePatchMethod = AccessTools.DeclaredMethod(typeof(ClutterSystem),
            nameof(ClutterSystem.AllocatePatch));

        /// <summary>
        /// Invoked by reflection to free the throwaway patch made for verification; if it is
        /// missing, ResolveMembers returns false.
        /// </summary>
        private static readonly MethodInfo FreePatchMethod = AccessTools.DeclaredMethod(typeof(ClutterSystem),
            nameof(ClutterSystem.FreePatch));

        /// <summary>
        /// Both a takeover target and the method re-entered by BuildTheGamesWay under _bypass.
        /// </summary>
        private static readonly MethodInfo GenerateVegPatchMethod = AccessTools.DeclaredMethod(typeof(ClutterSystem),
            nameof(ClutterSystem.GenerateVegPatch));

        /// <summary>
        /// Healthy only when the apply, free, lifecycle and all three terrain hooks are in place;
        /// without them, queued patches would never be filled or cancelled and terrain copies never
        /// dropped, so Decide refuses to engage.
        /// </summary>
        private static readonly HookHealth Hooks = new HookHealth(typeof(GrassBuildThreadPatch),
            FixName,
            delegate
            {
                return PatchHelper.HasHook(FreePatchMethod, typeof(FreePatchHook))
                       && PatchHelper.HasHook(AccessTools.DeclaredMethod(typeof(ClutterSystem), nameof(ClutterSystem.LateUpdate)), typeof(ApplyHook))
                       && PatchHelper.HasHook(AccessTools.DeclaredMethod(typeof(ClutterSystem), nameof(ClutterSystem.OnDestroy)), typeof(LifecycleHook))
                       && PatchHelper.HasHook(AccessTools.DeclaredMethod(typeof(Heightmap), nameof(Heightmap.Regenerate)), typeof(TerrainHooks))
                       && PatchHelper.HasHook(AccessTools.DeclaredMethod(typeof(Heightmap), nameof(Heightmap.SetPaintMask)), typeof(TerrainHooks))
                       && PatchHelper.HasHook(AccessTools.DeclaredMethod(typeof(Heightmap), nameof(Heightmap.OnDestroy)), typeof(TerrainHooks));
            });

        /// <summary>
        /// Each entry watches a method whose behaviour the worker reproduces; if another owner
        /// hooks any of them, Decide returns false and the game builds grass. The first entry
        /// passes one owner name that is not counted.
        /// </summary>
        private static readonly TakeoverCheck[] Takeovers =
        {
            Reproduced(GenerateVegPatchMethod, "ValheimMods.Shared.GpuGrass"),
            Reproduced(AccessTools.DeclaredMethod(typeof(ClutterSystem), nameof(ClutterSystem.GetGroundInfo),
                new[] { typeof(Vector3), typeof(Vector3).MakeByRefType(), typeof(Vector3).MakeByRefType(), typeof(Heightmap).MakeByRefType(), typeof(Heightmap.Biome).MakeByRefType() })),
            Reproduced(AccessTools.DeclaredMethod(typeof(InstanceRenderer), nameof(InstanceRenderer.AddInstance), new[] { typeof(Vector3), typeof(Quaternion), typeof(float) })),
            Reproduced(AccessTools.DeclaredMethod(typeof(InstanceRenderer), nameof(InstanceRenderer.AddInstance), new[] { typeof(Matrix4x4) })),
            Reproduced(AccessTools.DeclaredMethod(typeof(Heightmap), nameof(Heightmap.GetBiome), new[] { typeof(Vector3), typeof(float), typeof(bool) })),
            Reproduced(AccessTools.DeclaredMethod(typeof(Heightmap), nameof(Heightmap.GetOceanDepth), new[] { typeof(Vector3) })),
            Reproduced(AccessTools.DeclaredMethod(typeof(Heightmap), nameof(Heightmap.GetVegetationMask), new[] { typeof(Vector3) })),
            Reproduced(AccessTools.DeclaredMethod(typeof(Heightmap), nameof(Heightmap.IsCleared), new[] { typeof(Vector3) }))
        };

        /// <summary>
        /// Read on every prefix call, so switching it affects only patches queued afterwards.
        /// </summary>
        internal static ConfigEntry<bool> Verify;
        /// <summary>
        /// PrepareAny runs once for each hook class, so this flag keeps the HearthBelow notice to a
        /// single line.
        /// </summary>
        private static bool _loggedPrepare;

        /// <summary>
        /// Accessors into the nested PatchData type and the patch table, set by ResolveMembers;
        /// they stay null until Decide has run.
        /// </summary>
        private static AccessTools.FieldRef<object, List<GameObject>> PatchObjects;
        private static AccessTools.FieldRef<object, Vector3> PatchCenter;
        private static AccessTools.FieldRef<ClutterSystem, System.Collections.IDictionary> Patches;
        private static Func<ClutterSystem, object> AllocatePatch;

        // Set while the game's own build runs, so the verification pass below does not feed itself.
        private static bool _bypass;

        /// <summary>
        /// _decided makes Decide run once per session, _engaged holds its answer, and _broken, set
        /// by Break, turns the fix off for good.
        /// </summary>
        private static bool _decided;
        private static bool _engaged;
        private static bool _broken;

        /// <summary>
        /// Spec cache for one ClutterSystem, valid for the frame in _specsFrame and reused across
        /// frames while SameAs holds.
        /// </summary>
        private static GrassClutterSpec[] _specs;
        private static ClutterSystem _specsFor;

        // Terrain copies per heightmap, dropped when the heightmap changes.
        private static readonly Dictionary<Heightmap, GrassTerrain> Terrain = new Dictionary<Heightmap, GrassTerrain>();

        /// <summary>
        /// Jobs in the order they were queued; ApplyHook fills them in that order and compacts the
        /// list in place.
        /// </summary>
        private static readonly List<GrassPatchJob> Pending = new List<GrassPatchJob>();

        // Newest job per patch object, so freeing a patch can retire the work that questioned it.
        private static readonly Dictionary<object, GrassPatchJob> PendingByPatch = new Dictionary<object, GrassPatchJob>();
        /// <summary>
        /// Starts at -1, so the first Specs call can never hit the same-frame shortcut.
        /// </summary>
        private static int _specsFrame = -1;
        /// <summary>
        /// Shared with the worker; every access locks on it, and it is also the monitor that wakes
        /// the worker.
        /// </summary>
        private static readonly Queue<GrassPatchJob> Queue = new Queue<GrassPatchJob>();
        /// <summary>
        /// Created by the first Enqueue and never stopped; as a background thread it does not keep
        /// the process alive.
        /// </summary>
        private static Thread _worker;

        private static int _compared;
        private static int _differed;
        private static int _reported;
        private static float _nextReport;

        internal static void BindConfig()
        {
            // A server-side setting, so a server can require the slow comparison build for all
            // clients.
            Verify = ValConfig.BindServerConfig("Debug", "Verify Grass Build Thread", false,
                "Diagnostic. Also builds every grass patch the game's way and logs any blade that differs from the background build; costs the main-thread work the fix saves.");
        }

        /// <summary>
        /// Called once from Decide. A missing PatchData member makes the reflection throw, which is
        /// logged once and reported as false, as is a missing FreePatch or GenerateVegPatch method.
        /// </summary>
        private static bool ResolveMembers()
        {
            try
            {
                Type patchData = AccessTools.Inner(typeof(ClutterSystem), "PatchData");
                PatchObjects = AccessTools.FieldRefAccess<List<GameObject>>(patchData, "m_objects");
                PatchCenter = AccessTools.FieldRefAccess<Vector3>(patchData, "center");
                Patches = AccessTools.FieldRefAccess<ClutterSystem, System.Collections.IDictionary>("m_patches");
                AllocatePatch = AccessTools.MethodDelegate<Func<ClutterSystem, object>>(AllocatePatchMethod);
                return FreePatchMethod != null && GenerateVegPatchMethod != null;
            }
            catch (Exception e)
            {
                PatchHelper.WarnOnce(FixName + ": a ClutterSystem member this fix needs could not be resolved ("
                                     + e.Message + "), so it is inactive.");
                return false;
            }
        }

        /// <summary>
        /// Builds a takeover check for this fix whose message names the other owners and says grass
        /// goes back to the main thread.
        /// </summary>
        private static TakeoverCheck Reproduced(MethodBase target, params string[] ignoredOwners)
        {
            return new TakeoverCheck(typeof(GrassBuildThreadPatch), target, HookKinds.Any,
                owners => "Grass placement is changed by " + owners + ", so '" + FixName
                          + "' stands down and grass patches are built on the main thread.",
                ignoredOwners);
        }

        /// <summary>
        /// Shared by every hook of this fix: none is applied while HearthBelow is loaded, because grass
        /// placement then has to keep the game's ground raycast.
        /// </summary>
        private static bool PrepareAny()
        {
            // Without HearthBelow every hook of this fix may apply.
            if (!HearthBelowCompat.Loaded)
            {
                return true;
            }

            if (!_loggedPrepare)
            {
                _loggedPrepare = true;
                Logger.LogInfo("HearthBelow is loaded, so '" + FixName + "' stands down: grass placement keeps the game's ground raycast for ground dug out with it.");
            }

            return false;
        }

        /// <summary>
        /// Gates the class-level GenerateVegPatch prefix, the only hook that starts background
        /// work.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return PrepareAny();
        }

        /// <summary>
        /// Cheap after the first call. ClutterGroundDataPatch.Answering is checked on every call,
        /// not only in Decide: if it stops answering later, new patches go to the game, while jobs
        /// already queued are still applied.
        /// </summary>
        private static bool Engaged()
        {
            if (ApiSwitch.Off || _broken)
            {
                return false;
            }

            if (!_decided)
            {
                _decided = true;
                _engaged = Decide();
            }

            return _engaged && ClutterGroundDataPatch.Answering;
        }

        /// <summary>
        /// Checks run in order: members, hooks, takeovers, ground answers, random generator. Only
        /// the last two mark the fix stood down and log here.
        /// </summary>
        private static bool Decide()
        {
            if (!ResolveMembers())
            {
                return false;
            }

            if (!Hooks.Healthy)
            {
                return false;
            }

            bool existing = false;
            string mismatch;
            // Every check is evaluated, not just those up to the first hit.
            foreach (TakeoverCheck takeover in Takeovers)
            {
                existing |= takeover.TakenOver;
            }

            if (existing)
            {
                return false;
            }

            if (!ClutterGroundDataPatch.Answering)
            {
                FixRegistry.MarkStoodDown(typeof(GrassBuildThreadPatch));
                Logger.LogInfo("'Fix Grass Ground Raycasts' is not answering ground queries, so '" + FixName
                               + "' stands down: the worker reproduces that fix's answer, not the game's raycast.");
                return false;
            }

            if (!UnityRandom.MatchesUnity(out mismatch))
            {
                FixRegistry.MarkStoodDown(typeof(GrassBuildThreadPatch));
                Logger.LogWarning(FixName + " stands down: its copy of the game's random number generator does not match the engine's on this build ("
                                  + mismatch + "), so it would place grass differently.");
                return false;
            }

            return true;
        }

        #region The background build

        /// <summary>
        /// Queues the patch for the worker and returns it empty; it is filled once the work is done.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyPrefix]
        [HarmonyPatch(nameof(ClutterSystem.GenerateVegPatch))]
        private static bool GenerateVegPatchPrefix(ClutterSystem __instance, Vector2Int patchID, float size, ref object __result, bool __runOriginal)
        {
            // An earlier prefix already skipped the original. With the lowest priority, this
            // prefix keeps that choice and leaves __result as that prefix set it.
            if (!__runOriginal)
            {
                return false;
            }

            // _bypass lets the verification build through, and m_menuHack patches always take the
            // game's path.
            if (_bypass || __instance.m_menuHack || !Engaged())
            {
                return true;
            }

            Vector3 patchCenter = __instance.GetVegPatchCenter(patchID);
            // Half of the patch edge, used for the biome and terrain lookups; a size of 10 gives
            // 5.
            float half = (size / 2f);
            Heightmap.Biome patchBiomes = __instance.GetPatchBiomes(patchCenter, half);

            // No biome under the patch: there is nothing to build.
            if (patchBiomes == Heightmap.Biome.None)
            {
                __result = null;
                return false;
            }

            // Null means some clutter entry could not become a spec, so this patch is built the
            // game's way.
            GrassClutterSpec[] spec = Specs(__instance);
            if (spec == null)
            {
                return true;
            }

            // When SpawnsObjects reports true for these specs and biomes, the whole patch is left
            // to the game's build.
            if (GrassPatchJob.SpawnsObjects(spec, patchBiomes))
            {
                return true;
            }

            // Settings are read now, on the main thread, so the worker never reads the live
            // ClutterSystem.
            GrassPatchJob job = new GrassPatchJob
            {
                PatchId = patchID,
                Center = patchCenter,
                Size = size,
                PatchBiomes = patchBiomes,
                Quality = __instance.m_quality,
                AmountScale = __instance.m_amountScale,
                WaterLevel = __instance.m_waterLevel,
                Clutter = spec
            };

            if (!GatherTerrain(job, patchCenter, half))
            {
                return true;
            }

            if (Verify != null && Verify.Value)
            {
                // Built before the new patch is allocated; BuildTheGamesWay allocates and frees
                // its own throwaway patch.
                job.Reference = BuildTheGamesWay(__instance, patchID, size);
            }

            // The empty patch is what the game receives and stores; Fill adds its grass objects
            // later through the same PatchData list.
            object newPatch = AllocatePatch(__instance);
            PatchCenter(newPatch) = patchCenter;
            job.Patch = newPatch;

            // The table is read through IDictionary, whose indexer yields null for a missing key,
            // so a first-time patch has no old patch.
            object oldPatch = Patches(__instance)[patchID];
            if (oldPatch != null)
            {
                // The patch this one replaces hands over its grass objects, and those of any work still
                // pending for it, to be destroyed once this one is filled.
                if (PendingByPatch.TryGetValue(oldPatch, out GrassPatchJob oldJob))
                {
                    // The old job gives up its retired objects so the old grass stays visible
                    // until the replacement is filled. The old job's list is emptied, so
                    // cancelling or filling it cannot destroy those objects early.
                    job.Retired.AddRange(oldJob.Retired);
                    oldJob.Retired.Clear();
                }

                List<GameObject> oldObjects = PatchObjects(oldPatch);
                job.Retired.AddRange(oldObjects);
                // The old patch keeps no objects; this job alone now destroys them, in
                // DestroyRetired.
                oldObjects.Clear();
            }

            // Overwrites any earlier entry, so this map always points at the newest job for a
            // patch object.
            PendingByPatch[newPatch] = job;
            Pending.Add(job);
            Enqueue(job);
            __result = newPatch;
            return false;
        }

        /// <summary>
        /// Evaluators for the clutter prefabs, in the order the game's builder holds its grass objects,
        /// cached per frame and rebuilt only when the clutter list changes.
        /// </summary>
        private static GrassClutterSpec[] Specs(ClutterSystem clutter)
        {
            // Several patches generated in one frame share one spec array without re-checking the
            // clutter list.
            if (ReferenceEquals(clutter, _specsFor) && _specsFrame == Time.frameCount)
            {
                return _specs;
            }

            List<ClutterSystem.Clutter> list = clutter.m_clutter;
            // Reused only if every entry still passes SameAs; 12 cached specs against a list of 12
            // matching clutters keep the array.
            bool reusable = ReferenceEquals(clutter, _specsFor) && _specs != null && _specs.Length == list.Count;
            for (int i = 0; reusable && i < list.Count; i++)
            {
                reusable = _specs[i] != null && _specs[i].SameAs(list[i]);
            }

            if (!reusable)
            {
                GrassClutterSpec[] rebuilt = new GrassClutterSpec[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    rebuilt[i] = GrassClutterSpec.From(list[i]);
                    if (rebuilt[i] == null)
                    {
                        // Returns before the cache fields are updated, so the next call tries the
                        // rebuild again.
                        return null;
                    }
                }

                _specs = rebuilt;
            }

            _specsFor = clutter;
            _specsFrame = Time.frameCount;
            return _specs;
        }

        /// <summary>
        /// Copies the terrain under the patch on the main thread, once per heightmap, and shares it across
        /// patches. A copy that fails keeps the job on the game's own build.
        /// </summary>
        private static bool GatherTerrain(GrassPatchJob job, Vector3 center, float half)
        {
            // A patch can straddle up to four zones; a patch wholly inside one zone yields one
            // distinct zone after deduplication.
            Vector2s[] corners =
            {
                ZoneSystem.GetZone(new Vector3(center.x - half, 0f, center.z - half)),
                ZoneSystem.GetZone(new Vector3(center.x + half, 0f, center.z - half)),
                ZoneSystem.GetZone(new Vector3(center.x - half, 0f, center.z + half)),
                ZoneSystem.GetZone(new Vector3(center.x + half, 0f, center.z + half))
            };

            List<Vector2s> distinct = new List<Vector2s>(4);
            foreach (Vector2s zone in corners)
            {
                if (!distinct.Contains(zone))
                {
                    distinct.Add(zone);
                }
            }

            job.Zones = distinct.ToArray();
            // Parallel to Zones; an entry stays null where no heightmap was found.
            job.Terrain = new GrassTerrain[distinct.Count];

            for (int i = 0; i < distinct.Count; i++)
            {
                Vector3 zonePos = ZoneSystem.GetZonePos(distinct[i]);
                Heightmap heightmap;
                Vector3 heightmapPosition;
                // Uses the lookup cache when it has the zone and falls back to the game's own
                // search.
                if (!HeightmapLookupPatch.TryGetCached(zonePos, out heightmap, out heightmapPosition))
                {
                    heightmap = Heightmap.FindHeightmap(zonePos);
                    heightmapPosition = heightmap != null ? heightmap.transform.position : Vector3.zero;
                }

                if (heightmap == null)
                {
                    // A zone with no heightmap leaves a null entry and does not fail the job.
                    continue;
                }

                // One copy serves every patch over this heightmap until a TerrainHooks postfix
                // removes it.
                if (!Terrain.TryGetValue(heightmap, out GrassTerrain copy))
                {
                    copy = GrassTerrain.Copy(heightmap, heightmapPosition);
                    if (copy == null)
                    {
                        // The job is dropped before it is queued, and copies already cached stay
                        // for other patches.
                        return false;
                    }

                    Terrain[heightmap] = copy;
                }

                job.Terrain[i] = copy;
            }

            return true;
        }

        private static void Enqueue(GrassPatchJob job)
        {
            // The lock covers both the queue and starting the worker, so only one thread is ever
            // created.
            lock (Queue)
            {
                Queue.Enqueue(job);
                if (_worker == null)
                {
                    _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "VCP grass build", Priority = ThreadPriority.BelowNormal };
                    _worker.Start();
                }

                // One thread waits on this monitor, so a single Pulse is enough to wake it.
                Monitor.Pulse(Queue);
            }
        }

        /// <summary>
        /// The loop takes one job at a time in FIFO order and runs Build outside the lock, so the
        /// main thread can keep queueing. A job cancelled before its turn skips Build.
        /// </summary>
        private static void WorkerLoop()
        {
            while (true)
            {
                GrassPatchJob job;
                lock (Queue)
                {
                    // Re-checked after each wake, because Wait can return with the queue still
                    // empty.
                    while (Queue.Count == 0)
                    {
                        Monitor.Wait(Queue);
                    }

                    job = Queue.Dequeue();
                }

                try
                {
                    if (!job.Cancelled)
                    {
                        job.Build();
                    }
                }
                catch (Exception e)
                {
                    // Handed back for the main thread, which falls back to the game's build rather than
                    // spawning grass it cannot vouch for.
                    job.Error = e;
                }
                finally
                {
                    // Set in finally, so every dequeued job ends Done, failed or cancelled ones
                    // included.
                    job.Done = true;
                }
            }
        }
        #endregion

        #region Applying on the main thread

        /// <summary>Done at the end of ClutterSystem.LateUpdate, with a cap on each frame's work.</summary>
        [HarmonyPatch(typeof(ClutterSystem), nameof(ClutterSystem.LateUpdate))]
        internal static class ApplyHook
        {
            [HarmonyPrepare]
            private static bool Prepare()
            {
                return PrepareAny();
            }

            [HarmonyPostfix]
            private static void Postfix(ClutterSystem __instance)
            {
                // Most frames have no outstanding work and return here at once.
                if (Pending.Count == 0)
                {
                    return;
                }

                long start = Stopwatch.GetTimestamp();
                long budget = (long) (ApplyBudgetMs * Stopwatch.Frequency / 1000.0);
                int applied = 0;
                bool spentBudget = false;

                // keep is the write index for compaction. With Pending as [A done, B cancelled, C
                // not done], A is filled, B dropped and C moved to slot 0.
                int keep = 0;
                for (int i = 0; i < Pending.Count; i++)
                {
                    GrassPatchJob job = Pending[i];
                    if (job.Cancelled)
                    {
                        continue;
                    }

                    // After the budget runs out, later finished jobs stay in place for the next
                    // frame, in their order.
                    if (!spentBudget && job.Done)
                    {
                        // At least one patch per frame; further ones only while the budget lasts.
                        if (applied > 0 && Stopwatch.GetTimestamp() - start > budget)
                        {
                            spentBudget = true;
                        }
                        else
                        {
                            // Removed before Fill, so a FreePatch during or after filling finds no
                            // job to cancel.
                            PendingByPatch.Remove(job.Patch);
                            Fill(__instance, job);
                            applied++;
                            continue;
                        }
                    }

                    Pending[keep++] = job;
                }

                Pending.RemoveRange(keep, Pending.Count - keep);
            }
        }

        /// <summary>
        /// Before the game frees a patch, cancel the work still pending for it.
        /// </summary>
        [HarmonyPatch(typeof(ClutterSystem), nameof(ClutterSystem.FreePatch))]
        internal static class FreePatchHook
        {
            [HarmonyPrepare]
            private static bool Prepare()
            {
                return PrepareAny();
            }

            [HarmonyPrefix]
            private static void Prefix(object patch)
            {
                // Most freed patches have nothing pending, so the lookup is skipped when the map
                // is empty.
                if (PendingByPatch.Count == 0 || patch == null)
                {
                    return;
                }

                if (PendingByPatch.TryGetValue(patch, out GrassPatchJob job))
                {
                    PendingByPatch.Remove(patch);
                    Cancel(job);
                }
            }
        }

        /// <summary>
        /// When the clutter system is destroyed, all pending work is cancelled and the caches are dropped.
        /// </summary>
        [HarmonyPatch(typeof(ClutterSystem), nameof(ClutterSystem.OnDestroy))]
        internal static class LifecycleHook
        {
            [HarmonyPrepare]
            private static bool Prepare()
            {
                return PrepareAny();
            }

            [HarmonyPostfix]
            private static void Postfix()
            {
                // Queue is not emptied; the worker still dequeues these jobs but skips Build
                // because they are cancelled.
                foreach (GrassPatchJob job in Pending)
                {
                    Cancel(job);
                }

                Pending.Clear();
                PendingByPatch.Clear();
                // Terrain copies and specs belong to the destroyed system and world, so the next
                // ClutterSystem starts fresh.
                Terrain.Clear();
                _specs = null;
                _specsFor = null;
            }
        }

        /// <summary>
        /// Drops a heightmap's terrain copy when it is regenerated, repainted or destroyed, so the next
        /// patch over it copies it afresh.
        /// </summary>
        [HarmonyPatch(typeof(Heightmap))]
        internal static class TerrainHooks
        {
            [HarmonyPrepare]
            private static bool Prepare()
            {
                return PrepareAny();
            }

            [HarmonyPostfix]
            [HarmonyPatch(nameof(Heightmap.Regenerate))]
            private static void RegeneratePostfix(Heightmap __instance)
            {
                // Jobs already queued keep their reference to the old copy; only later patches
                // copy the heightmap again.
                Terrain.Remove(__instance);
            }

            [HarmonyPostfix]
            [HarmonyPatch(nameof(Heightmap.SetPaintMask))]
            private static void SetPaintMaskPostfix(Heightmap __instance)
            {
                Terrain.Remove(__instance);
            }

            [HarmonyPostfix]
            [HarmonyPatch(nameof(Heightmap.OnDestroy))]
            private static void OnDestroyPostfix(Heightmap __instance)
            {
                Terrain.Remove(__instance);
            }
        }

        /// <summary>Instantiates one grass object per clutter type with blades and copies its matrices in.</summary>
        private static void Fill(ClutterSystem clutter, GrassPatchJob job)
        {
            try
            {
                // A worker failure is rethrown so one catch block handles it and a failure while
                // spawning alike.
                if (job.Error != null)
                {
                    throw new InvalidOperationException("the worker failed", job.Error);
                }

                if (job.Reference != null)
                {
                    // Compared before spawning, so the result matches what the worker produced.
                    CompareWithGame(job);
                }

                List<GameObject> spawned = PatchObjects(job.Patch);
                Transform root = clutter.m_grassRoot.transform;
                // Keeps a patch's LOD distance inside the clutter range; an m_distance of 80 with
                // patches of 10 gives a cap of 75.
                float lodCap = clutter.m_distance - clutter.m_grassPatchSize / 2f;

                for (int i = 0; i < job.Clutter.Length; i++)
                {
                    int count = job.Count[i];
                    // Types without blades spawn nothing; Difference skips them the same way so
                    // both lists line up.
                    if (count == 0)
                    {
                        continue;
                    }

                    GameObject grass = UnityEngine.Object.Instantiate(job.Clutter[i].Prefab, job.Center, Quaternion.identity, root);
                    InstanceRenderer renderer = grass.GetComponent<InstanceRenderer>();
                    if (renderer.m_lodMaxDistance > lodCap)
                    {
                        renderer.m_lodMaxDistance = lodCap;
                    }

                    // Grow is given the count before the copy into m_instances.
                    GrassInstanceMemoryPatch.Grow(renderer, count);
                    // Matrices is one flat array for all types; with Start [0, 300] and Count
                    // [300, 120], type 1 copies Matrices[300..419].
                    Array.Copy(job.Matrices, job.Start[i], renderer.m_instances, 0, count);
                    renderer.m_instanceCount = count;
                    spawned.Add(grass);
                }
            }
            catch (Exception e)
            {
                Break(clutter, job, e);
            }
            finally
            {
                // Runs after success or failure, so the replaced grass is removed either way.
                DestroyRetired(job);
            }
        }

        /// <summary>
        /// Only the first failure logs and marks the fix stood down. Every failed job still calls
        /// ResetGrass for its own area, and Engaged stays false from then on.
        /// </summary>
        private static void Break(ClutterSystem clutter, GrassPatchJob job, Exception e)
        {
            if (!_broken)
            {
                _broken = true;
                FixRegistry.MarkStoodDown(typeof(GrassBuildThreadPatch));
                Logger.LogError(FixName + " failed to build a grass patch and stands down for this session; grass "
                                + "is built on the main thread from now on: " + e);
            }

            // Rebuilds the patch's area the game's way, now that the fix has stood down.
            clutter.ResetGrass(job.Center, job.Size / 2f);
        }

        /// <summary>
        /// The null check covers objects Unity has already destroyed; clearing the list makes a
        /// repeat call do nothing.
        /// </summary>
        private static void DestroyRetired(GrassPatchJob job)
        {
            foreach (GameObject retired in job.Retired)
            {
                if (retired != null)
                {
                    UnityEngine.Object.Destroy(retired);
                }
            }

            job.Retired.Clear();
        }

        /// <summary>Retires an in-flight job's objects too: its patch may already hold spawned grass.</summary>
        private static void Cancel(GrassPatchJob job)
        {
            // Cancelled is read by the worker before Build and by ApplyHook, which drops the job.
            job.Cancelled = true;
            DestroyRetired(job);
        }
        #endregion

        #region Verification

        /// <summary>
        /// The game's own build, collected as copied matrix lists, one per grass object it spawned; its
        /// objects are deactivated and destroyed and its patch is freed again.
        /// </summary>
        private static List<Matrix4x4[]> BuildTheGamesWay(ClutterSystem clutter, Vector2Int patchId, float size)
        {
            // Invoking the method runs this class's prefix too, which _bypass turns away; finally
            // resets the flag even if the build throws.
            _bypass = true;
            object result;

            try
            {
                result = GenerateVegPatchMethod.Invoke(clutter, new object[] { patchId, size });
            }
            finally
            {
                _bypass = false;
            }

            List<Matrix4x4[]> buffers = new List<Matrix4x4[]>();
            // No biome means an empty list; Difference then reports each blade type the worker
            // built as missing.
            if (result == null)
            {
                return buffers;
            }

            foreach (GameObject obj in PatchObjects(result))
            {
                InstanceRenderer renderer = obj.GetComponent<InstanceRenderer>();
                // An object without an InstanceRenderer still takes a zero-length slot, so
                // positions in the list follow the game's object order.
                Matrix4x4[] copy = new Matrix4x4[renderer != null ? renderer.m_instanceCount : 0];
                if (renderer != null)
                {
                    Array.Copy(renderer.m_instances, copy, copy.Length);
                }

                buffers.Add(copy);
                // Deactivated first because Destroy takes effect only at the end of the frame, and
                // the throwaway grass must not render.
                obj.SetActive(false);
                UnityEngine.Object.Destroy(obj);
            }

            // The throwaway patch has no job in PendingByPatch, so FreePatchHook leaves it alone.
            FreePatchMethod.Invoke(clutter, new object[] { result });
            return buffers;
        }

        private static void CompareWithGame(GrassPatchJob job)
        {
            // Null means the worker's blades match the game's exactly.
            string difference = Difference(job.Reference, job);
            _compared++;
            if (difference != null)
            {
                _differed++;
                if (_reported < 20)
                {
                    _reported++;
                    Logger.LogWarning(FixName + " verify: patch " + job.PatchId + " differs from the game's build: " + difference);
                }
            }

            if (Time.realtimeSinceStartup >= _nextReport)
            {
                _nextReport = Time.realtimeSinceStartup + 10f;
                Logger.LogInfo(FixName + " verify: " + _compared + " patches compared, " + _differed + " differed.");
            }
        }

        /// <summary>
        /// Pairs each clutter type that has blades with the game's next buffer, in order, and
        /// returns the first difference. With counts [0, 50, 20] and two game buffers, types 1 and
        /// 2 take buffers 0 and 1.
        /// </summary>
        private static string Difference(List<Matrix4x4[]> game, GrassPatchJob job)
        {
            int g = 0;
            for (int i = 0; i < job.Clutter.Length; i++)
            {
                int count = job.Count[i];
                if (count == 0)
                {
                    continue;
                }

                if (g >= game.Count)
                {
                    return "clutter " + i + " (" + job.Clutter[i].Prefab.name + ") is missing from the game's build";
                }

                Matrix4x4[] buffer = game[g++];
                if (buffer.Length != count)
                {
                    return "clutter " + i + " (" + job.Clutter[i].Prefab.name + "): " + buffer.Length + " blades, " + count + " here";
                }

                for (int k = 0; k < count; k++)
                {
                    Matrix4x4 a = job.Matrices[job.Start[i] + k];
                    Matrix4x4 b = buffer[k];
                    if (!a.Equals(b))
                    {
                        // Column 3 of a transform matrix holds its translation, so the reported
                        // gap is the distance between the two blade positions.
                        Vector3 delta = (Vector3) a.GetColumn(3) - (Vector3) b.GetColumn(3);
                        return "clutter " + i + " (" + job.Clutter[i].Prefab.name + ") blade " + k + ": placed " + delta.magnitude.ToString("0.######") + " m apart";
                    }
                }
            }

            // Buffers left unpaired mean the game spawned grass types the worker produced no
            // blades for.
            return g == game.Count ? null : "the game's build has " + (game.Count - g) + " more grass types";
        }
        #endregion
    }
}
