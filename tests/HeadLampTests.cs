/*
 * Exercises the HeadLamp plugin: each test builds a player whose Animator has a head bone, presses
 * the hotkey over simulated frames, then checks the ZDO flag, the lamp object under the head bone
 * and the plugin's static switch. Config entries, the local player and the plugin's statics
 * outlive a single test. Tests that change them therefore put them back in finally blocks or in
 * Dispose.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using HeadLamp;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class HeadLampTests : Host
{
    /// <summary>
    /// Loaded receives Jotunn's Main type as well as the plugin; the settings test below goes
    /// through Jotunn's SynchronizationManager.
    /// </summary>
    private readonly HeadLamp.HeadLamp _plugin = Loaded<HeadLamp.HeadLamp>("HeadLamp", typeof(Jotunn.Main));

    /// <summary>
    /// The Animator maps the Head bone to a child object, which is where Lamp searches. A given zdo
    /// replaces the view's own, so two players can share one flag store, and owner false makes the
    /// view non-owning. Frames runs update ticks so the patched Player code can attach its parts
    /// before the test acts.
    /// </summary>
    private Player MakePlayer(bool local, ZDO zdo = null, bool owner = true)
    {
        GameObject body = Make("Player");
        body.AddComponent<Animator>().SetBone(HumanBodyBones.Head, Make("Head", body.transform).transform);
        var view = body.AddComponent<ZNetView>();
        view.m_zdo = zdo ?? view.m_zdo;
        view.m_isOwner = owner;
        var player = body.AddComponent<Player>();
        // Only the local player is registered, so only it answers the hotkey; remote players act
        // on the shared flag alone.
        if (local) Player.m_localPlayer = player;
        Frames();
        return player;
    }

    /// <summary>
    /// Reads the HeadLamp.Enabled bool from the player's ZDO, which is the state other players
    /// render from.
    /// </summary>
    private static bool Flag(Player p) => p.GetComponent<ZNetView>().GetZDO().GetBool("HeadLamp.Enabled");
    /// <summary>
    /// Returns null when no lamp clone hangs under the head bone.
    /// </summary>
    private static Transform Lamp(Player p) => p.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Head).Find("vfx_headlamp(Clone)");
    /// <summary>
    /// GetPatchInfo yields null for an unpatched method; the ?. and == true turn that into false,
    /// so this is true only if a HeadLamp-owned postfix exists.
    /// </summary>
    private static bool Patched(string method) =>
        Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), method))?.Postfixes.Any(p => p.owner == "HeadLamp") == true;

    public override void Dispose()
    {
        base.Dispose();
        // Cleared after base.Dispose so a player left over from one test cannot take the hotkey in
        // the next.
        Player.m_localPlayer = null;
    }

    [Fact]
    public void Load_binds_the_config_shapes_the_spot_light_and_patches_the_player()
    {
        // Every default must already be written to the file as a "Key = value" line at load.
        string cfg = File.ReadAllText(_plugin.Config.ConfigFilePath);
        Assert.Equal("HeadLamp.cfg", Path.GetFileName(_plugin.Config.ConfigFilePath));
        foreach (string line in new[] { "Enable Debug Logs = false", "Enable Settings Sync With Server = true", "Hotkey Trigger Lamp = BackQuote",
                     "Light Color = FFFFFFFF", "Light Intensity = 2", "Light Range = 30", "Light Spot Angle = 90",
                     "Light Sphere Height Offset = 0.2", "Light Sphere Look Offset = 0.03", "Light Sphere Scale = 0.25" })
            Assert.Contains(line, cfg);

        Light light = HeadLamp.HeadLamp.fxHeadLampPrefab.GetComponent<Light>();
        Assert.Equal("vfx_headlamp", HeadLamp.HeadLamp.fxHeadLampPrefab.name);
        // A spot light whose inner and outer angle are both 90, with intensity and range taken
        // from the defaults 2 and 30.
        Assert.Equal((LightType.Spot, 2f, 30f, 90f, 90f), (light.type, light.intensity, light.range, light.spotAngle, light.innerSpotAngle));
        Assert.True(Patched("Update") && Patched("OnDeath"));
    }

    [Fact]
    public void Hotkey_switches_the_lamp_on_the_head_bone_on_and_off()
    {
        // The particle child is added to the prefab before the player exists so the spawned clone
        // carries it. The color check below needs it, and it is destroyed at the end to leave the
        // prefab as it was.
        GameObject sparks = Make("Sparks", HeadLamp.HeadLamp.fxHeadLampPrefab.transform);
        sparks.AddComponent<ParticleSystem>();
        Player player = MakePlayer(local: true);

        Press(KeyCode.BackQuote);
        Transform lamp = Lamp(player);
        Assert.True(Flag(player) && HeadLamp.HeadLamp.HeadLampSwitchedOn);
        Assert.Same(lamp.gameObject, HeadLamp.HeadLamp.fxHeadLampInstance);
        Quaternion r = lamp.localRotation, want = Quaternion.Euler(0f, 270f, 180f);
        // Quaternions q and -q are the same rotation, so the absolute dot product is compared with
        // 1 to four places.
        Assert.Equal(1f, System.Math.Abs(r.x * want.x + r.y * want.y + r.z * want.z + r.w * want.w), 4);
        Assert.True(Vector3.Distance(new Vector3(-0.0003f, 0.002f, 0f), lamp.localPosition) < 1e-6f);
        // Scale 0.0025 is the default sphere scale 0.25 divided by 100; the settings test shows
        // 0.5 giving 0.005.
        Assert.True(Vector3.Distance(Vector3.one * 0.0025f, lamp.localScale) < 1e-6f);
        Assert.Equal(lamp.GetComponent<Light>().color, lamp.GetComponentInChildren<ParticleSystem>().main.startColor);

        Press(KeyCode.BackQuote);
        // A second press must clear both the networked flag and the static switch and remove the
        // lamp.
        Assert.False(Flag(player) || HeadLamp.HeadLamp.HeadLampSwitchedOn);
        Assert.Null(Lamp(player));
        Object.Destroy(sparks);
    }

    [Fact]
    public void Hotkey_with_a_modifier_fires_only_while_it_is_held_and_never_without_input()
    {
        Player player = MakePlayer(local: true);
        // Q with LeftShift as its modifier, so Q alone must not fire.
        Configs.hotkey_trigger_lamp.Value = new KeyboardShortcut(KeyCode.Q, KeyCode.LeftShift);
        try
        {
            Press(KeyCode.Q);
            Assert.False(Flag(player));
            Press(KeyCode.Q, held: KeyCode.LeftShift);
            Assert.True(Flag(player));
            // With m_takeInput false the press is ignored, so the flag stays on from the press
            // before.
            player.m_takeInput = false;
            Press(KeyCode.Q, held: KeyCode.LeftShift);
            Assert.True(Flag(player));
        }
        finally { Configs.hotkey_trigger_lamp.Value = new KeyboardShortcut(KeyCode.BackQuote); }
        // Setting the entry back in finally also rewrites the file, which is read here to prove
        // the default was restored.
        Assert.Equal("Hotkey Trigger Lamp = BackQuote", File.ReadLines(_plugin.Config.ConfigFilePath).First(l => l.StartsWith("Hotkey")));
    }

    [Fact]
    public void Other_players_show_the_lamp_from_the_shared_flag_and_cannot_switch_it()
    {
        Player local = MakePlayer(local: true);
        // Shares the local player's ZDO without owning it, so it sees every flag the local player
        // writes.
        Player remote = MakePlayer(local: false, zdo: local.GetComponent<ZNetView>().GetZDO(), owner: false);
        // The Player patch attaches PlayerHeadLamp to non-local players as well.
        Assert.NotNull(remote.GetComponent<PlayerHeadLamp>());

        Press(KeyCode.BackQuote);
        Assert.NotNull(Lamp(remote));
        // Calling the trigger for a remote player leaves the flag as it was, still on from the
        // local press.
        HeadLamp.HeadLamp.TriggerHeadLamp(remote);
        Assert.True(Flag(remote));

        Press(KeyCode.BackQuote);
        Assert.Null(Lamp(remote));
    }

    [Fact]
    public void Death_clears_the_flag_removes_the_lamp_and_blocks_the_hotkey()
    {
        Player player = MakePlayer(local: true);
        Press(KeyCode.BackQuote);
        // After death both flags are off and the instance is gone, and a further press must not
        // light the lamp again.
        player.OnDeath();
        Assert.False(Flag(player) || HeadLamp.HeadLamp.HeadLampSwitchedOn);
        Assert.Null(HeadLamp.HeadLamp.fxHeadLampInstance);
        Press(KeyCode.BackQuote);
        Assert.False(Flag(player));
        Assert.Null(Lamp(player));
    }

    [Fact]
    public void Setting_changes_and_server_sync_reach_live_lamps()
    {
        Player player = MakePlayer(local: true);
        Press(KeyCode.BackQuote);
        Light light = Lamp(player).GetComponent<Light>();
        try
        {
            Configs.light_intensity.Value = 5f;
            Configs.light_sphere_scale.Value = 0.5f;
            // Changes reach the live lamp at once: sphere scale 0.5 gives a local scale of 0.005.
            Assert.Equal((5f, 0.005f), (light.intensity, light.transform.localScale.x));

            bool synced = false;
            SynchronizationManager.OnConfigurationSynchronized += (_, _) => synced = true;
            // Server keys are "section.key". The range of 50 reaches the live light. The sphere
            // scale of 0.1 is not taken, and the local 0.5 stays, matching that entry not being
            // admin only.
            SynchronizationManager.ApplyServerValues(_plugin.Config, new Dictionary<string, string> { ["Light.Light Range"] = "50", ["Light Sphere.Light Sphere Scale"] = "0.1" });
            Assert.True(synced);
            Assert.Equal((50f, 0.5f), (light.range, Configs.light_sphere_scale.Value));
        }
        finally
        {
            Configs.light_intensity.Value = 2f;
            Configs.light_range.Value = 30f;
            Configs.light_sphere_scale.Value = 0.25f;
        }
    }

    [Fact]
    public void Light_entries_are_admin_only_exactly_while_sync_is_on_when_bound()
    {
        // An entry counts as admin only when its tags include ConfigurationManagerAttributes with
        // IsAdminOnly set.
        static bool AdminOnly(ConfigEntryBase e) => e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly);
        ConfigEntryBase[] light = { Configs.light_color, Configs.light_intensity, Configs.light_range, Configs.light_spot_angle };
        Assert.All(light, e => Assert.True(AdminOnly(e)));
        Assert.False(AdminOnly(Configs.light_sphere_scale));

        // With sync off at bind time, a fresh load binds the light entries with no
        // ConfigurationManagerAttributes tags at all.
        Configs.enable_settings_sync_with_server.Value = false;
        Object.Destroy(_plugin);
        Loaded<HeadLamp.HeadLamp>("HeadLamp");
        try
        {
            Assert.All(new ConfigEntryBase[] { Configs.light_color, Configs.light_intensity, Configs.light_range, Configs.light_spot_angle },
                e => Assert.Empty(e.Description.Tags.OfType<ConfigurationManagerAttributes>()));
        }
        finally
        {
            // Turns sync back on and binds once more with it on before destroying that instance.
            Configs.enable_settings_sync_with_server.Value = true;
            Object.Destroy(Loaded<HeadLamp.HeadLamp>("HeadLamp"));
        }
    }

    [Fact]
    public void Headless_process_toggles_the_flag_without_a_lamp_object()
    {
        Player player = MakePlayer(local: true);
        // A Null graphics device makes the process headless: the flag still toggles, but no lamp
        // object is created.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        try
        {
            Press(KeyCode.BackQuote);
            Assert.True(Flag(player));
            Assert.Null(Lamp(player));
        }
        finally { SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan; }
    }

    [Fact]
    public void Unload_removes_the_patches_and_every_lamp()
    {
        Player player = MakePlayer(local: true);
        Press(KeyCode.BackQuote);
        // Destroying the plugin unpatches Player, strips PlayerHeadLamp and every lamp, and clears
        // the static switch; the extra frames prove nothing reattaches the component.
        Object.Destroy(_plugin);
        Assert.False(Patched("Update") || Patched("OnDeath"));
        Assert.Null(player.GetComponent<PlayerHeadLamp>());
        Assert.Null(Lamp(player));
        Assert.False(HeadLamp.HeadLamp.HeadLampSwitchedOn);
        Frames();
        Assert.Null(player.GetComponent<PlayerHeadLamp>());
    }

    [Fact]
    public void FxDestroyer_removes_its_object_through_ZNetScene()
    {
        // FxDestroyer removes its object through ZNetScene, so one must exist first; the Unity ==
        // null check sees the destroyed object.
        Make("Scene").AddComponent<ZNetScene>();
        GameObject fx = Make("Fx");
        Object.Destroy(fx.AddComponent<FxDestroyer>());
        Assert.True(fx == null);
    }

    /// <summary>
    /// light_range becomes "Light Range", and with unit m it becomes "Light Range (m)".
    /// </summary>
    [Theory]
    [InlineData("light_range", null, "Light Range")]
    [InlineData("light_range", "m", "Light Range (m)")]
    public void GenerateConfigKey_title_cases_words_and_appends_the_unit(string key, string unit, string expected) =>
        Assert.Equal(expected, Configs.GenerateConfigKey(key, unit));
}
