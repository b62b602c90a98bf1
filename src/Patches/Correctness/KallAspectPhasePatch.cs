/*
 * Each scene load finds Kall's summoning-phase prefab and his Aspect prefabs by walking everything
 * his first phase's death effects can spawn. The hashes go into static fields that every other
 * patch reads, and if either is missing, all patches do nothing. Three patches on
 * Character.RPC_Damage share one hit. One prefix drops hits between Aspects. A last-priority
 * prefix notes whether the hit is an attacker-less non-player hit on the owned summoning phase. A
 * postfix turns that into a kill count on Kall's ZDO and cuts his health to the matching share. A
 * once-a-second pass after ZDOMan.Update zeroes the health of any owned summoning phase that has
 * seen no Aspect for a minute.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimCommunityPatch;

namespace ValheimCommunityPatch.Patches.Correctness;

/// <summary>
/// Stops Kall's Aspects hurting each other, makes each Aspect killed take an equal share of
/// Kall's health, and starts his last phase once they are all dead, or once none of them has
/// been around for a minute.
/// </summary>
[ModDisableable]
[PatchSide(Side.Both)]
[HarmonyPatch]
internal static class KallAspectPhasePatch
{
    /// <summary>
    /// Set by BindConfig; the patches read Enabled.Value only after their phase-data guard, so
    /// binding must happen before a scene with the phase data loads.
    /// </summary>
    internal static FixToggle Enabled;

    private const string FixName = "Fix Kall Aspect Phase";

    // The prefab name of his first phase. Its death effects lead to the summoning phase and to
    // the Aspects.
    private const string PhaseOnePrefab = "FrozenKing";

    // Kept on Kall's ZDO: how many Aspects have been killed.
    private static readonly int KillsKey = "VCP_KallAspectKills".GetStableHashCode();

    // The prefab hash of Kall's summoning phase, and of each Aspect in it. Zero is the game
    // having no such prefab.
    private static int _phaseTwo;

    /// <summary>
    /// Hashes of Aspect prefab names; its Count is how many equal shares Kall's health is split
    /// into.
    /// </summary>
    private static readonly HashSet<int> Aspects = new HashSet<int>();

    /// <summary>
    /// Never reset, so the warning below is logged at most once per process even across many scene
    /// loads.
    /// </summary>
    private static bool _warned;

    internal static void BindConfig()
    {
        Enabled = ValConfig.BindFixToggle(
            typeof(KallAspectPhasePatch),
            "Fixes - Correctness",
            FixName,
            true,
            "Stops Kall's Aspects hurting each other, makes each Aspect killed take an equal share of his health, and starts his last phase once all of them are dead or none has been around for a minute.",
            false
        );
    }

    /// <summary>
    /// Finds the summoning phase and the Aspects in the prefab tree, on every load.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static void FindPhase(ZNetScene __instance)
    {
        // Both are cleared first so a reload never keeps hashes from an earlier scene.
        _phaseTwo = 0;
        Aspects.Clear();

        GameObject phaseOne = __instance.GetPrefab(PhaseOnePrefab);
        Character main = phaseOne != null ? phaseOne.GetComponent<Character>() : null;

        if (main != null)
        {
            HashSet<GameObject> seen = new HashSet<GameObject>();
            Stack<GameObject> toVisit = new Stack<GameObject>();

            // Only the first level of death effects can set the summoning phase; if several are
            // Characters, the last one wins, and it is not walked further.
            foreach (EffectList.EffectData effect in main.m_deathEffects.m_effectPrefabs)
            {
                if (effect.m_prefab == null)
                {
                    continue;
                }

                if (effect.m_prefab.GetComponent<Character>() != null)
                {
                    // Kall's summoning phase.
                    _phaseTwo = effect.m_prefab.name.GetStableHashCode();
                }
                else
                {
                    toVisit.Push(effect.m_prefab);
                }
            }

            // Depth-first walk; the seen set stops prefabs that reach each other from being
            // visited twice or looping forever, and null entries pushed below are dropped here.
            while (toVisit.Count > 0)
            {
                GameObject obj = toVisit.Pop();
                if (obj == null || !seen.Add(obj))
                {
                    continue;
                }

                Projectile projectile = obj.GetComponent<Projectile>();
                if (projectile != null)
                {
                    // m_spawnOnHit may be null; it is pushed anyway and skipped when popped.
                    toVisit.Push(projectile.m_spawnOnHit);
                    foreach (GameObject random in projectile.m_randomSpawnOnHit)
                    {
                        toVisit.Push(random);
                    }
                }

                SpawnAbility spawn = obj.GetComponent<SpawnAbility>();
                if (spawn != null && spawn.m_spawnPrefab != null)
                {
                    foreach (GameObject prefab in spawn.m_spawnPrefab)
                    {
                        toVisit.Push(prefab);
                    }
                }

                // Every Character reached counts as an Aspect, and its own death effects are
                // walked too, so a Character spawned by an Aspect's death would also be counted.
                Character character = obj.GetComponent<Character>();
                if (character != null)
                {
                    // The Aspects are the Character prefabs reached from the first phase's death effects.
                    Aspects.Add(obj.name.GetStableHashCode());
                    foreach (EffectList.EffectData effect in character.m_deathEffects.m_effectPrefabs)
                    {
                        toVisit.Push(effect.m_prefab);
                    }
                }
            }
        }

        // The fix needs both; clearing both makes the zero and empty guards in every patch turn it
        // off.
        if (_phaseTwo == 0 || Aspects.Count == 0)
        {
            _phaseTwo = 0;
            Aspects.Clear();
            if (!_warned)
            {
                _warned = true;
                Logger.LogWarning($"{FixName}: could not find Kall's summoning phase in the game data, so the fix stays off.");
            }
        }
        else
        {
            Logger.LogDebug($"{FixName}: Kall's summoning phase has {Aspects.Count} Aspects.");
        }
    }

    /// <summary>
    /// Matches on the networked ZDO prefab hash, and is false for a missing or invalid net view.
    /// </summary>
    private static bool IsPrefab(Character character, int hash)
    {
        ZNetView nview = character.m_nview;
        return nview != null && nview.IsValid() && nview.GetZDO().GetPrefab() == hash;
    }

    private static bool IsAspect(Character character)
    {
        ZNetView nview = character.m_nview;
        return nview != null && nview.IsValid() && Aspects.Contains(nview.GetZDO().GetPrefab());
    }

    /// <summary>
    /// Returns false for damage to an Aspect from an attacker that is neither a player nor its
    /// enemy, leaving the hit unapplied.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static bool DropFriendlyFire(Character __instance, HitData hit)
    {
        // Aspects.Count is tested first, so Enabled is not read while no phase data was found.
        if (Aspects.Count == 0 || !Enabled.Value || hit == null || !IsAspect(__instance))
        {
            return true;
        }

        Character attacker = hit.GetAttacker();
        // A hit with no attacker still lands; only one from a non-player that BaseAI does not
        // count as the Aspect's enemy is dropped, which skips the original and the later prefix's
        // counting.
        return attacker == null || attacker.IsPlayer() || BaseAI.IsEnemy(attacker, __instance);
    }

    /// <summary>
    /// Records whether this hit is an attacker-less, non-player hit on the owner's copy of Kall's
    /// summoning phase, for the Postfix.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static void SpotDeathBlast(Character __instance, HitData hit, bool __runOriginal, out bool __state)
    {
        // __runOriginal is false when an earlier prefix such as DropFriendlyFire skipped the hit,
        // which is why this runs last. Only the owner's copy counts, so one client raises the kill
        // count per hit.
        __state = __runOriginal
            && _phaseTwo != 0
            && Enabled.Value
            && hit != null
            && !hit.HaveAttacker()
            && hit.m_damage.m_nonPlayer > 0f
            && IsPrefab(__instance, _phaseTwo)
            && __instance.m_nview.IsOwner();
    }

    /// <summary>
    /// Takes an equal share of Kall's health off him for the Aspect that died, or, once that is
    /// the last of them, ends his summoning phase. Never raises his health.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static void TakeShare(Character __instance, bool __state)
    {
        // If this hit already killed him, or his view became invalid, there is no share to take.
        if (!__state || __instance.IsDead() || !__instance.m_nview.IsValid())
        {
            return;
        }

        ZDO zdo = __instance.m_nview.GetZDO();
        // The count lives on the ZDO, so the rescue pass and its log read the same number.
        int dead = zdo.GetInt(KillsKey, 0) + 1;
        zdo.Set(KillsKey, dead);

        int total = Aspects.Count;
        float health = __instance.GetHealth();

        // The last Aspect brings him down to nothing.
        float keep = dead >= total ? 0f : __instance.GetMaxHealth() * (1f - (float)dead / total);

        // For example, with 4 Aspects and 2000 max health, keep is 1500 after the first death, 500
        // after the third, and 0 after the fourth.
        Logger.LogDebug($"{FixName}: Aspect {dead} of {total} is dead; Kall's health {health:0} -> {Mathf.Min(health, keep):0}.");

        // Health already below the share is left alone, so this never heals him.
        if (health <= keep)
        {
            return;
        }

        __instance.SetHealth(keep);

        if (dead >= total)
        {
            Logger.LogInfo($"{FixName}: all {total} of Kall's Aspects are dead; ended his summoning phase, which the game would have left at {health:0} health.");
        }
    }

    // When each owned copy of Kall was last seen with an Aspect around, or first looked at.
    private static readonly Dictionary<Character, float> QuietSince = new Dictionary<Character, float>();

    // This client's copies of Kall found on a pass, and ones that have gone, rebuilt on every pass.
    private static readonly List<Character> Owned = new List<Character>();
    /// <summary>
    /// Scratch list for pruning QuietSince, emptied after each use.
    /// </summary>
    private static readonly List<Character> Gone = new List<Character>();

    // How long Kall may sit in his summoning phase with no Aspect around before it is ended,
    // and how often that is looked for.
    private const float RescueAfterSeconds = 60f;
    /// <summary>
    /// Passes run at most once per second of Time.time, timed by _nextRescueCheck.
    /// </summary>
    private const float RescueCheckSeconds = 1f;
    private static float _nextRescueCheck;

    /// <summary>
    /// Once a copy of Kall's summoning phase owned by this client has had no Aspect around for
    /// a minute, ends that phase by setting his health to zero.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZDOMan), "Update")]
    private static void RescueStuckPhase()
    {
        if (_phaseTwo == 0 || !Enabled.Value)
        {
            return;
        }

        float now = Time.time;
        if (now < _nextRescueCheck)
        {
            return;
        }
        _nextRescueCheck = now + RescueCheckSeconds;

        // Any loaded Aspect, owned or not, counts as one being around and restarts every clock.
        bool aspect = false;
        Owned.Clear();

        foreach (Character character in Character.GetAllCharacters())
        {
            ZNetView nview = character.m_nview;
            if (nview == null || !nview.IsValid())
            {
                continue;
            }

            int prefab = nview.GetZDO().GetPrefab();
            if (prefab == _phaseTwo)
            {
                // Only live copies this client owns are timed, so only the owner sets health.
                if (nview.IsOwner() && !character.IsDead() && character.GetHealth() > 0f)
                {
                    Owned.Add(character);
                }
            }
            else if (Aspects.Contains(prefab))
            {
                aspect = true;
            }
        }

        foreach (Character kall in Owned)
        {
            // A first sighting only starts the clock. If the last Aspect was seen at 100 s, checks
            // up to 159 s wait, and the first check at 160 s or later ends the phase.
            if (aspect || !QuietSince.TryGetValue(kall, out float quietSince))
            {
                QuietSince[kall] = now;
                continue;
            }

            if (now - quietSince < RescueAfterSeconds)
            {
                continue;
            }

            int dead = kall.m_nview.GetZDO().GetInt(KillsKey, 0);
            Logger.LogInfo(
                $"{FixName}: Kall's summoning phase had no Aspect left for {RescueAfterSeconds:0} s, with {dead} of "
                + $"{Aspects.Count} Aspect deaths counted; ended it at {kall.GetHealth():0} health."
            );

            // Removed afterwards so the same copy is not ended again on later passes.
            kall.SetHealth(0f);
            QuietSince.Remove(kall);
        }

        // Drops entries for copies that have left Owned by dying, unloading or changing owner, so
        // the dictionary does not grow.
        if (QuietSince.Count > Owned.Count)
        {
            foreach (Character character in QuietSince.Keys)
            {
                if (!Owned.Contains(character))
                {
                    Gone.Add(character);
                }
            }
            foreach (Character character in Gone)
            {
                QuietSince.Remove(character);
            }
            Gone.Clear();
        }
    }
}
