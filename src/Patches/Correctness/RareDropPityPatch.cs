/*
 * Rewrites CharacterDrop.GenerateDropList so that low-chance drops share one countdown per item
 * and listed chance, held in CharacterDrop.s_pseudoCounter. The transpiler changes three spots in
 * the engine's roll: the 0.3 limit becomes LimitFor, the stored result of the limit check passes
 * through ClaimCountdown, and Random.value becomes Roll. ClaimCountdown sets the static
 * _rollsThisDrop flag, and the Roll call that follows for the same drop reads it, so the two must
 * run in that order for each drop. Prepare keeps the whole class unpatched when a certain other
 * plugin is loaded, and a prefix on the character preview clears the countdowns.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Correctness
{
    // Every star level of a creature counts toward one rare drop countdown per item, keyed by the
    // item and its listed chance, for drops with a chance of up to 0.3. Stands down while
    // SaveYourLuckBruh is loaded, since it rewrites the same countdowns.
    [PatchSideAttribute(Side.Both)]
    [ModDisableableAttribute]
    [HarmonyPatch]
    internal static class RareDropPityPatch
    {
        internal const string SaveYourLuckGuid = "modauthor.mods.SaveYourLuckBruh";
        private const string FixName = "Fix Rare Drop Pity";
        /// <summary>
        /// A drop uses the shared countdown when its listed chance is above 0 and no higher than
        /// this value.
        /// </summary>
        private const float CountdownLimit = 0.3f;

        /// <summary>
        /// Handles that the transpiler matches in the engine's IL or emits calls to.
        /// </summary>
        private static readonly FieldInfo ChanceField = AccessTools.Field(typeof(CharacterDrop.Drop), "m_chance");
        private static readonly MethodInfo RandomValueGetter =
            AccessTools.PropertyGetter(typeof(UnityEngine.Random), nameof(UnityEngine.Random.value));
        private static readonly MethodInfo LimitForMethod =
            AccessTools.Method(typeof(RareDropPityPatch), nameof(LimitFor));
        private static readonly MethodInfo ClaimCountdownMethod =
            AccessTools.Method(typeof(RareDropPityPatch), nameof(ClaimCountdown));
        private static readonly MethodInfo RollMethod =
            AccessTools.Method(typeof(RareDropPityPatch), nameof(Roll));

        /// <summary>
        /// Roll returns one of these in place of a random value: 0 is not above any chance, and
        /// positive infinity is above every finite one.
        /// </summary>
        private const float Hit = 0f;
        private const float Miss = float.PositiveInfinity;

        internal static FixToggle Enabled;
        /// <summary>
        /// Set by ClaimCountdown and read by the Roll call that follows for the same drop.
        /// </summary>
        private static bool _rollsThisDrop;
        private static bool _loggedStandDown;

        internal static void BindConfig()
        {
            Enabled = ValConfig.BindFixToggle(typeof(RareDropPityPatch), "Fixes - Correctness", FixName, true,
                "Makes every star level of a creature count toward one rare drop countdown per item that pays " +
                "out at the listed chance from the first kill, and stops character browsing mixing countdowns.", false);
        }

        [HarmonyPrepare]
        private static bool Prepare()
        {
            // Returning false here makes Harmony skip every patch in this class for the session.
            if (!Chainloader.PluginInfos.ContainsKey(SaveYourLuckGuid))
            {
                return true;
            }

            if (!_loggedStandDown)
            {
                _loggedStandDown = true;
                Logger.LogInfo("SaveYourLuckBruh is loaded and rewrites the same rare drop countdowns, " +
                    "so '" + FixName + "' stands down.");
            }

            return false;
        }

        private static bool OnSharedCountdown(CharacterDrop.Drop drop)
        {
            // Enabled is read without a null check, so BindConfig must run before any patched
            // method calls this.
            return Enabled.Value && drop.m_chance > 0f && drop.m_chance <= CountdownLimit;
        }

        private static float LimitFor(CharacterDrop.Drop drop)
        {
            // For shared-countdown drops, the engine compares against infinity instead of 0.3, so
            // a chance scaled up by star level cannot exceed the limit; other drops keep the 0.3
            // limit.
            return OnSharedCountdown(drop) ? Miss : CountdownLimit;
        }

        private static bool ClaimCountdown(bool countsDown, CharacterDrop.Drop drop)
        {
            _rollsThisDrop = countsDown && OnSharedCountdown(drop);
            // The engine's own countdown result is kept only for drops this class does not roll.
            // For the rest, false is returned and Roll takes over: a true check at listed chance
            // 0.1 sets the flag and returns false.
            return countsDown && !_rollsThisDrop;
        }

        // Only a miss keeps counting down; a hit starts a new countdown.
        private static float Roll(CharacterDrop.Drop drop, float chance)
        {
            if (!_rollsThisDrop)
            {
                return UnityEngine.Random.value;
            }

            float listedChance = drop.m_chance;
            // The key adds the listed chance in thousandths to the prefab name hash, so one item
            // with two listed chances keeps two countdowns.
            int key = drop.m_prefab.name.GetStableHashCode() + (int)(listedChance * 1000f);
            // Example: a listed chance of 0.1 gives range 20, so a new countdown starts at 1 plus
            // the smaller of two draws from 0 to 19.
            int range = (int)(1f / listedChance * 2f);
            // Kills earned by this roll scale with star level: a chance of 0.25 on a listed 0.1 is
            // 2.5 kills, counted as 2 or 3.
            int earned = WholeKills(chance / listedChance);

            int left;
            if (!CharacterDrop.s_pseudoCounter.TryGetValue(key, out left))
            {
                // Taking the smaller of two draws biases a fresh countdown toward low values.
                left = Math.Min(
                    UnityEngine.Random.Range(0, range),
                    UnityEngine.Random.Range(0, range)) + 1;
            }

            left -= earned;

            // A level-scaled chance above 0.3 is rolled normally. A hit restarts the countdown,
            // and a miss stores what is left, clamped to at least 1.
            if (chance > CountdownLimit)
            {
                bool hit = UnityEngine.Random.value <= chance;
                CharacterDrop.s_pseudoCounter[key] =
                    hit ? UnityEngine.Random.Range(0, range + 2) : Math.Max(left, 1);
                return hit ? Hit : Miss;
            }

            // The countdown has not reached zero, so the rest is stored and a miss is reported.
            if (left > 0)
            {
                CharacterDrop.s_pseudoCounter[key] = left;
                return Miss;
            }

            // At zero or below, the new countdown draws from 0 to range+1 and carries the
            // overshoot, capped at earned-1. Example: left -3 and earned 2 give Math.Max(-3, -1) =
            // -1.
            CharacterDrop.s_pseudoCounter[key] =
                UnityEngine.Random.Range(0, range + 2) + Math.Max(left, 1 - Math.Max(earned, 1));
            return Hit;
        }

        private static int WholeKills(float kills)
        {
            int whole = (int)kills;
            // Rounds up with a probability equal to the fraction, so the expected count equals
            // kills; 2.3 becomes 3 about 30% of the time.
            return UnityEngine.Random.value < kills - whole ? whole + 1 : whole;
        }

        [HarmonyTranspiler]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static IEnumerable<CodeInstruction> GenerateDropListTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // The edits go into a copy, so the untouched instructions can be returned if any match
            // fails.
            List<CodeInstruction> code = PatchHelper.Copy(instructions);

            // drop.m_chance, the 0.3 limit, the stored result of that check and the engine's roll.
            int load = code.FindIndex(c => c.LoadsField(ChanceField));
            int limit = code.FindIndex(c => c.opcode == OpCodes.Ldc_R4 && c.operand is float value && value == CountdownLimit);
            // The first store after the 0.3 constant holds the result of the limit check.
            int stored = limit < 0 ? -1 : code.FindIndex(limit, c => c.IsStloc());
            int roll = code.FindIndex(c => c.Calls(RandomValueGetter));

            // All four matches must be found in order, and a local load must come just before the
            // field load (the drop) and just before the constant (the chance), because those loads
            // are copied into the new calls.
            if (load < 1 || limit < load || stored < 0 || roll < stored ||
                !code[load - 1].IsLdloc() || !code[limit - 1].IsLdloc())
            {
                PatchHelper.WarnOnce("CharacterDrop.GenerateDropList: the rare drop roll is not where this fix " +
                    "expects it, so it is inactive here. Another mod has most likely already rewritten the " +
                    "method - if so, nothing is wrong.");
                return instructions;
            }

            CodeInstruction loadDrop = code[load - 1];
            CodeInstruction loadChance = code[limit - 1];

            // Random.value becomes Roll(drop, chance).
            code[roll].opcode = loadDrop.opcode;
            code[roll].operand = loadDrop.operand;
            // The getter call becomes the drop load, so drop and then chance are on the stack for
            // Roll's parameters; editing in place keeps any labels on that instruction.
            code.InsertRange(roll + 1, new[]
            {
                new CodeInstruction(loadChance.opcode, loadChance.operand),
                new CodeInstruction(OpCodes.Call, RollMethod)
            });

            // The stored check becomes ClaimCountdown(check, drop).
            code.InsertRange(stored, new[]
            {
                new CodeInstruction(loadDrop.opcode, loadDrop.operand).MoveLabelsFrom(code[stored]),
                new CodeInstruction(OpCodes.Call, ClaimCountdownMethod)
            });

            // The 0.3 limit becomes LimitFor(drop).
            code[limit].opcode = loadDrop.opcode;
            // The constant becomes the drop load, and the inserted call turns it into the limit,
            // leaving one float on the stack as before.
            code[limit].operand = loadDrop.operand;
            code.Insert(limit + 1, new CodeInstruction(OpCodes.Call, LimitForMethod));

            return code;
        }

        // Clears the countdowns when the character preview is set up, so character browsing does
        // not mix them.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.SetupCharacterPreview))]
        private static void SetupCharacterPreviewPrefix()
        {
            if (Enabled.Value)
            {
                // Clears every stored countdown, including those the engine created on its own.
                CharacterDrop.s_pseudoCounter.Clear();
            }
        }
    }
}
