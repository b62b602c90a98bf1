using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValheimCommunityPatch
{
    // What the fixes' transpilers and hook checks share.
    internal static class PatchHelper
    {
        private static readonly HashSet<string> Warned = new HashSet<string>();

        // Replaces each call of `from` by a call of `to`. `expected` is the number of call sites the method
        // must hold (-1: one or more); on any other count the very sequence given comes back unchanged.
        internal static IEnumerable<CodeInstruction> ReplaceCalls(IEnumerable<CodeInstruction> instructions, MethodInfo from,
            MethodInfo to, string where, int expected, MethodBase original = null)
        {
            List<CodeInstruction> code = Copy(instructions);
            int found = 0;
            foreach (CodeInstruction instruction in code)
            {
                if (from == null || !instruction.Calls(from)) continue;
                instruction.opcode = OpCodes.Call;
                instruction.operand = to;
                found++;
            }
            return Counted(found, expected, where, from == null ? "a call" : "calls of " + from.DeclaringType?.Name + "." + from.Name,
                original) ? code : instructions;
        }

        // Replaces each run of instructions that `match` fits by `replacement`, on the same terms as ReplaceCalls.
        internal static IEnumerable<CodeInstruction> ReplaceAllMatches(IEnumerable<CodeInstruction> instructions, CodeMatch[] match,
            CodeInstruction[] replacement, string where, int expected)
        {
            CodeMatcher matcher = new CodeMatcher(Copy(instructions)).MatchStartForward(match);
            int found = 0;
            while (matcher.IsValid)
            {
                List<Label> labels = matcher.Instruction.ExtractLabels();
                List<ExceptionBlock> blocks = matcher.Instruction.ExtractBlocks();
                matcher.RemoveInstructions(match.Length)
                    .Insert(replacement.Select(c => new CodeInstruction(c)).ToArray())
                    .AddLabels(labels);
                matcher.Instruction.blocks.AddRange(blocks);
                matcher.Advance(replacement.Length).MatchStartForward(match);
                found++;
            }
            return Counted(found, expected, where, "matches", null) ? matcher.InstructionEnumeration() : instructions;
        }

        private static bool Counted(int found, int expected, string where, string what, MethodBase original)
        {
            if (expected == -1 ? found > 0 : found == expected) return true;
            WarnOnce(where + ": expected " + (expected == -1 ? "at least one" : expected.ToString()) + " " + what + ", found "
                + found + (original == null ? "" : " in " + original.DeclaringType?.Name + "." + original.Name)
                + "; the game's version is left as it is.");
            return false;
        }

        // A copy the caller may edit without changing the input.
        internal static List<CodeInstruction> Copy(IEnumerable<CodeInstruction> instructions)
        {
            return instructions.Select(c => new CodeInstruction(c)).ToList();
        }

        internal static void WarnOnce(string message)
        {
            lock (Warned)
            {
                if (!Warned.Add(message)) return;
            }
            Logger.LogWarning(message);
        }

        // Whether the method carries a hook of this plugin declared on hookClass.
        internal static bool HasHook(MethodBase method, System.Type hookClass)
        {
            HarmonyLib.Patches info = method == null ? null : Harmony.GetPatchInfo(method);
            return info != null && HookAudit.Mine(info).Any(p => p.PatchMethod.DeclaringType == hookClass);
        }
    }
}
