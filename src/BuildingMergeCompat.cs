/*
 * Reports whether another loaded BepInEx plugin would batch the same building prefabs, and returns
 * a readable name for it, or null when none does. The loop visits each loaded plugin in
 * Chainloader's order and returns the first match. Some plugins count only while their own config
 * switch is on. The Setting helper reads that switch from the plugin's own config file.
 */
using System;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ValheimCommunityPatch
{
    // Which other loaded mod merges far-away buildings into batched meshes, if any.

    internal static class BuildingMergeCompat
    {
        // The name of a batcher running on this session that would work on the same prefabs, or null.
        internal static string Other()
        {
            foreach (var entry in Chainloader.PluginInfos)
            {
                string guid = entry.Key;

                // A match that has its feature turned off is skipped with continue, so the loop
                // can still find a later batcher.
                if (guid == "com.chase.valheimenhancededition" || guid == "com.chase.perfmod")
                {
                    if (!Setting(entry.Value, "Merged buildings", "Enabled", true))
                    {
                        continue;
                    }
                    return "Valheim Enhanced Edition (merged buildings)";
                }
                if (guid == "com.pup.instancecombiner.safe")
                {
                    return "PUP FPS";
                }
                // This check is a prefix match, so any GUID that starts with this text counts.
                if (guid.StartsWith("com.Skarif.ValheimPerformanceOverhaul"))
                {
                    return "Valheim Performance Overhaul";
                }
                if (guid == "valheim.buildpieceprofiler")
                {
                    if (!Setting(entry.Value, "Renderer Batching", "EnableRendererBatching", false))
                    {
                        continue;
                    }
                    return "Valheim Build Optimization (renderer batching)";
                }
                if (guid == "ru.ivest.farlands")
                {
                    // Both the General and the Buildings switch must be on; when either one is
                    // off, this plugin is skipped.
                    if (!(Setting(entry.Value, "General", "Enabled", true) && Setting(entry.Value, "Buildings", "Enabled", true)))
                    {
                        continue;
                    }
                    return "FarLands (distant buildings)";
                }
            }
            return null;
        }

        // The mod's own config entry where it has one, otherwise the fallback.
        private static bool Setting(BepInEx.PluginInfo info, string section, string key, bool fallback)
        {
            // The fallback is used when the plugin has no live instance or its config has no bool
            // entry under that section and key.
            var config = info.Instance != null ? info.Instance.Config : null;
            if (config != null && config.TryGetEntry(section, key, out BepInEx.Configuration.ConfigEntry<bool> entry))
            {
                return entry.Value;
            }
            return fallback;
        }
    }
}
