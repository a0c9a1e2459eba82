using System.Linq;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;

namespace Headlamp;

/// <summary>
/// The store item and its network prefab. The beam is cloned from the game's Pro-flashlight, which exists only once
/// a round loads, so Prefab stays null until StartOfRound wakes.
/// </summary>
[HarmonyPatch]
internal static class Registry
{
    internal static Item Item;
    internal static GameObject Prefab;
    private static GameObject _built, _model;

    internal static void Load()
    {
        var asm = typeof(Registry).Assembly;
        AssetBundle bundle;
        GameObject model;
        using (var stream = asm.GetManifestResourceStream(asm.GetManifestResourceNames().Single(n => n.EndsWith("headlamp"))))
        {
            bundle = AssetBundle.LoadFromStream(stream);
            model = bundle.LoadAsset<GameObject>("Assets/Headlamp/Headlamp.prefab");
        }
        bundle.Unload(false);

        Item = ScriptableObject.CreateInstance<Item>();
        Item.name = Item.itemName = "Headlamp";
        Item.requiresBattery = true;
        Item.batteryUsage = Plugin.BatteryMinutes.Value * 60f;

        _built = NetworkPrefabs.CreateNetworkPrefab("Headlamp");
        _built.AddComponent<AudioSource>();
        _model = Object.Instantiate(model, _built.transform, false);
        var lamp = _built.AddComponent<HeadlampItem>();
        lamp.itemProperties = Item;
        lamp.mainObjectRenderer = _model.GetComponentInChildren<MeshRenderer>();
        Item.spawnPrefab = _built;
        Items.RegisterShopItem(Item, Plugin.Price.Value);
    }

    // The host's settings, from its own config or from its config message.
    internal static void ApplyHostSettings(int price, float minutes)
    {
        Items.UpdateShopItemPrice(Item, price);
        Item.batteryUsage = minutes * 60f;
    }

    // The Pro-flashlight among the round's items lends its beam, once.
    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPostfix]
    private static void BuildBeam(StartOfRound __instance)
    {
        if (Prefab != null || __instance.allItemsList == null) return;
        foreach (Item item in __instance.allItemsList.itemsList)
            if (item.itemName == "Pro-flashlight" && item.spawnPrefab != null && item.spawnPrefab.GetComponent<FlashlightItem>() is { } template)
            {
                _built.GetComponent<HeadlampItem>().Setup(template, _model);
                Prefab = _built;
                return;
            }
    }
}
