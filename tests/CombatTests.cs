using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using ValheimCommunityPatch;
using ValheimCommunityPatch.Patches.Correctness;
using Xunit;
using Object = UnityEngine.Object;

// Damage Reaction Order, Status Effect Regen Application Order, Rare Drop Pity and Kall Aspect Phase.
[Collection("Plugin")]
public class CombatTests
{
    private static void With(FixToggle toggle, bool on, Action action)
    {
        toggle.Entry.Value = on;
        try { action(); }
        finally { toggle.Entry.Value = true; }
    }

    // A shield (capacity 4) applied before a reaction, hit for 10.
    [Fact]
    public void ReactionSeesTheHitBeforeTheShieldAndEachEffectGetsItOnce()
    {
        foreach (bool on in new[] { true, false })
        {
            var shield = new SE_Shield { m_absorbDamage = 4f };
            var react = new SE_React();
            var seman = new SEMan(null) { m_statusEffects = { shield, react } };
            var hit = new HitData { m_damage = { m_damage = 10f } };
            With(DamageReactionOrderPatch.Enabled, on, () => seman.OnDamaged(hit, null));

            // On: the reaction saw all 10 once; off: only what got past the shield. Either way
            // the shield took its 4 once.
            Assert.Equal(new[] { on ? 10f : 6f }, react.m_reactedTo);
            Assert.Equal(4f, shield.m_damage);
            Assert.Equal(6f, hit.GetTotalDamage());
        }
    }

    // A regen bonus (x1.5) and a penalty (x0.5), held in either order.
    [Fact]
    public void RegenBonusAndPenaltyGiveOneMultiplierInEitherOrder()
    {
        foreach (bool on in new[] { true, false })
        {
            var results = new List<float>();
            foreach (bool bonusFirst in new[] { true, false })
            {
                var bonus = new SE_Stats { m_healthRegenMultiplier = 1.5f, m_staminaRegenMultiplier = 1.5f, m_eitrRegenMultiplier = 1.5f };
                var penalty = new SE_Stats { m_healthRegenMultiplier = 0.5f, m_staminaRegenMultiplier = 0.5f, m_eitrRegenMultiplier = 0.5f };
                var seman = new SEMan(null);
                seman.m_statusEffects.AddRange(bonusFirst ? new StatusEffect[] { bonus, penalty } : new StatusEffect[] { penalty, bonus });
                float health = 1f, stamina = 1f, eitr = 1f;
                With(StatusEffectRegenApplicationOrderPatch.Enabled, on, () =>
                {
                    seman.ModifyHealthRegen(ref health);
                    seman.ModifyStaminaRegen(ref stamina);
                    seman.ModifyEitrRegen(ref eitr);
                });
                results.AddRange(new[] { health, stamina, eitr });
            }
            // Bonus first: (1 + 0.5) * 0.5; penalty first: 1 * 0.5 + 0.5.
            Assert.Equal(on ? new[] { 0.75f, 0.75f, 0.75f, 0.75f, 0.75f, 0.75f } : new[] { 0.75f, 0.75f, 0.75f, 1f, 1f, 1f }, results);
        }
    }

    // A creature with a listed 0.05 drop, killed at one star (0.05) and at two (0.1, two kills' worth).
    [Fact]
    public void StarLevelsShareOneRareDropCountdown()
    {
        var trophy = new GameObject("VCP_TestTrophy");
        int key = trophy.name.GetStableHashCode();
        var creature = new GameObject("VCP_TestCreature", typeof(Character), typeof(CharacterDrop));
        var drops = creature.GetComponent<CharacterDrop>();
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy, m_chance = 0.05f });
        var menu = new GameObject("VCP_TestMenu").AddComponent<FejdStartup>();
        try
        {
            foreach (bool on in new[] { true, false })
            {
                CharacterDrop.s_pseudoCounter[key + 50] = 3;
                CharacterDrop.s_pseudoCounter[key + 100] = 5;
                var got = new List<int>();
                With(RareDropPityPatch.Enabled, on, () =>
                {
                    foreach (int level in new[] { 1, 2 })
                    {
                        creature.GetComponent<Character>().m_level = level;
                        got.Add(drops.GenerateDropList().Count);
                    }
                });
                // On: 3 - 1 - 2 runs out on the second kill, on the listed chance's countdown; off:
                // each star level counts down its own.
                Assert.Equal(on ? new[] { 0, 1 } : new[] { 0, 0 }, got);
                Assert.Equal(on ? 5 : 4, CharacterDrop.s_pseudoCounter[key + 100]);
            }
            menu.SetupCharacterPreview("Browsed");
            Assert.Empty(CharacterDrop.s_pseudoCounter);
        }
        finally
        {
            CharacterDrop.s_pseudoCounter.Clear();
            Object.Destroy(creature);
            Object.Destroy(menu.gameObject);
        }
    }

    [Fact]
    public void RareDropPityStandsDownForSaveYourLuck()
    {
        const string id = "vcp.tests.standdown";
        Chainloader.PluginInfos[RareDropPityPatch.SaveYourLuckGuid] = new PluginInfo
        {
            Metadata = new BepInPlugin(RareDropPityPatch.SaveYourLuckGuid, "SaveYourLuckBruh", "1.0.0")
        };
        var harmony = new Harmony(id);
        try
        {
            // Applied as the plugin applies each patch class.
            harmony.CreateClassProcessor(typeof(RareDropPityPatch)).Patch();
            Assert.True(PluginFixture.Logged("SaveYourLuckBruh is loaded", "'Fix Rare Drop Pity' stands down"));
            Assert.Empty(harmony.GetPatchedMethods());
        }
        finally
        {
            harmony.UnpatchAll(id);
            Chainloader.PluginInfos.Remove(RareDropPityPatch.SaveYourLuckGuid);
        }
    }

    // Kall's prefab tree: his first phase's death effects give the summoning phase (2000 health) and a
    // spawner whose ability and projectile lead to four Aspects.
    private sealed class Kall : IDisposable
    {
        private readonly ZNetScene _oldScene = ZNetScene.instance;
        private readonly ZDOMan _oldMan = ZDOMan.instance;
        private readonly List<GameObject> _made = new List<GameObject>();
        public readonly GameObject Summoning;
        public readonly GameObject[] Aspects = new GameObject[4];
        public readonly List<GameObject> Prefabs = new List<GameObject>();

        public Kall()
        {
            new ZDOMan();
            for (int i = 0; i < 4; i++) Aspects[i] = Prefab("VCP_TestAspect" + i, typeof(ZNetView), typeof(Character));
            Summoning = Prefab("VCP_TestSummoning", typeof(ZNetView), typeof(Character));
            Summoning.GetComponent<Character>().SetMaxHealth(2000f);
            Summoning.GetComponent<Character>().SetHealth(2000f);
            GameObject orb = Prefab("VCP_TestOrb", typeof(Projectile));
            orb.GetComponent<Projectile>().m_spawnOnHit = Aspects[1];
            orb.GetComponent<Projectile>().m_randomSpawnOnHit.AddRange(new[] { Aspects[2], Aspects[3] });
            GameObject spawner = Prefab("VCP_TestSpawner", typeof(SpawnAbility));
            spawner.GetComponent<SpawnAbility>().m_spawnPrefab = new[] { Aspects[0], orb };
            GameObject first = Prefab("FrozenKing", typeof(ZNetView), typeof(Character));
            first.GetComponent<Character>().m_deathEffects.m_effectPrefabs = new[]
            {
                new EffectList.EffectData { m_prefab = Summoning }, new EffectList.EffectData { m_prefab = spawner }
            };
            foreach (GameObject aspect in Aspects) aspect.GetComponent<Character>().m_faction = Character.Faction.Boss;
        }

        private GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name, components);
            _made.Add(go);
            Prefabs.Add(go);
            return go;
        }

        // A scene load: the engine's Awake runs as the component is added; the scene's prefab table is
        // then filled and Awake runs again, as a loaded scene's does.
        public ZNetScene Load(IEnumerable<GameObject> prefabs)
        {
            var scene = Make(new GameObject("VCP_TestScene")).AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(prefabs);
            scene.Awake();
            return scene;
        }

        // A networked copy, owned here.
        public Character Spawn(GameObject prefab) => Make(Object.Instantiate(prefab)).GetComponent<Character>();

        public GameObject Make(GameObject go)
        {
            _made.Add(go);
            return go;
        }

        public void Dispose()
        {
            foreach (GameObject go in _made) Object.Destroy(go);
            // Leaves the fix with no phase data for later tests.
            Object.Destroy(new GameObject("VCP_TestEmptyScene").AddComponent<ZNetScene>().gameObject);
            ZNetScene.instance = _oldScene;
            ZDOMan.instance = _oldMan;
        }
    }

    private static HitData Hit(float damage, float nonPlayer, Character attacker) =>
        new HitData { m_damage = { m_damage = damage, m_nonPlayer = nonPlayer }, m_attacker = attacker };

    [Fact]
    public void KallAspectsShareHisHealthAndAStuckPhaseEnds()
    {
        float time = Time.time;
        using var kall = new Kall();
        try
        {
            kall.Load(kall.Prefabs);
            Character a0 = kall.Spawn(kall.Aspects[0]), a3 = kall.Spawn(kall.Aspects[3]);
            a0.RPC_Damage(0L, Hit(50f, 0f, a3));
            Assert.Equal(100f, a0.GetHealth());

            Character boss = kall.Spawn(kall.Summoning);
            var health = new List<float>();
            for (int i = 0; i < 4; i++)
            {
                boss.RPC_Damage(0L, Hit(0f, 1f, null));
                health.Add(boss.GetHealth());
            }
            Assert.Equal(new[] { 1500f, 1000f, 500f, 0f }, health);

            // A fresh summoning phase with no Aspect loaded is ended 60 s after it is first seen.
            Object.Destroy(a0.gameObject);
            Object.Destroy(a3.gameObject);
            Character stuck = kall.Spawn(kall.Summoning);
            foreach (float t in new[] { 10000f, 10059f, 10060f })
            {
                Time.time = t;
                ZDOMan.instance.Update(0.02f);
                Assert.Equal(t < 10060f ? 2000f : 0f, stuck.GetHealth());
            }
        }
        finally
        {
            Time.time = time;
        }
    }

    [Fact]
    public void KallFixWarnsOnceAndStaysOffWithoutHisPrefab()
    {
        int Warnings()
        {
            lock (PluginFixture.Log) return PluginFixture.Log.FindAll(line => line.Contains("could not find Kall's summoning phase")).Count;
        }
        using var kall = new Kall();
        kall.Load(kall.Prefabs);
        // Once per process: an earlier scene may have warned already.
        AccessTools.Field(typeof(KallAspectPhasePatch), "_warned").SetValue(null, false);
        int before = Warnings();
        kall.Load(kall.Prefabs.FindAll(p => p.name != "FrozenKing"));
        kall.Load(kall.Prefabs.FindAll(p => p.name != "FrozenKing"));
        Assert.Equal(before + 1, Warnings());

        // The earlier load's Aspects are forgotten: a hit between them lands.
        Character a0 = kall.Spawn(kall.Aspects[0]), a1 = kall.Spawn(kall.Aspects[1]);
        a0.RPC_Damage(0L, Hit(50f, 0f, a1));
        Assert.Equal(50f, a0.GetHealth());
    }
}
