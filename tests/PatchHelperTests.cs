/*
 * Tests the plugin's helpers for noticing other mods' Harmony patches and for rewriting call
 * instructions. Target and Other are small methods used as patch and call targets. Transpiler
 * returns its code unchanged and Postfix does nothing, so they can be attached without changing
 * behavior. Each test checks the log lines the helpers write as well as their results.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using ValheimCommunityPatch;
using Xunit;

[Collection("Plugin")]
public class PatchHelperTests
{
    public static int Target(int value) => value + 1;
    private static int Other(int value) => value;
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) => code;
    private static void Postfix() { }

    [Fact]
    public void AnotherOwnersTranspilerMakesDamageReactionOrderStandDown()
    {
        MethodInfo onDamaged = AccessTools.Method(typeof(SEMan), nameof(SEMan.OnDamaged));
        Harmony other = new Harmony("frost.mod");
        other.Patch(onDamaged, transpiler: new HarmonyMethod(AccessTools.Method(typeof(PatchHelperTests), nameof(Transpiler))));
        try
        {
            var shield = new SE_Shield { m_absorbDamage = 4f };
            var react = new SE_React();
            // A 10-point hit meets a shield that absorbs 4, then a reaction effect.
            new SEMan(null) { m_statusEffects = { shield, react } }.OnDamaged(new HitData { m_damage = { m_damage = 10f } }, null);
            // The held order: the shield absorbs before the reaction sees the hit.
            Assert.Equal(new[] { 6f }, react.m_reactedTo);
            Assert.True(PluginFixture.Logged("Status effect hit handling is changed by frost.mod, so 'Fix Damage Reaction Order' stands down"));
        }
        finally
        {
            other.UnpatchAll("frost.mod");
        }
    }

    [Fact]
    public void TakeoverCountsOnlyOtherOwnersHooksOfTheAskedKinds()
    {
        MethodInfo target = AccessTools.Method(typeof(PatchHelperTests), nameof(Target));
        // Watches Target for transpilers only and treats carried.mod as not another owner. The
        // message names the owners found.
        TakeoverCheck check = new TakeoverCheck(typeof(PatchHelperTests), target, HookKinds.Transpilers,
            owners => "Target is changed by " + owners + ".", "carried.mod");
        // A postfix from another owner and a transpiler from carried.mod do not count as a
        // takeover.
        new Harmony("postfix.mod").Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(PatchHelperTests), nameof(Postfix))));
        new Harmony("carried.mod").Patch(target, transpiler: new HarmonyMethod(AccessTools.Method(typeof(PatchHelperTests), nameof(Transpiler))));
        Assert.False(check.TakenOver);

        // A transpiler from any other owner does count, and the message names only that owner.
        new Harmony("other.mod").Patch(target, transpiler: new HarmonyMethod(AccessTools.Method(typeof(PatchHelperTests), nameof(Transpiler))));
        Assert.True(check.TakenOver);
        Assert.True(PluginFixture.Logged("Target is changed by other.mod."));
        Assert.False(PluginFixture.Logged("carried.mod."));
    }

    [Fact]
    public void ReplaceCallsWithAnotherCountLeavesTheMethodAndWarnsOnce()
    {
        MethodInfo target = AccessTools.Method(typeof(PatchHelperTests), nameof(Target));
        MethodInfo other = AccessTools.Method(typeof(PatchHelperTests), nameof(Other));
        List<CodeInstruction> code = new List<CodeInstruction>
        {
            new CodeInstruction(OpCodes.Ldc_I4_1), new CodeInstruction(OpCodes.Call, target), new CodeInstruction(OpCodes.Ret),
        };
        // The code holds one call but 2 are expected, so the same list comes back unchanged. The
        // warning is written once over the two calls.
        Assert.Same(code, PatchHelper.ReplaceCalls(code, target, other, "Test.Count", 2));
        Assert.Same(code, PatchHelper.ReplaceCalls(code, target, other, "Test.Count", 2));
        lock (PluginFixture.Log) Assert.Single(PluginFixture.Log, line => line.Contains("Test.Count: expected 2"));
        Assert.Same(target, code[1].operand);

        // With the right count of 1, a new sequence comes back with the call swapped. The original
        // list keeps its target.
        List<CodeInstruction> replaced = new List<CodeInstruction>(PatchHelper.ReplaceCalls(code, target, other, "Test.Count", 1));
        Assert.Same(other, replaced[1].operand);
        Assert.Same(target, code[1].operand);
    }
}
