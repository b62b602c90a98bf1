/*
 * A postfix on ZInput.GetBoundKeyString swaps the A and B sprite tags, and the X and Y tags, in
 * the returned string when the toggle is on. Any other result passes through unchanged, including
 * a tag with other text around it.
 */
using HarmonyLib;
using System.Collections.Generic;

namespace ValheimCommunityPatch.Patches.Correctness {
    // Swaps the A/B and X/Y glyphs in bound key strings, so Switch button
    // hints name the button the action is really on. Only the exact strings
    // Glyph builds are matched.
    [PatchSide(Side.Client)]
    [ModDisableable]
    [HarmonyPatch]
    static class SwitchFaceButtonGlyphPatch {
        internal static FixToggle Enabled;

        /// <summary>
        /// Builds the exact tag text, since the dictionary matches only whole strings.
        /// </summary>
        static string Glyph(string name) => "<sprite=\"switch2\" name=\"" + name + "\">";

        static readonly Dictionary<string, string> NintendoLabels = new Dictionary<string, string> {
            { Glyph("button_a"), Glyph("button_b") }, { Glyph("button_b"), Glyph("button_a") },
            { Glyph("button_x"), Glyph("button_y") }, { Glyph("button_y"), Glyph("button_x") },
        };

        internal static void BindConfig() {
            Enabled = ValConfig.BindFixToggle(
                typeof(SwitchFaceButtonGlyphPatch),
                "Fixes - Correctness",
                "Fix Switch Button Glyphs",
                enabledDefault: true,
                "With Switch button glyphs, makes the A, B, X and Y hints name the button the action is really on.",
                isAdvanced: false);
            // Clears the localization cache so text built with the old glyphs is produced again
            // when the toggle flips.
            Enabled.SettingChanged += (sender, args) =>
                Localization.instance?.m_cache.EvictAll();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ZInput), nameof(ZInput.GetBoundKeyString))]
        static void GetBoundKeyStringPostfix(ref string __result, bool __runOriginal) {
            // The null check is needed because Dictionary.TryGetValue throws on a null key.
            if (!__runOriginal || Enabled == null || !Enabled.Value || __result == null) return;
            if (NintendoLabels.TryGetValue(__result, out string swapped)) __result = swapped;
        }
    }
}
