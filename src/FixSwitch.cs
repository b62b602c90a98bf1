using System;
using BepInEx.Configuration;

namespace ValheimCommunityPatch
{
    // One switch per fix. Once turned off it stays off, and everyone listening is told.

    internal sealed class FixSwitch
    {
        // Held by anything that cannot act at all.
        internal static readonly FixSwitch Inert = new FixSwitch();

        /// <summary>
        /// Volatile so that threads other than the one calling TurnOff see the change.
        /// </summary>
        private volatile bool _off;

        internal bool Off
        {
            get { return _off; }
        }

        internal event Action TurnedOff;

        internal void TurnOff()
        {
            // Repeated calls do nothing, so listeners are told only on the first call.
            if (_off)
            {
                return;
            }
            _off = true;

            // The handler list is taken once, and that list is the one invoked.
            Action act = TurnedOff;
            if (act == null)
            {
                return;
            }
            // Each listener runs on its own. An exception is logged and not rethrown, so the
            // remaining listeners still run.
            foreach (Action sub in act.GetInvocationList())
            {
                try
                {
                    sub();
                }
                catch (Exception ex)
                {
                    Logger.LogError("Turning a fix off did not finish tidying up: " + ex);
                }
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal sealed class ModDisableableAttribute : Attribute
    {
    }

    // A fix's config entry combined with its switch: on only while the entry is on and the switch
    // has not been turned off. Either change raises SettingChanged.

    internal sealed class FixToggle
    {
        private readonly ConfigEntry<bool> _entry;
        private readonly FixSwitch _switch;

        internal FixToggle(ConfigEntry<bool> entry, FixSwitch fixSwitch)
        {
            _entry = entry;
            _switch = fixSwitch;

            // Forwards the entry's own args, with this toggle as the sender.
            _entry.SettingChanged += delegate (object sender, EventArgs args)
            {
                if (SettingChanged != null)
                {
                    SettingChanged(this, args);
                }
            };
            // Turning the switch off reports with EventArgs.Empty, even when the entry is already
            // false.
            _switch.TurnedOff += delegate
            {
                if (SettingChanged != null)
                {
                    SettingChanged(this, EventArgs.Empty);
                }
            };
        }

        internal bool Value
        {
            // A switch that is off overrides an entry that is on.
            get { return !_switch.Off && _entry.Value; }
        }

        internal ConfigEntry<bool> Entry
        {
            get { return _entry; }
        }

        internal event EventHandler SettingChanged;
    }
}
