using System;
using System.Collections.Generic;
using System.Reflection;

namespace ValheimCommunityPatch
{
    // Every fix's switch and the name it was bound under.
    internal static class FixRegistry
    {
        private static readonly Dictionary<Type, FixSwitch> Switches = new Dictionary<Type, FixSwitch>();
        private static readonly Dictionary<Type, string> Names = new Dictionary<Type, string>();

        internal static FixSwitch SwitchOf(Type fix)
        {
            lock (Switches)
            {
                if (!Switches.TryGetValue(fix, out FixSwitch fixSwitch))
                {
                    fixSwitch = new FixSwitch();
                    Switches[fix] = fixSwitch;
                }
                return fixSwitch;
            }
        }

        internal static void Name(Type fix, string name)
        {
            lock (Switches) Names[fix] = name;
        }

        // Turns the fix off for this session.
        internal static void MarkStoodDown(Type fix)
        {
            SwitchOf(fix).TurnOff();
        }

        // The fix a hook class belongs to: the class itself or the nearest class it is nested in that is a fix.
        internal static Type FixOf(Type hookClass)
        {
            for (Type t = hookClass; t != null; t = t.DeclaringType)
            {
                bool known;
                lock (Switches) known = Names.ContainsKey(t) || Switches.ContainsKey(t);
                if (known || t.IsDefined(typeof(ModDisableableAttribute), false) || t.IsDefined(typeof(PatchSideAttribute), false))
                    return t;
            }
            return null;
        }

        // The name the fix was bound under, else the name it gives itself, else its class name.
        internal static string DisplayName(Type fix)
        {
            lock (Switches)
            {
                if (Names.TryGetValue(fix, out string name)) return name;
            }
            return fix.GetField("FixName", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as string ?? fix.Name;
        }

        // A fix marked [ModDisableable] is turned off once some of its hooks are gone.
        internal static bool TurnOffForMissingHooks(Type fix)
        {
            if (!fix.IsDefined(typeof(ModDisableableAttribute), false))
                return false;
            MarkStoodDown(fix);
            return true;
        }
    }
}
