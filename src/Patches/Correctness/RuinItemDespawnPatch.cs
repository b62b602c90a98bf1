using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Correctness
{
    // ItemDrop.IsInsideBase takes the nearest base area, which may belong to a ruin, so items
    // dropped in ruins never despawned. Areas that are part of a location or room are skipped,
    // so only a base area that is not a ruin's keeps dropped items.
    [PatchSideAttribute(Side.Both)]
    [ModDisableableAttribute]
    [HarmonyPatch(typeof(ItemDrop))]
    internal static class RuinItemDespawnPatch
    {
        internal static FixToggle Enabled;

        private static readonly MethodInfo LookupMethod =
            AccessTools.Method(typeof(EffectArea), nameof(EffectArea.IsPointInsideArea));
        private static readonly MethodInfo FindBaseAreaMethod =
            AccessTools.Method(typeof(RuinItemDespawnPatch), nameof(FindBaseArea));

        internal static void BindConfig()
        {
            Enabled = ValConfig.BindFixToggle(typeof(RuinItemDespawnPatch), "Fixes - Correctness", "Fix Ruin Item Despawn", true,
                "Lets dropped items despawn in Ashlands ruins as they do anywhere else, while items near " +
                "a base built in a ruin still stay; turning it on needs a game restart.", false);
        }

        private static bool IsPartOfRuin(EffectArea area)
        {
            // A Location or Room anywhere above the area marks it as part of a ruin.
            return area.GetComponentInParent<Location>() != null || area.GetComponentInParent<Room>() != null;
        }

        // The sphere is only walked when the nearest area is part of a ruin.
        private static EffectArea FindBaseArea(Vector3 point, EffectArea.Type type, float radius)
        {
            EffectArea nearest = EffectArea.IsPointInsideArea(point, type, radius);

            // Anything but a ruin's area keeps the engine's answer, and turning the fix off at
            // runtime restores that answer.
            if (nearest == null || !Enabled.Value || !IsPartOfRuin(nearest))
            {
                return nearest;
            }

            // This reuses the engine's shared collider buffer and mask. Only the first found
            // entries belong to this call, and hits beyond the buffer's length are not reported.
            int found = Physics.OverlapSphereNonAlloc(point, radius, EffectArea.m_tempColliders, EffectArea.s_characterMask);
            for (int i = 0; i < found; ++i)
            {
                EffectArea area = EffectArea.m_tempColliders[i].GetComponent<EffectArea>();
                // The first matching area in the buffer is returned, not the nearest.
                if (area != null && (area.m_type & type) != 0 && !IsPartOfRuin(area))
                {
                    return area;
                }
            }

            // With only ruin areas in reach, the item counts as outside any base.
            return null;
        }

        [HarmonyTranspiler]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(nameof(ItemDrop.IsInsideBase))]
        private static IEnumerable<CodeInstruction> IsInsideBaseTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // Enabled is checked when patching, so turning the fix on needs a restart.
            if (Enabled == null || !Enabled.Value)
            {
                return instructions;
            }

            return PatchHelper.ReplaceCalls(instructions, LookupMethod, FindBaseAreaMethod, "ItemDrop.IsInsideBase", 1, original);
        }
    }
}
