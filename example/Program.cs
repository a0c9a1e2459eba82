// Plays the host's part: BepInEx loads each plugin, the game builds a player or a round and runs frames, a key is pressed.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

// Set before any plugin is loaded, because BaseUnityPlugin's constructor builds each config path
// from it; a fresh temporary folder holds no config files, so every setting starts at its default.
Paths.GameRootPath = Directory.CreateTempSubdirectory("headlamp-example-").FullName;
// Order matters: Chainloader.Load returns null for a plugin whose hard dependency is not already
// in PluginInfos.
Chainloader.Load(typeof(Jotunn.Main));
Chainloader.Load(typeof(HeadLamp.HeadLamp));

var body = new GameObject("Player");
var head = new GameObject("Head");
head.transform.SetParent(body.transform);
body.AddComponent<Animator>().SetBone(HumanBodyBones.Head, head.transform);
body.AddComponent<ZNetView>();
Player.m_localPlayer = body.AddComponent<Player>();

for (int press = 0; press < 2; press++)
{
    // Press and release go to separate frames: GetKeyDown stays true only until the next RunFrame
    // ends, and Release does not clear it, so each press is seen once.
    Input.Press(KeyCode.BackQuote);
    Engine.RunFrame();
    Input.Release(KeyCode.BackQuote);
    Engine.RunFrame();
    Light light = HeadLamp.HeadLamp.fxHeadLampInstance?.GetComponent<Light>();
    Console.WriteLine(HeadLamp.HeadLamp.HeadLampSwitchedOn && light != null
        ? $"HeadLamp on: {light.type} light on {light.transform.parent.name}, intensity {light.intensity}, range {light.range}, spot angle {light.spotAngle}"
        : $"HeadLamp off: lamp object {(head.transform.Find("vfx_headlamp(Clone)") == null ? "gone" : "still there")}");
}

// Headlamp: loaded with LethalLib and ReservedItemSlotCore; a round starts as host with the Pro-flashlight among its items.
Chainloader.Load(typeof(LethalLib.LethalLibPlugin));
Chainloader.Load(typeof(ReservedItemSlotCore.ReservedItemSlotCorePlugin));
Chainloader.Load(typeof(Headlamp.Plugin));
var flashlight = new GameObject("FlashlightItem");
// Kept inactive as a prefab: components added to an inactive object get no Awake or OnEnable, and
// RunFrame skips them.
flashlight.SetActive(false);
Light bulb = new GameObject("Bulb").AddComponent<Light>();
bulb.transform.SetParent(flashlight.transform);
bulb.intensity = 800f;
bulb.gameObject.AddComponent<HDAdditionalLightData>().range = 28f;
flashlight.AddComponent<FlashlightItem>().flashlightBulb = bulb;
var proFlashlight = ScriptableObject.CreateInstance<Item>();
proFlashlight.itemName = "Pro-flashlight";
proFlashlight.spawnPrefab = flashlight;

NetworkManager.Singleton = new NetworkManager(0);
var roundObject = new GameObject("Round");
// Inactive until its fields are set, so StartOfRound's Awake and OnEnable run at SetActive(true)
// with allItemsList already filled.
roundObject.SetActive(false);
var round = roundObject.AddComponent<StartOfRound>();
round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
round.allItemsList.itemsList.Add(proFlashlight);
roundObject.SetActive(true);
Engine.RunFrame();

foreach (Items.ShopItem entry in Items.shopItems)
    Console.WriteLine($"Store: {entry.item.itemName} at {entry.price} credits, {entry.item.batteryUsage / 60f} min of battery");
Light beam = Items.shopItems[0].item.spawnPrefab.GetComponent<Headlamp.HeadlampItem>().beam;
var shape = beam.GetComponent<HDAdditionalLightData>();
Console.WriteLine($"Beam: {shape.spotLightShape} spot, angle {beam.spotAngle:F1} x aspect {shape.aspectRatio}, {shape.intensity} cd, range {shape.range} m, fog glow {shape.volumetricDimmer}");
