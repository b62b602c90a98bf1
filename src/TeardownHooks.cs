using HarmonyLib;
using ValheimCommunityPatch.Patches.Performance;

namespace ValheimCommunityPatch
{
    // Hooks on the game's teardown methods that tell a fix an object it tracks is going.
    [PatchSideAttribute(Side.Client)]
    internal static class TeardownHooks
    {
        // A destroyed building piece leaves the merged meshes.
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.OnDestroy))]
        internal static class PieceHook
        {
            [HarmonyPostfix]
            private static void Postfix(WearNTear __instance)
            {
                PieceRenderBatchPatch.OnPieceDestroyed(__instance.GetInstanceID());
            }
        }
    }
}
