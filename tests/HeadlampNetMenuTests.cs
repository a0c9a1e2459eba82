/*
 * Covers host-to-client setting sync and the mod menu rows. The sync test asks the host for its
 * settings from a third manager and decodes the reply field by field. The same process then plays
 * a client whose round start applies the host's values and lights the matching lamps. The menu
 * tests walk each row's Unavailable and Use answers through the states that block them and cycle
 * the toggle key. They also check that a failure while building setting rows keeps the rows above
 * and that a spawned lamp lands at the player's feet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Headlamp;
using ModMenu;
using ReservedItemSlotCore.Data;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class HeadlampNetMenuTests : Lethal
{
    [Fact]
    public void Sync_host_sends_price_minutes_and_lit_ids_and_the_client_applies_them()
    {
        // Id 0 acts as host; a manager with id 1 later gets "host only".
        var host = new NetworkManager(0);
        var client = new NetworkManager(1);
        StartRound(MakePlayer(), host);
        HeadlampItem a = NewLamp(), b = NewLamp();
        a.NetworkObject.Spawn();
        b.NetworkObject.Spawn();
        // Both lamps are switched on so their ids 1 and 2 go into the lit list.
        a.UseItemOnClient();
        b.UseItemOnClient();

        // The layout, as a bare peer reads it: int price, float minutes, int count, then count ulong ids.
        var peer = new NetworkManager(2);
        var read = new List<object>();
        peer.CustomMessagingManager.RegisterNamedMessageHandler("zenlebex.headlamp.cfg", (_, r) =>
        {
            r.ReadValueSafe(out int price);
            r.ReadValueSafe(out float minutes);
            r.ReadValueSafe(out int count);
            read.AddRange(new object[] { price, minutes, count });
            for (int i = 0; i < count; i++)
            {
                r.ReadValueSafe(out ulong id);
                read.Add(id);
            }
            // Reading one more byte throws, proving nothing follows the ids.
            Assert.Throws<OverflowException>(() => r.ReadValueSafe(out byte _));
        });
        // An empty request to client 0 asks the host for its settings; the reply arrives on the
        // cfg handler above.
        peer.CustomMessagingManager.SendNamedMessage("zenlebex.headlamp.cfgreq", 0, new FastBufferWriter(0, Allocator.Temp));
        // Price 35, 10 minutes, a count of 2, then ids 1 and 2.
        Assert.Equal(new object[] { 35, 10f, 2, 1UL, 2UL }, read);

        // The host's round ends for this process, which then plays the client.
        NetworkManager.Singleton = client;
        UnityEngine.Object.Destroy(round.gameObject);
        // A non-lamp object is spawned first, so a lit id can land on an object with no
        // HeadlampItem that the client has to pass over.
        Make("NotALamp").AddComponent<NetworkObject>().Spawn();
        HeadlampItem mirror = NewLamp();
        mirror.NetworkObject.Spawn();
        // Client-side values of 1 and 1, which the round start must overwrite with the host's.
        Registry.ApplyHostSettings(1, 1f);
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { StartRound(MakePlayer(), client); }
        finally { Console.SetOut(console); }

        Assert.Contains("Headlamp: host settings: price 35, 10.0 min battery; 2 lit.", log.ToString());
        // The host's 10 minutes become a batteryUsage of 600 on this client.
        Assert.Equal((35, 600f), (LethalLib.Modules.Items.shopItems.Single(s => s.item == Registry.Item).price, Registry.Item.batteryUsage));
        Assert.True(mirror.isBeingUsed && mirror.beam.enabled);
        // The mirrored lamp is lit without playing a click.
        Assert.Empty(mirror.audioSource.Played);
    }

    [Fact]
    public void Menu_tab_holds_spawn_toggle_key_and_setting_rows_that_answer()
    {
        List<Row> rows = MenuApi.Rows("Headlamp");
        Assert.Equal(new[] { "Spawn headlamp", "Headlamp", "Headlamp key", "Store price", "Battery minutes", "Brightness", "Range",
            "Beam angle", "Beam aspect", "Fog glow", "Close-up softening (m)", "First-person tilt", "Slot priority", "Holster position",
            "Holster rotation" }, rows.Select(r => r.Label));
        // Action rows come first, then one Setting row per config entry.
        Assert.Equal(new[] { "Button", "Toggle", "Button", "Setting" }, rows.Take(4).Select(r => r.Kind));
        Assert.Equal(new[] { true, false, false }, rows.Take(3).Select(r => r.HostOnly));
        Assert.Equal(("or press H", true, "credits; from the next lobby you host"), (rows[1].Note, rows[3].Flag, rows[3].Note));
        Assert.Same(Plugin.HolsterRotation, rows[14].Entry);
        Row spawn = rows[0], toggle = rows[1], key = rows[2];

        PlayerControllerB p = MakePlayer();
        StartRound(p);
        GameObject built = Registry.Prefab;
        Registry.Prefab = null;
        // Unavailable gives the first blocking reason, checked in order: no prefab, no local
        // player, dead, not host.
        Assert.Equal("headlamp item not built", spawn.Unavailable());
        Registry.Prefab = built;
        round.localPlayerController = null;
        Assert.Equal("not in a game", spawn.Unavailable());
        round.localPlayerController = p;
        p.isPlayerDead = true;
        Assert.Equal("you're dead", spawn.Unavailable());
        p.isPlayerDead = false;
        NetworkManager host = NetworkManager.Singleton;
        NetworkManager.Singleton = new NetworkManager(1);
        Assert.Equal("host only", spawn.Unavailable());
        NetworkManager.Singleton = host;
        Assert.Equal("headlamp spawned at your feet", spawn.Use());

        Assert.Equal("no headlamp on you", toggle.Unavailable());
        // The spawned lamp is the only network object the host holds.
        var lamp = Track(host.SpawnManager.SpawnedObjects.Values.Single().gameObject).GetComponent<HeadlampItem>();
        Frames();
        ReservedPlayerData.allPlayerData[p].PickUp(lamp);
        Assert.Equal((null, false), (toggle.Unavailable(), toggle.On));
        Assert.Equal("headlamp on", toggle.Use());
        Assert.True(toggle.On);

        // Each Use moves to the next key and saves it: H to K, then Y, then back to H.
        Assert.Equal("Headlamp key: K", key.Use());
        InputAction.Press("<Keyboard>/h");
        Assert.True(lamp.isBeingUsed);
        InputAction.Press("<Keyboard>/k");
        Assert.False(lamp.isBeingUsed);
        Assert.Equal(("Headlamp key: Y", "Headlamp key: H"), (key.Use(), key.Use()));
        Assert.Contains("Toggle key = <Keyboard>/h", File.ReadAllText(plugin.Config.ConfigFilePath));
        // A key outside the cycle, g, makes the next Use return to H.
        Plugin.ToggleKey.Value = "<Keyboard>/g";
        Assert.Equal("Headlamp key: H", key.Use());
        // With InputUtils present, the row is unavailable and points to the game's controls with
        // the current key.
        Plugin.InputUtilsLoaded = true;
        Assert.Equal("InputUtils: rebind it in Settings > Controls (now H)", key.Unavailable());
        Plugin.InputUtilsLoaded = false;
    }

    [Fact]
    public void A_failure_inside_the_setting_rows_leaves_the_rows_above()
    {
        List<Row> rows = MenuApi.Rows("Headlamp");
        var price = Plugin.Price;
        try
        {
            rows.Clear();
            // A null Price makes building the setting rows fail, yet Register must keep the three
            // action rows; the finally rebuilds the full list.
            Plugin.Price = null;
            MenuHooks.Register();
            Assert.Equal(new[] { "Spawn headlamp", "Headlamp", "Headlamp key" }, rows.Select(r => r.Label));
        }
        finally
        {
            rows.Clear();
            Plugin.Price = price;
            MenuHooks.Register();
        }
    }

    /// <summary>
    /// A mouse left button shows as LMB and a one-letter key upper-cased; longer names, an empty
    /// name and null pass through.
    /// </summary>
    [Theory]
    [InlineData("<Mouse>/leftButton", "LMB")]
    [InlineData("<Keyboard>/h", "H")]
    [InlineData("<Keyboard>/leftShift", "leftShift")]
    [InlineData("<Keyboard>/", "<Keyboard>/")]
    [InlineData(null, null)]
    public void KeyName_shows_a_key_rather_than_its_path(string path, string name) =>
        Assert.Equal(name, typeof(MenuHooks).GetMethod("KeyName", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { path }));

    [Fact]
    public void Spawn_puts_a_lamp_off_at_full_charge_at_the_player_that_the_key_switches()
    {
        PlayerControllerB p = MakePlayer();
        p.transform.position = new Vector3(3f, 0f, 4f);
        StartRound(p);
        Assert.Equal("headlamp spawned at your feet", Runner.Spawn(p));
        NetworkObject spawned = NetworkManager.Singleton.SpawnManager.SpawnedObjects[1];
        var lamp = Track(spawned.gameObject).GetComponent<HeadlampItem>();
        Frames();
        Assert.Equal(new Vector3(3f, 0f, 4f), lamp.transform.position);
        // The lamp is off, with a full battery, at the player's position until the key lights it.
        Assert.Equal((false, false, 1f), (lamp.isBeingUsed, lamp.insertedBattery.empty, lamp.insertedBattery.charge));
        ReservedPlayerData.allPlayerData[p].PickUp(lamp);
        InputAction.Press("<Keyboard>/h");
        Assert.True(lamp.isBeingUsed);
    }
}
