/*
 * Checks two lighting fixes by stepping the game's frame loop by hand, each frame 0.25 s, and
 * reading which reflection render the probe update is on. Each test gets a world object holding a
 * ZNet, a local player whose ZDO is owned by this session, and a ReflectionUpdate with two probes,
 * with time set back to 0. Dispose restores the previous local player and ZNet. Step advances
 * time, lets the player's teleport update run and then updates the reflection, in the game's
 * order. Tests that switch a fix off, or take away its hook, restore it in finally.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimCommunityPatch;
using ValheimCommunityPatch.Patches.Correctness;
using Xunit;

// Lighting After Teleport and Lightning Flash Lighting, driven frame by frame (0.25 s a frame) through
// the game's ReflectionUpdate as the plugin patched it.
[Collection("Plugin")]
public class LightingTests : IDisposable
{
    private const float Dt = 0.25f;
    /// <summary>
    /// The probe size the tests expect once a teleport render has finished.
    /// </summary>
    private static readonly Vector3 FullSize = new Vector3(2000f, 1000f, 2000f);

    /// <summary>
    /// The local player and ZNet in place before the test, put back by Dispose.
    /// </summary>
    private readonly Player _savedLocal = Player.m_localPlayer;
    private readonly ZNet _savedNet = ZNet.instance;
    private readonly GameObject _world = new GameObject("world");
    private readonly ReflectionUpdate _reflection;
    private readonly Player _player;

    public LightingTests()
    {
        ZNet.instance = _world.AddComponent<ZNet>();
        _player = NewPlayer();
        Player.m_localPlayer = _player;
        GameObject env = new GameObject("reflection");
        env.transform.SetParent(_world.transform);
        _reflection = env.AddComponent<ReflectionUpdate>();
        _reflection.m_probe1 = NewProbe(env);
        _reflection.m_probe2 = NewProbe(env);
        Time.time = 0f;
    }

    public void Dispose()
    {
        Player.m_localPlayer = _savedLocal;
        ZNet.instance = _savedNet;
        UnityEngine.Object.Destroy(_world);
        UnityEngine.Object.Destroy(_player.gameObject);
    }

    private static ReflectionProbe NewProbe(GameObject parent)
    {
        GameObject go = new GameObject("probe");
        go.transform.SetParent(parent.transform);
        return go.AddComponent<ReflectionProbe>();
    }

    private static Player NewPlayer()
    {
        GameObject go = new GameObject("player");
        // The ZDO's owner is this session's ID, as for the local player's own object.
        go.AddComponent<ZNetView>().m_zdo = new ZDO { m_owner = ZDOMan.GetSessionID() };
        return go.AddComponent<Player>();
    }

    // One frame of the game: the player moves on, then the reflection updates.
    private void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            Time.frameCount++;
            Time.deltaTime = Dt;
            Time.time += Dt;
            _player.UpdateTeleport(Dt);
            _reflection.Update();
        }
    }

    // A thunder whose flash prefab has a flicker in a child and a timed destruction at its root.
    private Thunder NewThunder(float flickerTtl, float timeout)
    {
        GameObject flash = new GameObject("flash");
        GameObject light = new GameObject("light");
        light.transform.SetParent(flash.transform);
        light.AddComponent<LightFlicker>().m_ttl = flickerTtl;
        flash.AddComponent<TimedDestruction>().m_timeout = timeout;
        // The thunder sits on the world object, so Dispose removes it with the world.
        Thunder thunder = _world.AddComponent<Thunder>();
        thunder.m_flashEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = flash } };
        return thunder;
    }

    [Fact]
    public void Teleport_RendersFromArrivalAtOnce_AndFullSizeWhenDone()
    {
        Vector3 arrival = new Vector3(500f, 0f, 0f);
        // Another player's teleport must not start a render, so m_renderID stays 0.
        Step(2);
        Player other = NewPlayer();
        other.TeleportTo(arrival, Quaternion.identity, false);
        UnityEngine.Object.Destroy(other.gameObject);
        Step();
        Assert.Equal(0, _reflection.m_renderID);

        // The local player's teleport starts a render on the next frame, with the probe moved to
        // the arrival point.
        _player.TeleportTo(arrival, Quaternion.identity, false);
        Step();
        int render = _reflection.m_renderID;
        Assert.NotEqual(0, render);
        Assert.Equal(arrival, _reflection.m_current.transform.position);
        // The size stays reduced through RenderFrames - 1 further frames and is full on the frame
        // after.
        Step(ReflectionProbe.RenderFrames - 1);
        Assert.NotEqual(FullSize, _reflection.m_current.size);
        Step();
        Assert.Equal(FullSize, _reflection.m_current.size);

        TeleportLightingPatch.Enabled.Entry.Value = false;
        try
        {
            // With the fix off, a teleport starts no render of its own.
            _player.TeleportTo(Vector3.zero, Quaternion.identity, false);
            Step();
            Assert.Equal(render, _reflection.m_renderID);
        }
        finally
        {
            TeleportLightingPatch.Enabled.Entry.Value = true;
        }
    }

    [Fact]
    public void Teleport_RendersOnFirstFrameAfterLoadingScreen()
    {
        Vector3 arrival = new Vector3(0f, 0f, 3000f);
        Step();
        // A distant teleport shows a loading screen. No render may start while it lasts, and one
        // must start on the first frame after.
        _player.TeleportTo(arrival, Quaternion.identity, true);
        while (_player.IsTeleporting())
        {
            Assert.Equal(0, _reflection.m_renderID);
            Step();
        }
        Assert.NotEqual(0, _reflection.m_renderID);
        Assert.Equal(arrival, _reflection.m_current.transform.position);
    }

    // A flash starting 0.5 s before the next render is due holds it for the flash's length + 0.2 s:
    // the longest flicker, else the longest timed destruction, else 1 s; at most 4 s.
    [Theory]
    [InlineData(0.5f, 2f, 0.75f)]
    [InlineData(0f, 2f, 2.25f)]
    [InlineData(0f, 0f, 1.25f)]
    [InlineData(6f, 0f, 4.25f)]
    public void Flash_HoldsRendersWhileItLasts(float flickerTtl, float timeout, float renderAfter)
    {
        // Worked rows at 0.25 s a frame: a flicker of 0.5 beats a timeout of 2, giving 0.5 + 0.2 =
        // 0.7 s and a render on the frame at 0.75. No flicker and a timeout of 2 give 2.2 and then
        // 2.25. Neither gives the 1 s default, 1.2 and then 1.25. A flicker of 6 is capped at 4,
        // giving 4.2 and then 4.25.
        Thunder thunder = NewThunder(flickerTtl, timeout);
        // 11 frames bring the time to 2.75 s, where the flash starts.
        Step(11);
        thunder.DoFlash();
        float flashAt = Time.time;
        while (_reflection.m_renderID == 0)
        {
            Step();
        }
        Assert.Equal(renderAfter, Time.time - flashAt, 3);
    }

    [Fact]
    public void Flash_RedoesRenderItCutInto_AndFixOffKeepsGameTiming()
    {
        // After 13 frames a render is under way, and the flash cuts into it.
        Step(13);
        int cut = _reflection.m_renderID;
        NewThunder(0.5f, 0f).DoFlash();
        // A 0.5 s flicker holds renders for 0.7 s, so two frames show the same ID and the third
        // starts a new render.
        Step(2);
        Assert.Equal(cut, _reflection.m_renderID);
        Step();
        Assert.NotEqual(cut, _reflection.m_renderID);

        LightningFlashLightingPatch.Enabled.Entry.Value = false;
        try
        {
            cut = _reflection.m_renderID;
            NewThunder(0.5f, 0f).DoFlash();
            // With the fix off, three frames pass with no new render.
            Step(3);
            Assert.Equal(cut, _reflection.m_renderID);
        }
        finally
        {
            LightningFlashLightingPatch.Enabled.Entry.Value = true;
        }
    }

    [Fact]
    public void Flash_StandsDownWithoutTeleportLightingHookOnUpdate()
    {
        MethodInfo update = AccessTools.Method(typeof(ReflectionUpdate), nameof(ReflectionUpdate.Update));
        Harmony harmony = new Harmony(Plugin.Guid);
        Assert.True(LightningFlashLightingPatch.Enabled.Value);
        // Removes every patch the plugin put on ReflectionUpdate.Update, so the flash fix finds
        // the teleport fix's hook missing.
        harmony.Unpatch(update, HarmonyPatchType.All, Plugin.Guid);
        try
        {
            NewThunder(0.5f, 0f).DoFlash();
            Assert.True(PluginFixture.Logged("'Fix Lightning Flash Lighting' stands down"));
            Assert.False(LightningFlashLightingPatch.Enabled.Value);
        }
        finally
        {
            // Puts the teleport fix's prefix, at last priority, and its postfix back on Update so
            // that later tests find the hook in place.
            harmony.Patch(update, new HarmonyMethod(AccessTools.Method(typeof(TeleportLightingPatch), "Prefix"), Priority.Last),
                new HarmonyMethod(AccessTools.Method(typeof(TeleportLightingPatch), "Postfix")));
            // The stand-down lasts the session; this test's own is undone for the other tests.
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            typeof(FixSwitch).GetField("_off", Private).SetValue(FixRegistry.SwitchOf(typeof(LightningFlashLightingPatch)), false);
            object hooks = typeof(LightningFlashLightingPatch).GetField("Hooks", Private).GetValue(null);
            hooks.GetType().GetField("_failed", Private).SetValue(hooks, false);
        }
    }
}
