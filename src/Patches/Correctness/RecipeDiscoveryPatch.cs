/*
 * Extends the game's recipe requirement check when it is asked to discover recipes. If the game
 * answers no and the player has a current crafting station, the answer becomes whether the player
 * knows the recipe's ingredient materials. A false result can turn true, but a true result is
 * never changed.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Correctness
{
    // While the player stands at a crafting station, a recipe is learned as soon as its crafting
    // ingredients are known.
    [PatchSideAttribute(Side.Client)]
    [ModDisableableAttribute]
    [HarmonyPatch(typeof(Player))]
    internal static class RecipeDiscoveryPatch
    {
        internal static FixToggle Enabled;

        internal static void BindConfig()
        {
            Enabled = ValConfig.BindFixToggle(typeof(RecipeDiscoveryPatch), "Fixes - Correctness", "Fix Recipe Discovery", true,
                "Learns a recipe as soon as you know its crafting ingredients, even while you stand at a crafting station.", false);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(nameof(Player.HaveRequirementItems),
            new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        private static void HaveRequirementItemsPostfix(Player __instance, Recipe piece, bool discover,
            ref bool __result, bool __runOriginal)
        {
            // Skipped when the game already said yes, when discovery was not asked for, when a
            // prefix skipped the original, or before BindConfig has run.
            if (__result || !discover || !__runOriginal || Enabled == null || !Enabled.Value)
            {
                return;
            }

            // Without a current crafting station, the game's own result stands.
            if (piece == null || piece.m_resources == null || __instance.GetCurrentCraftingStation() == null)
            {
                return;
            }

            __result = KnowsCraftingIngredients(__instance, piece);
        }

        private static bool KnowsCraftingIngredients(Player player, Recipe recipe)
        {
            bool oneIngredient = recipe.m_requireOnlyOneIngredient;
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                // Upgrade-only, missing and zero-amount requirements are ignored, so they neither
                // block nor satisfy the check.
                if (requirement == null || requirement.m_upgraderResource ||
                    requirement.m_resItem == null || requirement.m_amount <= 0)
                {
                    continue;
                }

                bool known = player.m_knownMaterial.Contains(requirement.m_resItem.m_itemData.m_shared.m_name);
                // With a one-ingredient recipe, the first known ingredient decides; with an
                // all-ingredients recipe, the first unknown one does.
                if (oneIngredient && known)
                {
                    return true;
                }

                if (!oneIngredient && !known)
                {
                    return false;
                }
            }

            // No entry decided the result. An all-ingredients recipe with every counted ingredient
            // known gives true, and a one-ingredient recipe with none known gives false; with no
            // counted ingredient at all, only the all-ingredients case is true.
            return !oneIngredient;
        }
    }
}
