using System;

namespace ValheimCommunityPatch
{
    // Checks that a fix still has the hooks it needs; a fix that lost some stands down for the session.
    internal sealed class HookHealth
    {
        private readonly Type _fix;
        private readonly string _name;
        private readonly Func<bool> _check;
        private volatile bool _failed;

        internal HookHealth(Type fix, string fixName, Func<bool> check)
        {
            _fix = fix;
            _name = fixName;
            _check = check;
        }

        internal bool Healthy
        {
            get
            {
                if (_failed) return false;
                if (_check()) return true;
                _failed = true;
                Logger.LogWarning("'" + _name + "' stands down: some of its hooks are missing, so the game's own behaviour applies.");
                FixRegistry.MarkStoodDown(_fix);
                return false;
            }
        }
    }
}
