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
    public void TakeoverCountsOnlyOtherOwnersHooksOfTheAskedKinds()
    {
        MethodInfo target = AccessTools.Method(typeof(PatchHelperTests), nameof(Target));
        TakeoverCheck check = new TakeoverCheck(typeof(PatchHelperTests), target, HookKinds.Transpilers,
            owners => "Target is changed by " + owners + ".", "carried.mod");
        new Harmony("postfix.mod").Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(PatchHelperTests), nameof(Postfix))));
        new Harmony("carried.mod").Patch(target, transpiler: new HarmonyMethod(AccessTools.Method(typeof(PatchHelperTests), nameof(Transpiler))));
        Assert.False(check.TakenOver);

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
        Assert.Same(code, PatchHelper.ReplaceCalls(code, target, other, "Test.Count", 2));
        Assert.Same(code, PatchHelper.ReplaceCalls(code, target, other, "Test.Count", 2));
        lock (PluginFixture.Log) Assert.Single(PluginFixture.Log, line => line.Contains("Test.Count: expected 2"));
        Assert.Same(target, code[1].operand);

        List<CodeInstruction> replaced = new List<CodeInstruction>(PatchHelper.ReplaceCalls(code, target, other, "Test.Count", 1));
        Assert.Same(other, replaced[1].operand);
        Assert.Same(target, code[1].operand);
    }
}
