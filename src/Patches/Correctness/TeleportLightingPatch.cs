using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Correctness {
    // After a teleport the reflection probe still showed the place the player
    // left, so the lighting went flat and orange before sweeping back in.
    // UpdateReflection is made to use the local player's position, and the
    // probe is rendered again on arrival.
    /// <summary>Keeps the lighting right after portals, dungeon doors, logging
    /// in and respawning, instead of going flat and orange and sweeping back
    /// in.</summary>
    [PatchSide(Side.Client)]
    [ModDisableable]
    [HarmonyPatch(typeof(ReflectionUpdate), nameof(ReflectionUpdate.Update))]
    static class TeleportLightingPatch {
        internal static FixToggle Enabled;
        /// <summary>
        /// The ReflectionUpdate instance last seen, used to tell when a new scene has started.
        /// </summary>
        static ReflectionUpdate _tracked;
        /// <summary>
        /// Set during loading screens and after local teleports. Cleared once the arrival render
        /// has been forced or adopted.
        /// </summary>
        static bool _arrivalPending;
        /// <summary>
        /// Set at patch time, and true only if the transpiler replaced the GetReferencePosition
        /// call.
        /// </summary>
        static bool _anchored;

        internal static void BindConfig() {
            Enabled = ValConfig.BindFixToggle(
                typeof(TeleportLightingPatch),
                "Fixes - Correctness",
                "Fix Lighting After Teleport",
                enabledDefault: true,
                "Keeps the lighting right after portals, dungeon doors, logging in and respawning, instead of going flat and orange and sweeping back in.",
                isAdvanced: false);
            // Turning the fix off drops any pending arrival. Turning it on needs no setup.
            Enabled.SettingChanged += (sender, args) => { if (!Enabled.Value) Reset(); };
        }

        static void Reset() {
            _arrivalPending = false;
            // -1 means no deferred render is waiting.
            _armedFrame = -1;
            ReflectionProbeRender.Clear();
        }

        static readonly MethodInfo GetReferencePositionMethod = AccessTools.Method(typeof(ZNet), nameof(ZNet.GetReferencePosition));
        static readonly MethodInfo ReferencePositionMethod = AccessTools.Method(typeof(TeleportLightingPatch), nameof(ReferencePosition));
        static Vector3 ReferencePosition(ZNet znet) {
            if (Enabled != null && Enabled.Value) {
                Player player = Player.m_localPlayer;
                // Only a spawned local player whose view is valid and owned here is used.
                // Otherwise it falls back to ZNet's reference position.
                if (player != null && player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner()) {
                    return player.transform.position;
                }
            }
            return znet.GetReferencePosition();
        }

        static int _armedFrame = -1;

        [HarmonyPrefix, HarmonyPriority(Priority.Last)]
        static void Prefix(ReflectionUpdate __instance, bool __runOriginal) {
            if (!__runOriginal) return;
            float dt = Time.deltaTime;
            // A new ReflectionUpdate instance means a new scene
            if (!ReferenceEquals(__instance, _tracked)) {
                _tracked = __instance;
                Reset();
                LightningFlashLightingPatch.Reset();
            }
            if (Enabled != null && Enabled.Value) {
                if (RunMode.InLoadingScreen()) {
                    // Set on every frame of the loading screen, so the arrival render happens on
                    // the first frame after it.
                    _arrivalPending = true;
                } else if (_arrivalPending) {
                    _arrivalPending = false;
                    if (_anchored)
                        // Tracks the player from the first frame, so the render
                        // is against the environment being arrived in.
                        Arrive(__instance);
                    else {
                        // Nothing would move the reference position this tick,
                        // so the render waits for the next frame.
                        _armedFrame = Time.frameCount;
                        ReflectionProbeRender.Hold(__instance, dt);
                    }
                } else if (_armedFrame >= 0 && Time.frameCount > _armedFrame) {
                    _armedFrame = -1;
                    Arrive(__instance);
                }
            }
            // Runs whether or not the fix is enabled.
            LightningFlashLightingPatch.OnProbeUpdate(__instance, dt);
        }

        static void Arrive(ReflectionUpdate r) {
            ReflectionProbeRender.Force(r);
            Logger.LogDebug("Fix Lighting After Teleport: rendering the reflection probe on arrival.");
        }

        /// <summary>
        /// Ticks the probe render every frame, whatever the toggle.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(ReflectionUpdate __instance) => ReflectionProbeRender.Tick(__instance);

        // Makes UpdateReflection take the local player's position instead of
        // ZNet's reference position.
        [HarmonyTranspiler, HarmonyPriority(Priority.Last), HarmonyPatch("UpdateReflection")]
        static IEnumerable<CodeInstruction> UpdateReflectionTranspiler(IEnumerable<CodeInstruction> instructions) {
            IEnumerable<CodeInstruction> result = PatchHelper.ReplaceCalls(
                instructions, GetReferencePositionMethod, ReferencePositionMethod,
                nameof(ReflectionUpdate) + "." + nameof(ReflectionUpdate.UpdateReflection), 1, null);
            // The same sequence comes back when nothing was replaced.
            _anchored = !ReferenceEquals(result, instructions);
            return result;
        }

        // Once UpdateReflection has run from the player's position, its render
        // is taken as the arrival render.
        [HarmonyPostfix, HarmonyPatch("UpdateReflection")]
        static void UpdateReflectionPostfix(ReflectionUpdate __instance) {
            if (!_arrivalPending || !_anchored || Enabled == null || !Enabled.Value) return;
            if (!ReferenceEquals(__instance, _tracked) || RunMode.InLoadingScreen()) return;
            // Clearing the flag here keeps the next Prefix from forcing a second render for the
            // same arrival.
            _arrivalPending = false;
            ReflectionProbeRender.Adopt(__instance);
            Logger.LogDebug("Fix Lighting After Teleport: using the environment's reflection probe render on arrival.");
        }

        // A teleport of the local player needs the arrival render as well.
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        static void TeleportToPostfix(Player __instance, bool __result) {
            // Only successful teleports of the local player arm the arrival render; other players'
            // teleports are ignored.
            if (__result && Enabled != null && Enabled.Value && ReferenceEquals(__instance, Player.m_localPlayer))
                _arrivalPending = true;
        }
    }
}
