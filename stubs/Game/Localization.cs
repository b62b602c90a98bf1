// Stand-in for the game's Localization class: text with key glyphs filled in, kept in a cache.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public partial class Localization
{
    public static Localization instance;
    public TextCache m_cache = new TextCache();

    // "$KEY_<action>" becomes the glyph of the button the action is bound to.
    public string Localize(string text)
    {
        if (m_cache.m_entries.TryGetValue(text, out string done)) return done;
        string result = Regex.Replace(text, @"\$KEY_(\w+)", match => ZInput.GetBoundKeyString(match.Groups[1].Value));
        m_cache.m_entries[text] = result;
        return result;
    }

    public partial class TextCache
    {
        public Dictionary<string, string> m_entries = new Dictionary<string, string>();

        public void EvictAll() => m_entries.Clear();
    }
}
