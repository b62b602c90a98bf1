// Stand-in for the game's ZInput class: the gamepad button each action is bound to, and its glyph.
using System.Collections.Generic;

public partial class ZInput
{
    // Action name to bound button name, and the sprite sheet of the gamepad's glyphs.
    public static Dictionary<string, string> m_boundButtons = new Dictionary<string, string>();
    public static string m_glyphSheet = "xbox";

    public static string GetBoundKeyString(string name, bool emptyStringOnMissing = false)
    {
        if (!m_boundButtons.TryGetValue(name, out string button)) return emptyStringOnMissing ? "" : name;
        return "<sprite=\"" + m_glyphSheet + "\" name=\"" + button + "\">";
    }
}
