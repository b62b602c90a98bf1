using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValheimCommunityPatch
{
  /// <summary>
  /// Coexistence checks for the optional GPU grass plugins (FarLands / SteadyFrame).
  /// </summary>
  internal static class GpuGrassCompat
  {
    internal const string FarLandsGuid = "ru.ivest.farlands";
    internal const string SteadyFrameGuid = "ru.ivest.steadyframe";

    /// <summary>True when a GPU grass plugin is running AND the device can build its compute buffers.</summary>
    internal static bool BuildsGrass
    {
      get
      {
        // Without compute shader support neither plugin counts as building grass.
        if (!SystemInfo.supportsComputeShaders) return false;
        if (Chainloader.PluginInfos.ContainsKey(SteadyFrameGuid)) return true;
        if (!Chainloader.PluginInfos.TryGetValue(FarLandsGuid, out PluginInfo info)) return false;
        BepInEx.Configuration.ConfigFile cfg = info.Instance != null ? info.Instance.Config : null;
        // A FarLands plugin with no instance, no config or no General/Enabled bool entry counts as
        // enabled; only an entry set to false turns it off.
        return cfg == null || !cfg.TryGetEntry("General", "Enabled", out BepInEx.Configuration.ConfigEntry<bool> entry) || entry.Value;
      }
    }

    /// <summary>
    /// Gives "SteadyFrame" whenever FarLands is not loaded, even when neither plugin is.
    /// </summary>
    internal static string Name => Chainloader.PluginInfos.ContainsKey(FarLandsGuid) ? "FarLands" : "SteadyFrame";

    /// <summary>Remove any of our own patches left on <paramref name="original"/> by the given hook class.</summary>
    internal static void Unhook(MethodBase original, Type hookClass)
    {
      if (original == null) return;
      HarmonyLib.Patches info = Harmony.GetPatchInfo(original);
      if (info == null) return;

      // Only patches owned by this id and declared on hookClass are picked, so other mods' and
      // other hook classes' patches stay.
      List<MethodInfo> ours = new List<MethodInfo>();
      foreach (ReadOnlyCollection<Patch> patches in new[] { info.Prefixes, info.Postfixes, info.Transpilers, info.Finalizers })
        foreach (Patch p in patches)
          if (p.owner == Plugin.Guid && p.PatchMethod?.DeclaringType == hookClass)
            ours.Add(p.PatchMethod);

      Harmony harmony = new Harmony(Plugin.Guid);
      foreach (MethodInfo m in ours) harmony.Unpatch(original, m);
    }
  }
}
