// The host's part for the Headlamp plugin: loaded once (over a config saved by an older version), a round with
// the Pro-flashlight, players with a head bone, a camera and item holders, and lamps spawned from the prefab.
using System;
using System.IO;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Headlamp;
using ReservedItemSlotCore.Data;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Base for the headlamp tests; the plugin is loaded once per process, while each test gets its own
/// round and players.
/// </summary>
public abstract class Lethal : Host
{
    /// <summary>
    /// Writes a config at version 0 with Brightness 1.4, Range 1 and Beam angle 70 before loading,
    /// so the plugin starts over an older config. Console output during loading is captured into
    /// LoadLog, and the console is restored even if loading throws.
    /// </summary>
    private static readonly Lazy<(Plugin plugin, string log)> Load = new(() =>
    {
        string cfg = Path.Combine(BepInEx.Paths.ConfigPath, "zenlebex.lethalcompany.headlamp.cfg");
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        File.WriteAllText(cfg, "[Internal]\nConfig version = 0\n\n[Local]\nBrightness = 1.4\nRange = 1\nBeam angle = 70\n");
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { return (Loaded<Plugin>("zenlebex.lethalcompany.headlamp", typeof(LethalLib.LethalLibPlugin), typeof(ReservedItemSlotCore.ReservedItemSlotCorePlugin), typeof(ModMenu.ModMenuPlugin)), log.ToString()); }
        finally { Console.SetOut(console); }
    });

    /// <summary>
    /// StartRound adds its Item to every round's allItemsList.
    /// </summary>
    protected static readonly FlashlightItem Pro = MakeProFlashlight();
    protected readonly Plugin plugin = Load.Value.plugin;
    protected static string LoadLog => Load.Value.log;
    protected StartOfRound round;

    private static FlashlightItem MakeProFlashlight()
    {
        var prefab = new GameObject("FlashlightItem");
        // The prefab is kept inactive, so adding FlashlightItem here does not run its Awake.
        prefab.SetActive(false);
        var f = prefab.AddComponent<FlashlightItem>();
        f.flashlightBulb = Light("Bulb", 800f, 28f);
        f.flashlightBulbGlow = Light("Glow", 10f, 1f);
        f.flashlightClips = new[] { new AudioClip { name = "click" } };
        f.outOfBatteriesClip = new AudioClip { name = "dead" };
        f.itemProperties = ScriptableObject.CreateInstance<Item>();
        f.itemProperties.itemName = "Pro-flashlight";
        f.itemProperties.spawnPrefab = prefab;
        return f;

        // Sets the HD data and the Light to the same candela and range: 800/28 for the bulb and
        // 10/1 for the glow; the brightness test relies on the 800.
        Light Light(string name, float candela, float range)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefab.transform);
            HDAdditionalLightData hd = go.AddComponent<HDAdditionalLightData>();
            (hd.intensity, hd.range) = (candela, range);
            Light light = go.AddComponent<Light>();
            (light.type, light.intensity, light.range) = (LightType.Spot, candela, range);
            return light;
        }
    }

    // A round as the game loads it: fields set while inactive, then Awake, OnEnable and Start.
    protected StartOfRound StartRound(PlayerControllerB local, NetworkManager side = null)
    {
        // Each round replaces the singleton; Dispose clears it so the next test does not inherit
        // it.
        NetworkManager.Singleton = side ?? new NetworkManager(0);
        GameObject go = Make("Round");
        go.SetActive(false);
        round = go.AddComponent<StartOfRound>();
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        round.allItemsList.itemsList.Add(Pro.itemProperties);
        round.localPlayerController = local;
        go.AddComponent<RoundManager>();
        go.SetActive(true);
        Frames();
        return round;
    }

    protected PlayerControllerB MakePlayer()
    {
        GameObject body = Make("Player");
        var p = body.AddComponent<PlayerControllerB>();
        // Builds the spine.003/spine.004 head bone 1.6 up, with the camera under it, as the
        // worn-lamp and beam tests expect.
        Transform head = Make("spine.004", Make("spine.003", body.transform).transform).transform;
        head.localPosition = new Vector3(0f, 1.6f, 0f);
        p.gameplayCamera = Make("Camera", head).AddComponent<Camera>();
        p.localItemHolder = Make("LocalItemHolder", body.transform).transform;
        p.serverItemHolder = Make("ServerItemHolder", body.transform).transform;
        p.thisPlayerModelArms = Make("Arms", body.transform).AddComponent<SkinnedMeshRenderer>();
        p.quickMenuManager = body.AddComponent<QuickMenuManager>();
        // The result is discarded, but tests later look this player up in
        // ReservedPlayerData.allPlayerData.
        new ReservedPlayerData(p);
        return p;
    }

    // A lamp as the network spawns it, started by a frame.
    protected HeadlampItem NewLamp()
    {
        var lamp = UnityEngine.Object.Instantiate(Registry.Prefab, null, false).GetComponent<HeadlampItem>();
        Track(lamp.gameObject);
        Frames();
        return lamp;
    }

    /// <summary>
    /// The base cleanup runs first, then the network singleton set by StartRound is cleared.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        NetworkManager.Singleton = null;
    }
}
