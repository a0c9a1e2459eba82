/*
 * Checks the headlamp item plugin once loaded. The areas covered are the written defaults and load
 * log, the shop item and network prefab, the menu rows, the one-time config migration, the beam
 * copied from the Pro flashlight, the cookie falloff curve and the reserved head slot. Tests that
 * change entries restore them in finally blocks. The store test also reapplies host settings so
 * the registered item returns to its defaults.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Headlamp;
using LethalLib.Modules;
using ModMenu;
using ReservedItemSlotCore;
using ReservedItemSlotCore.Data;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

public class HeadlampLoadTests : Lethal
{
    [Fact]
    public void Load_writes_every_default_and_registers_item_slot_and_menu()
    {
        // IncludeFields makes System.Text.Json write public fields, which the holster values need
        // to match the text stored in the config file.
        var fields = new JsonSerializerOptions { IncludeFields = true };
        string cfg = File.ReadAllText(plugin.Config.ConfigFilePath);
        Assert.EndsWith("zenlebex.lethalcompany.headlamp.cfg", plugin.Config.ConfigFilePath);
        foreach (string line in new[] { "Price = 35", "Battery minutes = 10", "Slot priority = -20", "Toggle key = <Keyboard>/h",
                     "Brightness = 0.35", "Range = 1.25", "Beam angle = 100", "Beam aspect = 1.8", "Fog glow = 0.1",
                     "Close-up softening = 2", "Config version = 2", "First-person tilt = 6",
                     "Holster position = " + JsonSerializer.Serialize(HolsterFit.Position, fields),
                     "Holster rotation = " + JsonSerializer.Serialize(HolsterFit.Rotation, fields) })
            Assert.Contains(line, cfg);
        // The load log line also records that InputUtils is absent in this setup.
        Assert.Contains("[Info   :Headlamp] Headlamp 0.2.4 loaded (InputUtils not found).", LoadLog);
        Assert.Contains(Items.shopItems, s => s.item == Registry.Item && s.item.itemName == "Headlamp" && s.item.requiresBattery);
        Assert.Contains(Registry.Item.spawnPrefab, NetworkPrefabs.Registered);
        Assert.NotNull(Slot.Data);
        Assert.NotEmpty(MenuApi.Rows("Headlamp"));
    }

    [Fact]
    public void Migration_moves_old_defaults_once_and_keeps_user_values()
    {
        Assert.Equal((0.35f, 1.25f, 100f), (Plugin.Brightness.Value, Plugin.Range.Value, Plugin.BeamAngle.Value));
        // ConfigVersion and MigrateConfig are private, so both are reached by reflection.
        var version = (ConfigEntry<int>)typeof(Plugin).GetField("ConfigVersion", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        void Migrate() => typeof(Plugin).GetMethod("MigrateConfig", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, null);
        try
        {
            // Version 0 marks an old config: migration must keep the user's 0.8 brightness, raise
            // the version to 2 and save it.
            version.Value = 0;
            Plugin.Brightness.Value = 0.8f;
            Migrate();
            Assert.Equal((0.8f, 2), (Plugin.Brightness.Value, version.Value));
            Assert.Contains("Config version = 2", File.ReadAllText(plugin.Config.ConfigFilePath));
            // With the version already 2, a second run leaves the new 1.4 alone, so migration
            // happens only once.
            Plugin.Brightness.Value = 1.4f;
            Migrate();
            Assert.Equal(1.4f, Plugin.Brightness.Value);
        }
        finally { Plugin.Brightness.Value = Plugin.NewBrightness; }
    }

    [Fact]
    public void Store_item_and_the_beam_cloned_from_the_Pro_flashlight()
    {
        Assert.Equal(35, Items.shopItems.Single(s => s.item == Registry.Item).price);
        Plugin.Price.Value = 50;
        Plugin.BatteryMinutes.Value = 2f;
        try
        {
            StartRound(MakePlayer());
            // The new values take effect when a round starts: 2 battery minutes become a
            // batteryUsage of 120, and 10 minutes would give 600.
            Assert.Equal((50, 120f), (Items.shopItems.Single(s => s.item == Registry.Item).price, Registry.Item.batteryUsage));
        }
        finally
        {
            Plugin.Price.Value = 35;
            Plugin.BatteryMinutes.Value = 10f;
            // Resets the already registered item, since restoring the entries alone changes it
            // only at the next round start.
            Registry.ApplyHostSettings(35, 10f);
        }

        var lamp = Registry.Prefab.GetComponent<HeadlampItem>();
        Light beam = lamp.beam;
        HDAdditionalLightData hd = beam.GetComponent<HDAdditionalLightData>();
        Assert.Same(lamp.lensPoint, beam.transform.parent);
        Assert.Equal((SpotLightShape.Pyramid, 1.8f, LightUnit.Candela, 0.1f), (hd.spotLightShape, hd.aspectRatio, hd.lightUnit, hd.volumetricDimmer));
        Assert.Equal(67.0f, beam.spotAngle, 1);
        Assert.Same(HeadlampItem.Cookie, beam.cookie);
        // Base intensity 800 and range 28 scaled by the Brightness and Range defaults: 800 × 0.35
        // = 280 and 28 × 1.25 = 35.
        Assert.Equal((800f * 0.35f, 800f * 0.35f, 28f * 1.25f), (hd.intensity, beam.intensity, hd.range));
        Assert.Equal(new Color(1f, 0.86f, 0.64f), hd.color);
        // The lamp is built switched off, with its own glow copy while the click and dead clips
        // are shared references.
        Assert.False(beam.enabled || lamp.glow.enabled);
        Assert.Equal("LensGlow", lamp.glow.name);
        Assert.NotSame(Pro.flashlightBulbGlow, lamp.glow);
        Assert.Same(Pro.flashlightClips, lamp.clickClips);
        Assert.Same(Pro.outOfBatteriesClip, lamp.deadClip);

        Light plain = Make("Plain").AddComponent<Light>();
        HeadlampItem.ApplyBeam(plain, 800f, 28f);
        // On a plain Light without HD data, ApplyBeam sets the angle 100 from Beam angle, range 35
        // and intensity 280 from the same products.
        Assert.Equal((100f, 35f, 280f), (plain.spotAngle, plain.range, plain.intensity));
    }

    /// <summary>
    /// Full brightness up to 0.45 of the radius and none at 0.98. At their midpoint 0.715 the value
    /// is 0.66 rather than the linear 0.5.
    /// </summary>
    [Theory]
    [InlineData(0.45f, 1f)]
    [InlineData(0.715f, 0.66f)]
    [InlineData(0.98f, 0f)]
    public void Beam_cookie_falls_off_from_0_45_to_0_98_of_the_radius(float r, float expected) =>
        Assert.Equal(expected, HeadlampItem.Falloff(r), 2);

    [Fact]
    public void Reserved_slot_is_registered_and_its_lamp_is_found_first()
    {
        // The slot hangs on the head bone with priority -20 and the holster offsets from
        // HolsterFit.
        Assert.Equal(("Headlamp", -20, PlayerBone.Head), (Slot.Data.slotName, Slot.Data.slotPriority, Slot.Item.holsteredParentBone));
        Assert.Equal((HolsterFit.Position, HolsterFit.Rotation), (Slot.Item.holsteredPositionOffset, Slot.Item.holsteredRotationOffset));
        Assert.True(SessionManager.TryGetUnlockedItemSlotData(Slot.Data.slotName, out ReservedItemSlotData found));
        Assert.Same(Slot.Data, found);

        PlayerControllerB p = MakePlayer();
        StartRound(p);
        HeadlampItem held = NewLamp(), slotted = NewLamp(), reserved = NewLamp();
        // FindOn returns null with no lamp, then prefers the reserved slot over the held item, and
        // the held item over a regular slot.
        Assert.Null(HeadlampItem.FindOn(p));
        p.ItemSlots[2] = slotted;
        Assert.Same(slotted, HeadlampItem.FindOn(p));
        p.currentlyHeldObjectServer = held;
        Assert.Same(held, HeadlampItem.FindOn(p));
        Assert.True(ReservedPlayerData.allPlayerData[p].PickUp(reserved));
        Assert.Same(reserved, HeadlampItem.FindOn(p));
    }
}
