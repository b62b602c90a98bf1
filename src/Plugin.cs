using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using ValheimCommunityPatch.Patches.Correctness;
using ValheimCommunityPatch.Patches.Performance;
using ValheimCommunityPatch.Patches.Terrain;

namespace ValheimCommunityPatch
{
    // The class the mod loader creates, after the mods that fixes look for while it loads, when present:
    // binds every fix's config, then applies the fixes' patches.
    [BepInPlugin(Guid, "Valheim Community Patch", "1.0.0")]
    [BepInDependency(HearthBelowCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(RareDropPityPatch.SaveYourLuckGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ServerMapCachePatch.ExpandWorldSizeGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        // Also the Harmony id that the plugin's own hooks are told apart by.
        internal const string Guid = "BralaDex.ValheimCommunityPatch";

        private void Awake()
        {
            ValConfig.cfg = Config;
            // Every entry is bound before any patching: some transpilers read their fix's entry at patch time.
            ArmorStandCapeCrashPatch.BindConfig();
            ContainerGridAlignmentPatch.BindConfig();
            DamageReactionOrderPatch.BindConfig();
            KallAspectPhasePatch.BindConfig();
            LightningFlashLightingPatch.BindConfig();
            PathfindingLinkLimitPatch.BindConfig();
            RareDropPityPatch.BindConfig();
            RecipeDiscoveryPatch.BindConfig();
            RuinItemDespawnPatch.BindConfig();
            SavedRotationRepairPatch.BindConfig();
            StatusEffectRegenApplicationOrderPatch.BindConfig();
            SwitchFaceButtonGlyphPatch.BindConfig();
            TeleportLightingPatch.BindConfig();
            TreasureChestDiscoveryPatch.BindConfig();
            ClutterGroundDataPatch.BindConfig();
            ConfigWatcherPollingPatch.BindConfig();
            GrassBuildThreadPatch.BindConfig();
            PieceRenderBatchPatch.BindConfig();
            HeightSeamReconcilePatch.BindConfig();
            TerrainCompDuplicatePatch.BindConfig();

            // Client-only patch classes stay off on a dedicated server, which renders nothing.
            Harmony harmony = new Harmony(Guid);
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                if (RunMode.IsHeadless && PatchSideAttribute.Of(type) == Side.Client) continue;
                // One fix that cannot be applied leaves the others in place.
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception e)
                {
                    Logger.LogError(type.FullName + " could not be applied: " + e.Message);
                }
            }
            HookAudit.Snapshot(harmony);
            Logger.LogInfo("Loaded with " + harmony.GetPatchedMethods().Count() + " patched methods.");
        }
    }
}
