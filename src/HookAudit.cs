/*
 * Detects when another mod strips this mod's Harmony hooks and reports it in the log. Snapshot
 * records each pair of patched method and patch method that this mod owns. Missing later asks
 * Harmony again and returns the recorded pairs it no longer lists. A postfix on Game.Start runs
 * Report, which warns once per pair, names each affected fix as turned off or running without
 * hooks, and blames Valheim AVX when its config shows it overrides other mods. Snapshot has to run
 * after patching, or there is nothing to compare.
 */
namespace ValheimCommunityPatch
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using BepInEx.Configuration;
    using HarmonyLib;

    internal static class HookAudit
    {
        private const string ValheimAvxGuid = "com.authortwo.valheimavx";

        // Guards the hook lists.
        private static readonly object Gate = new object();

        private static readonly System.Collections.Generic.List<(MethodBase original, MethodInfo patch)> Hooks =
            new System.Collections.Generic.List<(MethodBase, MethodInfo)>();

        /// <summary>
        /// Pairs already warned about, so a world started again in the same session repeats no
        /// warning for them.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<(MethodBase, MethodInfo)> Reported =
            new System.Collections.Generic.HashSet<(MethodBase, MethodInfo)>();

        // Whether any hook this mod attached has since been taken off.
        internal static bool AnyRemoved => Missing().Count > 0;

        // Records which methods carry this mod's hooks, as Harmony sees them.
        internal static void Snapshot(Harmony harmony)
        {
            lock (Gate)
            {
                foreach (var original in harmony.GetPatchedMethods())
                {
                    var info = Harmony.GetPatchInfo(original);
                    if (info == null) continue;
                    foreach (var patch in Mine(info))
                        Hooks.Add((original, patch.PatchMethod));
                }
            }
        }

        private static System.Collections.Generic.List<(MethodBase original, MethodInfo patch)> Missing()
        {
            var missing = new System.Collections.Generic.List<(MethodBase, MethodInfo)>();
            lock (Gate)
            {
                foreach (var (original, patch) in Hooks)
                {
                    var info = Harmony.GetPatchInfo(original);
                    // A pair counts as missing when the method has no patch info left or none of
                    // this mod's patches there is that patch method.
                    if (info == null || !Mine(info).Any(p => p.PatchMethod == patch))
                        missing.Add((original, patch));
                }
            }

            return missing;
        }

        // This mod's patches on a method, by Harmony owner.
        internal static IEnumerable<Patch> Mine(HarmonyLib.Patches info)
        {
            // Covers all four patch kinds, matched by owner id.
            return info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                .Where(p => p.owner == Plugin.Guid && p.PatchMethod != null);
        }

        // Checks the hooks once the world starts.
        [HarmonyPatch(typeof(Game), "Start")]
        internal static class WorldStartHook
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // Keeps any failure of the check inside this postfix, logged as a warning.
                try
                {
                    Report();
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Could not check this mod's hooks: " + e.GetType().Name + ": " + e.Message);
                }
            }
        }

        private static void Report()
        {
            var missing = Missing();
            // Reported.Add is false for pairs seen before, so this both drops them and marks the
            // new ones as reported.
            lock (Gate) missing.RemoveAll(h => !Reported.Add(h));
            if (missing.Count == 0) return;

            // Ordinal sorted sets order the names and show a fix once even when several of its
            // hooks went missing.
            var off = new SortedSet<string>(StringComparer.Ordinal);
            var here = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var (_, patch) in missing)
            {
                var fix = FixRegistry.FixOf(patch.DeclaringType);
                // Hooks from classes not tied to a fix are listed by class name.
                if (fix == null)
                {
                    here.Add(patch.DeclaringType?.Name ?? "?");
                    continue;
                }

                if (FixRegistry.TurnOffForMissingHooks(fix))
                    off.Add(FixRegistry.DisplayName(fix));
                else
                    here.Add(FixRegistry.DisplayName(fix));
            }

            var avxLoaded = BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(ValheimAvxGuid, out var avx);
            string parts = "";
            parts += off.Count > 0
                ? $" Turned off for this session, so the game's own behaviour applies: {string.Join(", ", off)}."
                : "";
            parts += here.Count > 0 ? $" Running without some of their hooks: {string.Join(", ", here)}." : "";
            parts += avxLoaded
                ? " To keep them, add BralaDex.ValheimCommunityPatch to Compatibility.CooperativeMods in Valheim AVX's config."
                : "";
            Logger.LogWarning((avxLoaded && AvxRemovesHooks(avx) ? "Valheim AVX's Compatibility settings" : "Another mod")
                + $" removed {missing.Count} of this mod's hooks after they attached." + parts);
        }

        private static bool AvxRemovesHooks(BepInEx.PluginInfo avx)
        {
            var config = avx.Instance != null ? avx.Instance.Config : null;
            // True when AVX's OverrideOtherMods is on or ForceAvxMods is non-blank; false when AVX
            // has no instance or config.
            return config != null
                && ((config.TryGetEntry(new ConfigDefinition("Compatibility", "OverrideOtherMods"),
                    out ConfigEntry<bool> overrideMods) && overrideMods.Value)
                    || (config.TryGetEntry(new ConfigDefinition("Compatibility", "ForceAvxMods"),
                            out ConfigEntry<string> force)
                        && !string.IsNullOrWhiteSpace(force.Value)));
        }
    }
}
