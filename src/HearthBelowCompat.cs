namespace ValheimCommunityPatch
{
    using System;
    using BepInEx;
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using GUIFramework;
    using HarmonyLib;
    using Jotunn.Managers;
    using Jotunn.Utils;
    using SimpleMeshCombine;
    using UnityEngine;

    internal static class HearthBelowCompat
    {
        internal const string Guid = "AuthorOne.HearthBelow";

        /// <summary>
        /// True when a plugin with this GUID is registered with the BepInEx chainloader.
        /// </summary>
        internal static bool Loaded => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);
    }
}
