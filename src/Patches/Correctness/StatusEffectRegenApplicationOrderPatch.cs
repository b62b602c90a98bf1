/*
 * Replaces SEMan's health, stamina and eitr regen updates with a two-pass walk over the held
 * status effects: effects that raise the multiplier go first, then all the rest. Each Harmony
 * prefix passes its regen type and takeover check to Apply. Apply returns false to skip the game's
 * method, or true to let it run when the toggle is unbound or off, or when another mod transpiles
 * that method. BindConfig has to run before Enabled is set; until then the fix stands down.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace ValheimCommunityPatch.Patches.Correctness {
    // Applies the regen bonuses of all status effects before their penalties,
    // so the combined multiplier doesn't depend on the order the effects are
    // held in. Stands down for a regen type whose SEMan method another mod
    // transpiles. Client side.
    [PatchSide(Side.Client)]
    [ModDisableable]
    [HarmonyPatch]
    static class StatusEffectRegenApplicationOrderPatch {
        const string FixName = "Fix Status Effect Regen Application Order";
        internal static FixToggle Enabled;

        internal static void BindConfig() {
            Enabled = ValConfig.BindFixToggle(
                typeof(StatusEffectRegenApplicationOrderPatch),
                "Fixes - Correctness",
                FixName,
                enabledDefault: true,
                "Makes regen bonuses and penalties from status effects add up the same in any order, so Wet or Freezing always reduce the extra regen from Rested.",
                isAdvanced: false);
        }

        /// <summary>
        /// Watches only transpilers on the named SEMan method, and the message names whichever mods
        /// own them.
        /// </summary>
        static TakeoverCheck TakeoverOf(string method, string stat) => new TakeoverCheck(
            typeof(StatusEffectRegenApplicationOrderPatch),
            AccessTools.DeclaredMethod(typeof(SEMan), method),
            HookKinds.Transpilers,
            owners => stat + " regen from status effects is changed by " + owners + ", so 'Fix Status Effect Regen Application Order' stands down for it and that mod's version applies.");
        static readonly TakeoverCheck HealthTakeover = TakeoverOf("ModifyHealthRegen", "Health");
        static readonly TakeoverCheck StaminaTakeover = TakeoverOf("ModifyStaminaRegen", "Stamina");
        static readonly TakeoverCheck EitrTakeover = TakeoverOf("ModifyEitrRegen", "Eitr");

        /// <summary>
        /// Last priority lets the other prefixes run first, so __runOriginal already shows whether
        /// one of them skipped the original.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
        static bool HealthRegenPrefix(SEMan __instance, ref float regenMultiplier, bool __runOriginal)
            => Apply(__instance, ref regenMultiplier, Regen.Health, HealthTakeover, __runOriginal);

        [HarmonyPrefix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
        static bool StaminaRegenPrefix(SEMan __instance, ref float staminaMultiplier, bool __runOriginal)
            => Apply(__instance, ref staminaMultiplier, Regen.Stamina, StaminaTakeover, __runOriginal);

        [HarmonyPrefix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen))]
        static bool EitrRegenPrefix(SEMan __instance, ref float eitrMultiplier, bool __runOriginal)
            => Apply(__instance, ref eitrMultiplier, Regen.Eitr, EitrTakeover, __runOriginal);

        static bool Apply(SEMan seman, ref float multiplier, Regen regen, TakeoverCheck takeover, bool runOriginal) {
            // An earlier prefix has already replaced the game's method, so this one leaves the
            // multiplier untouched and keeps it skipped.
            if (!runOriginal) return false;
            if (Enabled == null || !Enabled.Value || takeover.TakenOver) return true; // stood down

            List<StatusEffect> effects = seman.m_statusEffects;
            // Each effect is first tried on a scratch factor of 1, and that result decides which
            // pass applies it to the real multiplier.
            for (int pass = 0; pass < 2; pass++) {
                // First pass applies the effects that raise regen, the second
                // pass all the others.
                foreach (StatusEffect effect in effects) {
                    float factor = 1f;
                    Modify(effect, regen, ref factor);
                    // A scratch result of 1.5 makes both sides true on pass 0, so the effect
                    // applies there. A result of 0.75, or exactly 1, matches only on pass 1.
                    if ((factor > 1f) == (pass == 0)) Modify(effect, regen, ref multiplier);
                }
            }
            return false;
        }

        /// <summary>
        /// Eitr takes the default branch, so any Regen value other than Health or Stamina reaches
        /// ModifyEitrRegen.
        /// </summary>
        static void Modify(StatusEffect effect, Regen regen, ref float multiplier) {
            switch (regen) {
                case Regen.Health: effect.ModifyHealthRegen(ref multiplier); break;
                case Regen.Stamina: effect.ModifyStaminaRegen(ref multiplier); break;
                default: effect.ModifyEitrRegen(ref multiplier); break;
            }
        }

        enum Regen { Health, Stamina, Eitr }
    }
}
