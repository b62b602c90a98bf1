using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValheimCommunityPatch.Patches.Correctness {
    // Container.Interact counts the chest's discover stat. A chest whose stat
    // isn't one of the treasure chest counters gets a fallback stat instead,
    // and where the game sends the discovery request under another name than
    // the one it registers, the request goes out under the registered name.
    // Both sides: Container.Interact and Awake run on each.
    [PatchSide(Side.Both)]
    [ModDisableable]
    [HarmonyPatch(typeof(Container))]
    static class TreasureChestDiscoveryPatch {
        internal static FixToggle Enabled;

        internal static void BindConfig() {
            Enabled = ValConfig.BindFixToggle(
                typeof(TreasureChestDiscoveryPatch),
                "Fixes - Correctness",
                "Fix Treasure Chest Discovery",
                enabledDefault: true,
                "Counts each treasure chest once in your stats instead of on every open, and stops chests meant to count nothing, such as the plain meadows chest, from counting a felled birch tree.",
                isAdvanced: false);
        }

        // Interact sends the discovery request under SentName, Awake registers
        // it under RegisteredName.
        const string SentName = "discovered";
        const string RegisteredName = "RPC_Discovered";
        static readonly FieldInfo DiscoverStatField = AccessTools.Field(typeof(Container), "m_discoverStat");
        static readonly MethodInfo DiscoverStatMethod = AccessTools.Method(typeof(TreasureChestDiscoveryPatch), nameof(DiscoverStat));
        static readonly MethodInfo SentNameMethod = AccessTools.Method(typeof(TreasureChestDiscoveryPatch), nameof(DiscoveredRpcName));
        /// <summary>
        /// Null until first asked, then cached for the rest of the session.
        /// </summary>
        static bool? _namesDiffer;

        static bool NamesDiffer() {
            if (_namesDiffer == null) {
                // The names count as different only if Awake loads RegisteredName and Interact
                // loads SentName. If a method is missing or unreadable, the answer is false, so
                // only the stat check is applied.
                _namesDiffer = LoadsString(AccessTools.Method(typeof(Container), "Awake"), RegisteredName)
                    && LoadsString(AccessTools.Method(typeof(Container), nameof(Container.Interact)), SentName);
                if (_namesDiffer == false)
                    Logger.LogInfo("Fix Treasure Chest Discovery: this game version sends the chest discovery request under the name it registers, so only the stat check is applied.");
            }
            return _namesDiffer.Value;
        }

        static bool LoadsString(MethodBase method, string value) {
            if (method == null) return false;
            try {
                // Reads the unpatched IL, so this fix's own replacement of SentName cannot hide
                // it.
                foreach (CodeInstruction instruction in PatchProcessor.GetOriginalInstructions(method))
                    if (instruction.opcode == OpCodes.Ldstr && instruction.operand as string == value) return true;
            } catch (Exception e) {
                Logger.LogWarning("Fix Treasure Chest Discovery: could not read " + method.Name + ": " + e.Message);
            }
            return false;
        }

        // The tiered treasure chest counters
        static bool IsTreasureStat(PlayerStatType stat)
            => stat == PlayerStatType.TreasureChestsNormal
            || stat == PlayerStatType.TreasureChestsRare || stat == PlayerStatType.TreasureChestsEpic;

        static PlayerStatType DiscoverStat(Container container) {
            PlayerStatType stat = container.m_discoverStat;
            // While enabled, any stat other than the three treasure counters becomes Dislikes.
            // When disabled, the chest's own stat is returned unchanged.
            return Enabled != null && Enabled.Value && !IsTreasureStat(stat)
                ? PlayerStatType.Dislikes
                : stat;
        }

        /// <summary>
        /// Resolved on every call, so toggling the fix takes effect without repatching. When
        /// disabled, the game's own name is sent.
        /// </summary>
        static string DiscoveredRpcName() => Enabled != null && Enabled.Value ? RegisteredName : SentName;

        [HarmonyTranspiler, HarmonyPriority(Priority.Last), HarmonyPatch(nameof(Container.Interact))]
        static IEnumerable<CodeInstruction> InteractTranspiler(IEnumerable<CodeInstruction> instructions) {
            if (DiscoverStatField == null || DiscoverStatMethod == null || SentNameMethod == null) {
                PatchHelper.WarnOnce("Container.Interact: a member this fix needs could not be resolved, so it is inactive here.");
                // The unmodified instructions go back, leaving Interact as the game has it.
                return instructions;
            }
            var stat = PatchHelper.ReplaceAllMatches(
                instructions,
                new[] { new CodeMatch(OpCodes.Ldfld, DiscoverStatField) },
                new[] { new CodeInstruction(OpCodes.Call, DiscoverStatMethod) },
                nameof(Container) + "." + nameof(Container.Interact), 2);
            // If the stat swap failed, nothing is changed. If the names already match, only the
            // stat swap applies.
            if (ReferenceEquals(stat, instructions) || !NamesDiffer()) return stat;
            // Sends the request under the name Awake registers.
            var both = PatchHelper.ReplaceAllMatches(
                stat,
                new[] { new CodeMatch(OpCodes.Ldstr, SentName) },
                new[] { new CodeInstruction(OpCodes.Call, SentNameMethod) },
                nameof(Container) + "." + nameof(Container.Interact), 1);
            // If the rename fails, the stat swap is dropped too, so Interact is never left half
            // patched.
            return ReferenceEquals(both, stat) ? instructions : both;
        }

        [HarmonyPostfix, HarmonyPatch("Awake")]
        static void AwakePostfix(Container __instance) {
            // A chest set up with the fallback stat is left alone.
            if (__instance.m_discoverStat == PlayerStatType.Dislikes) return;
            ZNetView nview = __instance.m_nview;
            // Without a ZDO there is no network object to register on.
            if (nview == null || nview.GetZDO() == null) return;
            // Answers requests still sent under SentName, for treasure chests
            // only, when the names differ and nothing has registered it yet.
            if (nview.m_functions.ContainsKey(SentName.GetStableHashCode()) || !NamesDiffer()) return;

            // Enabled and the stat are checked when a request arrives, so turning the fix off
            // later makes this handler ignore requests.
            nview.Register<int>(SentName, (sender, keyHash) => {
                if (Enabled != null && Enabled.Value && IsTreasureStat(__instance.m_discoverStat))
                    __instance.RPC_Discovered(sender, keyHash);
            });
        }
    }
}
