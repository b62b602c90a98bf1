/*
 * Speeds up Mono's polling file watcher by rewriting three of its internal methods with Harmony.
 * Two transpilers redirect the directory checks, enumerations and timestamp reads in DoFiles and
 * IterateAndModifyFilesData to static shims, which answer from a per-thread cache whose entries
 * expire after 500 ms. A prefix on UpdateDataAndDispatch marks cycle boundaries: when a watcher
 * instance comes round again on a thread, that thread's cache is cleared. The same prefix also
 * skips scans of an enabled, dispatching watcher until the configured interval has passed. All
 * three hooks install only when reflection finds every expected member, and throttling needs
 * BindConfig to have run first.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Environment = System.Environment;

namespace ValheimCommunityPatch.Patches.Performance
{
    // Mono's file watcher polls from a background thread every 750 ms. Each pass stats and enumerates the
    // same paths again even when nothing on disk has changed.
    //
    // This answers those stat and enumeration calls from a short-lived per-thread cache. It also spaces the
    // scans of each enabled watcher to the configured interval, which is never shorter than the game's own.
    [PatchSide(Side.Both), ModDisableable]
    [HarmonyPatch]
    internal static class ConfigWatcherPollingPatch
    {
        private const string FixName = "Fix Config Watcher Polling";

        /// <summary>
        /// Used as the config default and as the floor in CycleHook's Math.Max, so a configured
        /// value below 0.75 still polls at 750 ms.
        /// </summary>
        private const float VanillaPollSeconds = 0.75f;
        /// <summary>
        /// Shorter than the 750 ms vanilla poll period, so at the game's rate a cached answer has
        /// expired before the next pass reads it.
        /// </summary>
        private const int MaxAgeMs = 500;
        /// <summary>
        /// Caps the combined size of the six maps; Put empties all of them, Seen included, once
        /// this many entries are held.
        /// </summary>
        private const int MaxEntries = 50000;

        /// <summary>
        /// Null until BindConfig runs; CycleHook's prefix treats null as no throttling and lets
        /// every scan through.
        /// </summary>
        internal static ConfigEntry<float> PollInterval;

        private static readonly FixSwitch ApiSwitch = FixRegistry.SwitchOf(typeof(ConfigWatcherPollingPatch));
        /// <summary>
        /// Keeps the stand-down message to a single log line, although each of the three hooks
        /// calls Ready from its Prepare.
        /// </summary>
        private static bool _loggedUnsupported;

        // Each watcher thread keeps its own cache.
        [ThreadStatic] private static CycleCache _cycle;

        /// <summary>
        /// TypeByName yields null when the type is absent, and every lookup below checks for null,
        /// so the static initializer does not throw on a different Mono.
        /// </summary>
        private static readonly Type WatcherType = AccessTools.TypeByName("System.IO.DefaultWatcher");
        private static readonly Type DataType = AccessTools.TypeByName("System.IO.DefaultWatcherData");
        private static readonly MethodInfo DoFilesMethod = WatcherType == null
            ? null : AccessTools.DeclaredMethod(WatcherType, "DoFiles");
        private static readonly MethodInfo IterateMethod = WatcherType == null
            ? null : AccessTools.DeclaredMethod(WatcherType, "IterateAndModifyFilesData");
        private static readonly MethodInfo UpdateMethod = WatcherType == null
            ? null : AccessTools.DeclaredMethod(WatcherType, "UpdateDataAndDispatch");
        private static readonly FieldInfo EnabledField = DataType == null
            ? null : AccessTools.DeclaredField(DataType, "Enabled");

        // Skipping a scan in CycleHook sets UpdateDataAndDispatch's result, so it must return bool.
        private static readonly bool Supported =
            DoFilesMethod != null && IterateMethod != null && UpdateMethod != null
            && EnabledField != null && UpdateMethod.ReturnType == typeof(bool);

        internal static void BindConfig()
        {
            PollInterval = ValConfig.BindClientConfig("Config Watcher Poll Interval", VanillaPollSeconds,
                "Seconds between scans by the file watchers mods use to reload their configs; 0.75 is the game's own "
                + "rate. Higher cuts background work further but a config edit takes up to this long to be noticed; "
                + "per-machine, not synced from the server.",
                VanillaPollSeconds, 10f, true);
        }

        /// <summary>
        /// Each hook's Prepare returns this value, and a false return makes Harmony skip that
        /// patch, so either all three hooks apply or none do.
        /// </summary>
        private static bool Ready()
        {
            if (Supported)
            {
                return true;
            }

            if (!_loggedUnsupported)
            {
                _loggedUnsupported = true;
                FixRegistry.MarkStoodDown(typeof(ConfigWatcherPollingPatch));
                Logger.LogInfo("'" + FixName + "' stands down: this Mono's file watcher does not have the members "
                    + "it expects, so config file watchers keep the game's own polling.");
            }

            return false;
        }

        /// <summary>
        /// Six maps keyed by ordinal path strings, one per intercepted call; each value carries the
        /// TickCount taken when it was read from disk.
        /// </summary>
        private sealed class CycleCache
        {
            internal readonly Dictionary<string, Stamped<bool>> Exists
                = new Dictionary<string, Stamped<bool>>(StringComparer.Ordinal);
            internal readonly Dictionary<string, Stamped<bool>> FileExists
                = new Dictionary<string, Stamped<bool>>(StringComparer.Ordinal);
            internal readonly Dictionary<string, Stamped<string[]>> Directories
                = new Dictionary<string, Stamped<string[]>>(StringComparer.Ordinal);
            internal readonly Dictionary<string, Stamped<string[]>> Entries
                = new Dictionary<string, Stamped<string[]>>(StringComparer.Ordinal);
            internal readonly Dictionary<string, Stamped<DateTime>> Creation
                = new Dictionary<string, Stamped<DateTime>>(StringComparer.Ordinal);
            internal readonly Dictionary<string, Stamped<DateTime>> LastWrite
                = new Dictionary<string, Stamped<DateTime>>(StringComparer.Ordinal);

            // Which watcher instances this cycle has been asked about. Seeing the same instance again ends
            // the cycle even though the clock has not said so.
            internal readonly HashSet<object> Seen = new HashSet<object>(ReferenceComparer.Instance);

            /// <summary>
            /// Summed over the six maps only, not Seen; Put compares it against MaxEntries.
            /// </summary>
            internal int Count
            {
                get
                {
                    return Exists.Count + FileExists.Count + Directories.Count + Entries.Count
                        + Creation.Count + LastWrite.Count;
                }
            }

            /// <summary>
            /// Also empties Seen, so after a clear the next watcher asked about opens a fresh
            /// cycle.
            /// </summary>
            internal void Clear()
            {
                Exists.Clear();
                FileExists.Clear();
                Directories.Clear();
                Entries.Clear();
                Creation.Clear();
                LastWrite.Clear();
                Seen.Clear();
            }
        }

        /// <summary>
        /// Matches by object identity, so two distinct watcher data objects are never merged even
        /// if their type overrides Equals.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            /// <summary>
            /// The new modifier hides the inherited static object.Equals(object, object) of the
            /// same signature; this instance method serves the interface.
            /// </summary>
            public new bool Equals(object x, object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(object obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
        }

        private struct Stamped<T>
        {
            public int Tick;
            public T Value;
        }

        /// <summary>
        /// A ThreadStatic field initializer would run only on the first thread, so each thread's
        /// cache is created lazily here.
        /// </summary>
        private static CycleCache Cycle
        {
            get { return _cycle ?? (_cycle = new CycleCache()); }
        }

        /// <summary>
        /// Unchecked int subtraction stays correct when TickCount wraps: taken int.MaxValue−100 and
        /// now int.MinValue+99 give 200. Taken 1000 and now 1400 gives 400, fresh; now 1500 gives
        /// 500, stale.
        /// </summary>
        private static bool Fresh(int takenTick)
        {
            return Environment.TickCount - takenTick < MaxAgeMs;
        }

        /// <summary>
        /// A stale entry is left in place and is overwritten by the Put that follows the miss.
        /// </summary>
        private static bool TryGet<T>(Dictionary<string, Stamped<T>> cache, string key, out T value)
        {
            Stamped<T> hit;
            if (cache.TryGetValue(key, out hit) && Fresh(hit.Tick))
            {
                value = hit.Value;
                return true;
            }

            value = default(T);
            return false;
        }

        private static void Put<T>(CycleCache cycle, Dictionary<string, Stamped<T>> cache, string key, T value)
        {
            // The check comes before the insert, so even overwriting an existing key at the cap
            // clears everything.
            if (cycle.Count >= MaxEntries)
            {
                cycle.Clear();
            }

            Stamped<T> slot;
            slot.Tick = Environment.TickCount;
            slot.Value = value;
            cache[key] = slot;
        }

        private static bool DirectoryExists(string path)
        {
            // With the switch off, each shim calls straight through and caches nothing.
            if (ApiSwitch.Off)
            {
                return Directory.Exists(path);
            }

            CycleCache cycle = Cycle;
            bool cached;
            if (TryGet(cycle.Exists, path, out cached))
            {
                return cached;
            }

            // Put runs only after the disk call returns, so a call that throws caches nothing and
            // is retried on the next call.
            bool current = Directory.Exists(path);
            Put(cycle, cycle.Exists, path, current);
            return current;
        }

        private static bool FileExists(string path)
        {
            if (ApiSwitch.Off)
            {
                return File.Exists(path);
            }

            CycleCache cycle = Cycle;
            bool cached;
            if (TryGet(cycle.FileExists, path, out cached))
            {
                return cached;
            }

            bool current = File.Exists(path);
            Put(cycle, cycle.FileExists, path, current);
            return current;
        }

        private static string[] GetDirectories(string path)
        {
            if (ApiSwitch.Off)
            {
                return Directory.GetDirectories(path);
            }

            CycleCache cycle = Cycle;
            string[] cached;
            if (TryGet(cycle.Directories, path, out cached))
            {
                return cached;
            }

            // Within the freshness window, every caller receives this same array instance.
            string[] current = Directory.GetDirectories(path);
            Put(cycle, cycle.Directories, path, current);
            return current;
        }

        private static string[] GetFileSystemEntries(string path, string searchPattern)
        {
            if (ApiSwitch.Off)
            {
                return Directory.GetFileSystemEntries(path, searchPattern);
            }

            CycleCache cycle = Cycle;
            // Path and pattern are joined into one key, e.g. "cfg" with "*.cfg" gives "cfg|*.cfg",
            // so different patterns on one directory are cached apart.
            string key = path + "|" + searchPattern;
            string[] cached;
            if (TryGet(cycle.Entries, key, out cached))
            {
                return cached;
            }

            string[] current = Directory.GetFileSystemEntries(path, searchPattern);
            Put(cycle, cycle.Entries, key, current);
            return current;
        }

        private static DateTime GetCreationTime(string path)
        {
            if (ApiSwitch.Off)
            {
                return File.GetCreationTime(path);
            }

            CycleCache cycle = Cycle;
            DateTime cached;
            if (TryGet(cycle.Creation, path, out cached))
            {
                return cached;
            }

            // Creation and write times are cached separately, so each can expire independently of
            // the other.
            DateTime current = File.GetCreationTime(path);
            Put(cycle, cycle.Creation, path, current);
            return current;
        }

        private static DateTime GetLastWriteTime(string path)
        {
            if (ApiSwitch.Off)
            {
                return File.GetLastWriteTime(path);
            }

            CycleCache cycle = Cycle;
            DateTime cached;
            if (TryGet(cycle.LastWrite, path, out cached))
            {
                return cached;
            }

            DateTime current = File.GetLastWriteTime(path);
            Put(cycle, cycle.LastWrite, path, current);
            return current;
        }

        // Shims are static methods of this type, looked up by name.
        private static MethodInfo Shim(string name)
        {
            // AccessTools.Method finds private static members by name, which is how the
            // transpilers get each shim's MethodInfo.
            return AccessTools.Method(typeof(ConfigWatcherPollingPatch), name);
        }

        // DefaultWatcher.DoFiles checks and enumerates directories and files; those calls go through the
        // per-cycle cache.
        [HarmonyPatch]
        internal static class DoFilesHook
        {
            [HarmonyPrepare] private static bool Prepare() { return Ready(); }
            /// <summary>
            /// Non-null whenever Harmony reaches it, because Prepare has already required
            /// Supported.
            /// </summary>
            [HarmonyTargetMethod] private static MethodBase Target() { return DoFilesMethod; }

            /// <summary>
            /// Priority.Last makes this transpiler run after the others on the same method.
            /// </summary>
            [HarmonyTranspiler, HarmonyPriority(Priority.Last)]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // Each shim takes the same parameters and returns the same type as the call it
                // replaces, so swapping the call leaves the IL stack unchanged.
                instructions = PatchHelper.ReplaceCalls(instructions,
                    AccessTools.Method(typeof(Directory), nameof(Directory.Exists), new[] { typeof(string) }),
                    Shim(nameof(DirectoryExists)), "DefaultWatcher.DoFiles", -1);

                instructions = PatchHelper.ReplaceCalls(instructions,
                    AccessTools.Method(typeof(Directory), nameof(Directory.GetDirectories), new[] { typeof(string) }),
                    Shim(nameof(GetDirectories)), "DefaultWatcher.DoFiles", 1);

                instructions = PatchHelper.ReplaceCalls(instructions,
                    AccessTools.Method(typeof(File), nameof(File.Exists), new[] { typeof(string) }),
                    Shim(nameof(FileExists)), "DefaultWatcher.DoFiles", 1);

                return PatchHelper.ReplaceCalls(instructions,
                    AccessTools.Method(typeof(Directory), nameof(Directory.GetFileSystemEntries),
                        new[] { typeof(string), typeof(string) }),
                    Shim(nameof(GetFileSystemEntries)), "DefaultWatcher.DoFiles", 1);
            }
        }

        // IterateAndModifyFilesData reads each file's timestamps; those reads go through the per-cycle cache.
        [HarmonyPatch]
        internal static class IterateHook
        {
            [HarmonyPrepare] private static bool Prepare() { return Ready(); }
            [HarmonyTargetMethod] private static MethodBase Target() { return IterateMethod; }

            [HarmonyTranspiler, HarmonyPriority(Priority.Last)]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // Both timestamp reads for a path share one freshness window, so a change on disk
                // shows up after at most 500 ms.
                instructions = PatchHelper.ReplaceCalls(instructions,
                    AccessTools.Method(typeof(File), nameof(File.GetCreationTime), new[] { typeof(string) }),
                    Shim(nameof(GetCreationTime)), "DefaultWatcher.IterateAndModifyFilesData", 1);

                return PatchHelper.ReplaceCalls(instructions,
                    AccessTools.Method(typeof(File), nameof(File.GetLastWriteTime), new[] { typeof(string) }),
                    Shim(nameof(GetLastWriteTime)), "DefaultWatcher.IterateAndModifyFilesData", 1);
            }
        }

        // UpdateDataAndDispatch runs a scan for one watcher. For an enabled watcher that is dispatching, a scan
        // that comes sooner than the configured interval after the last one is skipped and reports false.
        [HarmonyPatch]
        internal static class CycleHook
        {
            [HarmonyPrepare] private static bool Prepare() { return Ready(); }
            [HarmonyTargetMethod] private static MethodBase Target() { return UpdateMethod; }

            private sealed class LastScan
            {
                public int Tick;
                public bool Scanned;
            }

            private static readonly ConditionalWeakTable<object, LastScan> LastScans
                = new ConditionalWeakTable<object, LastScan>();

            /// <summary>
            /// Harmony binds data and dispatch to the target's parameters by name; __result is set
            /// only when the original is skipped.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(object data, bool dispatch, ref bool __result)
            {
                if (ApiSwitch.Off || data == null)
                {
                    return true;
                }

                try
                {
                    CycleCache cycle = Cycle;
                    // HashSet.Add returns false for a repeat, which is the only signal here that
                    // the watcher has wrapped round to a new pass.
                    if (!cycle.Seen.Add(data))
                    {
                        // The same instance again starts a new cycle.
                        cycle.Clear();
                        cycle.Seen.Add(data);
                    }

                    // A watcher that is not dispatching or is disabled runs its original scan
                    // untouched, although it still counts toward cycle detection above.
                    if (!dispatch || PollInterval == null || !(bool)EnabledField.GetValue(data))
                    {
                        return true;
                    }

                    // Example: a setting of 2.5 gives 2500 ms, while 0.5 is raised to 0.75 and
                    // gives 750 ms.
                    int intervalMs = (int)(Math.Max(PollInterval.Value, VanillaPollSeconds) * 1000f);
                    // Entries are keyed by reference and drop away once the watcher data object is
                    // collected, so stopped watchers leave nothing behind.
                    LastScan last = LastScans.GetValue(data, _ => new LastScan());
                    int now = Environment.TickCount;
                    // The first scan always runs because Scanned starts false. With the last scan
                    // at 10000, now 11200 and an interval of 2500, the gap of 1200 is too short,
                    // so the scan is skipped.
                    if (last.Scanned && now - last.Tick < intervalMs)
                    {
                        __result = false;
                        return false;
                    }

                    // Only scans that are allowed move the mark, so the interval is measured from
                    // the last real scan.
                    last.Scanned = true;
                    last.Tick = now;
                }
                catch (Exception)
                {
                    // A layout change in the watcher must degrade to vanilla polling.
                }

                // Returning true lets the original UpdateDataAndDispatch run, whether or not the
                // throttle state was updated.
                return true;
            }
        }
    }
}
