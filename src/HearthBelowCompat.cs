/*
 * Reports whether the plugin with this GUID appears in BepInEx's loaded plugin list.
 */
namespace ValheimCommunityPatch
{
    using System;
    using BepInEx;
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using HarmonyLib;
    using UnityEngine;

    internal static class HearthBelowCompat
    {
        internal const string Guid = "AuthorOne.HearthBelow";

        internal static bool Loaded => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);
    }
}
