/*
 * Binds the plugin's config entries on the ConfigFile that Plugin.Awake puts in cfg, so every bind
 * must come after that assignment. A fix's toggle gets the fix's side tag in front of its
 * description, records the key as the fix's display name in FixRegistry and is paired with the one
 * switch FixRegistry keeps per fix type. Other entries pass straight to the file.
 */
using System;
using BepInEx.Configuration;

namespace ValheimCommunityPatch
{
    // The plugin's config file and the ways its entries are bound.
    internal static class ValConfig
    {
        internal static ConfigFile cfg;

        // A fix's on/off entry, described with the side the fix runs on, joined with the fix's switch.
        internal static FixToggle BindFixToggle(Type fix, string section, string key, bool enabledDefault, string description, bool isAdvanced)
        {
            ConfigEntry<bool> entry = cfg.Bind(section, key, enabledDefault,
                new ConfigDescription(PatchSideAttribute.Tag(PatchSideAttribute.Of(fix)) + " " + description));
            FixRegistry.Name(fix, key);
            return new FixToggle(entry, FixRegistry.SwitchOf(fix));
        }

        internal static FixToggle BindFixToggle(Type fix, string section, string key, bool defaultValue, string description)
        {
            return BindFixToggle(fix, section, key, defaultValue, description, false);
        }

        internal static ConfigEntry<T> BindServerConfig<T>(string section, string key, T value, string description,
            AcceptableValueBase acceptableValues = null, bool advanced = false)
        {
            return cfg.Bind(section, key, value, new ConfigDescription(description, acceptableValues));
        }

        internal static ConfigEntry<T> BindClientConfig<T>(string key, T value, string description, T min, T max, bool advanced)
            where T : IComparable
        {
            // Values outside min and max are clamped into the range when they are set.
            return cfg.Bind("Client config", key, value, new ConfigDescription(description, new AcceptableValueRange<T>(min, max)));
        }
    }
}
