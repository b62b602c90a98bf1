/*
 * Runs against the plugin that the shared "Plugin" collection fixture loaded, so all three tests
 * share its config file, log and Harmony patches. The first test finds every type holding a static
 * non-public FixToggle field named Enabled. For each one it checks for a config section, a side
 * tag and a key, and checks that some patched method carries a hook that maps back to that type.
 * The second test turns one fix off by editing the config file and reloading it, then puts the
 * file back. The third test removes hooks after a snapshot, then checks that the audit run during
 * Game.Start turns off the fix that can be disabled and only reports the other.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using ValheimCommunityPatch;
using Xunit;

[Collection("Plugin")]
public class StartTests
{
    [Fact]
    public void LoaderStartsThePluginWithEveryEntryAndPatch()
    {
        Assert.IsType<Plugin>(Chainloader.PluginInfos["BralaDex.ValheimCommunityPatch"].Instance);
        string file = File.ReadAllText(PluginFixture.ConfigFilePath);
        // Fixes are found by the shape of their toggle field, so a new fix is checked without
        // being listed here; the floor of 17 fails the test if the search finds fewer.
        Type[] fixes = typeof(Plugin).Assembly.GetTypes()
            .Where(t => t.GetField("Enabled", BindingFlags.Static | BindingFlags.NonPublic)?.FieldType == typeof(FixToggle)).ToArray();
        Assert.True(fixes.Length >= 17);
        // HookAudit.Mine filters each patched method's patch info, and FixRegistry.FixOf maps each
        // remaining patch's declaring type to the fix that owns it.
        Type[] hooked = Harmony.GetAllPatchedMethods().SelectMany(HookOwners).ToArray();
        foreach (Type fix in fixes)
        {
            var entry = ((FixToggle)fix.GetField("Enabled", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Entry;
            Assert.Contains("[" + entry.Definition.Section + "]", file);
            // The side tag is expected as a "## " description line in the written config file.
            Assert.Contains("## " + PatchSideAttribute.Tag(PatchSideAttribute.Of(fix)), file);
            Assert.Contains(entry.Definition.Key + " = ", file);
            // Each fix has hooks of its own under the plugin's id.
            Assert.Contains(fix, hooked);
        }
        Assert.Contains("Config Watcher Poll Interval = 0.75", file);
    }

    private static Type[] HookOwners(MethodBase method)
    {
        return HookAudit.Mine(Harmony.GetPatchInfo(method)).Select(p => FixRegistry.FixOf(p.PatchMethod.DeclaringType)).ToArray();
    }

    [Fact]
    public void FixSetToFalseInTheConfigFileLeavesTheGamesBehaviour()
    {
        // The switch2 sheet and a fixed binding make the game's own output predictable, so an
        // unchanged sprite tag shows the fix had no effect.
        ZInput.m_glyphSheet = "switch2";
        ZInput.m_boundButtons["Jump"] = "button_a";
        string text = File.ReadAllText(PluginFixture.ConfigFilePath);
        try
        {
            // The file is edited as text and reloaded, so the change arrives through the same
            // reload path as a user's edit.
            File.WriteAllText(PluginFixture.ConfigFilePath, text.Replace("Fix Switch Button Glyphs = true", "Fix Switch Button Glyphs = false"));
            ValConfig.cfg.Reload();
            Assert.Equal("<sprite=\"switch2\" name=\"button_a\">", ZInput.GetBoundKeyString("Jump"));
        }
        finally
        {
            // Restored in finally because the config file and its entries are shared by every test
            // in the collection.
            File.WriteAllText(PluginFixture.ConfigFilePath, text);
            ValConfig.cfg.Reload();
            ZInput.m_glyphSheet = "xbox";
        }
        Assert.Equal("<sprite=\"xbox\" name=\"button_a\">", ZInput.GetBoundKeyString("Jump"));
    }

    /// <summary>
    /// AuditedFix carries ModDisableable and a toggle, so the audit can switch it off; LooseHook
    /// has neither and can only be named in the log.
    /// </summary>
    [ModDisableable]
    private static class AuditedFix
    {
        internal static FixToggle Enabled;
        private static void Hook() { }
    }

    private static class LooseHook
    {
        private static void Hook() { }
    }

    [Fact]
    public void HookAuditTurnsOffAFixThatLostHooks()
    {
        AuditedFix.Enabled = ValConfig.BindFixToggle(typeof(AuditedFix), "Tests", "Audited Fix", true, "A fix for the audit test.");
        int changed = 0;
        AuditedFix.Enabled.SettingChanged += (_, _) => changed++;
        MethodInfo target = AccessTools.Method(typeof(Game), nameof(Game.Start));
        MethodInfo audited = AccessTools.Method(typeof(AuditedFix), "Hook");
        MethodInfo loose = AccessTools.Method(typeof(LooseHook), "Hook");
        Harmony mine = new Harmony(Plugin.Guid);
        mine.Patch(target, postfix: new HarmonyMethod(audited));
        mine.Patch(target, postfix: new HarmonyMethod(loose));
        // The snapshot records both hooks as installed; the two unpatches after it are the
        // difference that the check during Game.Start reports.
        HookAudit.Snapshot(mine);

        Harmony other = new Harmony("other.mod");
        // Harmony's Unpatch by method removes that patch whatever id installed it, so the other id
        // strips this mod's hooks.
        other.Unpatch(target, audited);
        other.Unpatch(target, loose);
        new GameObject("_GameMain").AddComponent<Game>().Start();

        Assert.True(PluginFixture.Logged("Another mod removed 2 of this mod's hooks",
            "Turned off for this session, so the game's own behaviour applies: Audited Fix.",
            "Running without some of their hooks: LooseHook."));
        Assert.False(AuditedFix.Enabled.Value);
        // Exactly one SettingChanged event shows the fix was turned off through its entry's value.
        Assert.Equal(1, changed);
    }
}
