using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;

namespace ValheimCommunityPatch
{
    // The kinds of another mod's hooks that take a method over.
    [Flags]
    internal enum HookKinds
    {
        // Prefixes that return bool, and so may skip the original.
        BoolPrefixes = 1,
        Transpilers = 2,
        Any = ~0
    }

    // Tells whether another mod's hooks of the given kinds sit on a method, so that the fix stands down.
    internal sealed class TakeoverCheck
    {
        private readonly MethodBase _method;
        private readonly HookKinds _kinds;
        private readonly Func<string, string> _message;
        private readonly string[] _carried;
        private int _logged;

        internal TakeoverCheck(Type fix, MethodBase method, HookKinds kinds, Func<string, string> message, params string[] carriedOwners)
        {
            _method = method;
            _kinds = kinds;
            _message = message;
            _carried = carriedOwners ?? new string[0];
        }

        // Hooks that decide whether, or how, the original runs.
        internal TakeoverCheck(Type fix, MethodBase method, bool runOriginal, Func<string, string> message)
            : this(fix, method, runOriginal ? HookKinds.BoolPrefixes | HookKinds.Transpilers : HookKinds.Any, message)
        {
        }

        internal bool TakenOver
        {
            get
            {
                HarmonyLib.Patches info = _method == null ? null : Harmony.GetPatchInfo(_method);
                if (info == null) return false;
                IEnumerable<Patch> hooks = _kinds == HookKinds.Any
                    ? info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                    : info.Prefixes.Where(p => (_kinds & HookKinds.BoolPrefixes) != 0 && p.PatchMethod.ReturnType == typeof(bool))
                        .Concat(info.Transpilers.Where(p => (_kinds & HookKinds.Transpilers) != 0));
                string[] owners = hooks.Select(p => p.owner).Where(o => o != Plugin.Guid && !_carried.Contains(o))
                    .Distinct().OrderBy(o => o, StringComparer.Ordinal).ToArray();
                if (owners.Length == 0) return false;
                if (Interlocked.Exchange(ref _logged, 1) == 0) Logger.LogWarning(_message(string.Join(", ", owners)));
                return true;
            }
        }
    }
}
