/*
 * The DoFlash postfix works out how long a flash lasts from its effect prefabs, caching the result
 * per prefab, and pushes a shared end time forward. OnProbeUpdate holds probe renders until that
 * time. Afterwards it forces one render if a render was cut into or a forced render came due
 * during the flash. Reset clears both fields.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimCommunityPatch;

namespace ValheimCommunityPatch.Patches.Correctness;

/// <summary>
/// Keeps a lightning flash from staying in the lighting for seconds after it is over.
///
/// While a flash lasts (the longest light or timed destruction in its effect, capped, plus a
/// margin), reflection probe renders are held back, and once the flash is over the probe is
/// rendered again if a render was cut into by the flash.
/// </summary>
[ModDisableable]
[PatchSide(Side.Client)]
[HarmonyPatch(typeof(Thunder), nameof(Thunder.DoFlash))]
internal static class LightningFlashLightingPatch
{
    internal static FixToggle Enabled;

    private const string FixName = "Fix Lightning Flash Lighting";

    /// <summary>
    /// DefaultLength is used when no prefab gives a length; MaxLength caps any one flash; Margin is
    /// added after it.
    /// </summary>
    private const float DefaultLength = 1f;
    private const float MaxLength = 4f;
    private const float Margin = 0.2f;

    /// <summary>
    /// Compared with Time.time; -1 means no flash is pending.
    /// </summary>
    private static float _flashEndsAt = -1f;

    private static bool _rerenderAfterFlash;

    private static readonly Dictionary<GameObject, float> FlashLength = new Dictionary<GameObject, float>();
    /// <summary>
    /// Healthy depends on a check that ReflectionUpdate.Update carries a hook from
    /// TeleportLightingPatch; without it the postfix does nothing.
    /// </summary>
    private static readonly HookHealth Hooks = new HookHealth(
        typeof(LightningFlashLightingPatch), FixName, () => PatchHelper.HasHook(AccessTools.DeclaredMethod(typeof(ReflectionUpdate), "Update"), typeof(TeleportLightingPatch))
    );

    internal static void BindConfig()
    {
        Enabled = ValConfig.BindFixToggle(
            typeof(LightningFlashLightingPatch),
            "Fixes - Correctness",
            FixName,
            true,
            "Keeps a lightning flash from staying in the lighting for seconds after it is over.",
            false
        );
        // Turning the fix off drops a pending re-render so it does not fire later when the fix is
        // turned back on.
        Enabled.SettingChanged += (_, _) =>
        {
            if (!Enabled.Value)
            {
                _rerenderAfterFlash = false;
            }
        };
    }

    /// <summary>
    /// Starts the next flash from a clean state, so that no part of the last one lives on into it.
    /// </summary>
    internal static void Reset()
    {
        _flashEndsAt = -1f;
        _rerenderAfterFlash = false;
    }

    [HarmonyPostfix]
    private static void Postfix(Thunder __instance)
    {
        if (Enabled == null || !Enabled.Value || !Hooks.Healthy)
        {
            return;
        }

        float length = Mathf.Min(LengthOf(__instance.m_flashEffect), MaxLength);
        // Max means an overlapping flash can extend the hold but never shorten it. For example, a
        // 0.5 s flash at 10 s ends at 10.7 s; a 6 s flash at 10.3 s is capped to 4 s and moves the
        // end to 14.5 s.
        _flashEndsAt = Mathf.Max(_flashEndsAt, Time.time + length + Margin);

        ReflectionUpdate instance = ReflectionUpdate.instance;
        // A render already under way when the flash starts has the flash's light in it, so it is
        // marked to be redone.
        if (instance != null && instance.m_current != null && !instance.m_current.IsFinishedRendering(instance.m_renderID))
        {
            _rerenderAfterFlash = true;
        }
    }

    /// <summary>
    /// Called from the Prefix on `ReflectionUpdate.Update`. Holds a probe while the flash lasts,
    /// and asks for one more render once the flash is seen to be over.
    /// </summary>
    internal static void OnProbeUpdate(ReflectionUpdate r, float dt)
    {
        if (Enabled == null || !Enabled.Value)
        {
            return;
        }

        if (Time.time < _flashEndsAt)
        {
            // A pending forced render is not held; the flag instead makes one more render follow
            // the flash.
            if (ReflectionProbeRender.PendingForce)
            {
                _rerenderAfterFlash = true;
            }
            else
            {
                ReflectionProbeRender.Hold(r, dt);
            }
            return;
        }

        // Runs on the first update after the end time, once per flagged flash.
        if (_rerenderAfterFlash)
        {
            _rerenderAfterFlash = false;
            ReflectionProbeRender.Force(r);
            Logger.LogDebug($"{FixName}: rendering the reflection probe again after a flash.");
        }
    }

    private static float LengthOf(EffectList effects)
    {
        float length = 0f;
        EffectList.EffectData[] list = effects?.m_effectPrefabs;
        if (list != null)
        {
            for (int i = 0; i < list.Length; i++)
            {
                EffectList.EffectData data = list[i];
                if (data != null && data.m_enabled && data.m_prefab != null)
                {
                    length = Mathf.Max(length, LengthOf(data.m_prefab));
                }
            }
        }
        // An effect with no usable length still gets a 1 s hold plus the margin.
        return length > 0f ? length : DefaultLength;
    }

    private static float LengthOf(GameObject prefab)
    {
        // Cached per prefab and never cleared, including a zero result.
        if (FlashLength.TryGetValue(prefab, out float cached))
        {
            return cached;
        }

        float length = 0f;
        // Inactive children are included; LightFlicker lifetimes take precedence, and
        // TimedDestruction timeouts are used only when no flicker has a positive lifetime.
        foreach (LightFlicker flicker in prefab.GetComponentsInChildren<LightFlicker>(true))
        {
            if (flicker.m_ttl > 0f)
            {
                length = Mathf.Max(length, flicker.m_ttl);
            }
        }
        if (length <= 0f)
        {
            foreach (TimedDestruction timed in prefab.GetComponentsInChildren<TimedDestruction>(true))
            {
                length = Mathf.Max(length, timed.m_timeout);
            }
        }

        FlashLength[prefab] = length;
        return length;
    }
}
