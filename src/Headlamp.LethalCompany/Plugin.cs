/*
 * Runs as the BepInEx plugin entry point. Awake binds all settings, then moves beam settings still
 * at old defaults to the current ones, once. It hooks setting changes so that edits to the six
 * beam settings re-light every lamp at once. Next it checks for the optional input plugin, sets up
 * keys and applies every Harmony patch in the assembly, including the network hooks. Last, it
 * loads the item registry, registers the reserved slot and, only if the menu plugin is installed,
 * adds menu hooks. The store settings here matter only on the host, which sends them to the other
 * clients.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Headlamp;

[BepInPlugin("zenlebex.lethalcompany.headlamp", "Headlamp", "0.2.4")]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("FlipMods.ReservedItemSlotCore", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(MenuHooks.ModMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Assigned first in Awake so every later setup step can log.
    /// </summary>
    internal static ManualLogSource Log;
    internal static ConfigEntry<int> Price;
    internal static ConfigEntry<float> BatteryMinutes;
    internal static ConfigEntry<int> SlotPriority;
    internal static ConfigEntry<string> ToggleKey;
    internal static ConfigEntry<float> Brightness, Range, BeamAngle, BeamAspect, FogGlow, CloseUp;
    /// <summary>
    /// Reads 0 for a new or older config file; MigrateConfig raises it to 2.
    /// </summary>
    private static ConfigEntry<int> ConfigVersion;
    internal static ConfigEntry<float> FirstPersonTilt;
    internal static ConfigEntry<Vector3> HolsterPosition, HolsterRotation;

    // Current defaults; MigrateConfig moves settings still left at the old ones to these.
    internal const float NewBrightness = 0.35f;
    /// <summary>
    /// Migration checks old values only for brightness, range and angle; aspect, fog glow and
    /// close-up have no older value to replace.
    /// </summary>
    internal const float NewRange = 1.25f;
    internal const float NewAngle = 100f;
    internal const float NewAspect = 1.8f;
    internal const float NewFogGlow = 0.1f;
    internal const float NewCloseUp = 2f;

    /// <summary>
    /// Set in Awake before Keys.Init runs.
    /// </summary>
    internal static bool InputUtilsLoaded;

    private readonly Harmony _harmony = new Harmony("zenlebex.lethalcompany.headlamp");

    private void MigrateConfig()
    {
        if (ConfigVersion.Value >= 2) return;
        // Approximately tolerates float rounding from the text file: a stored 1.4 becomes 0.35,
        // but a stored 1.5 stays as the user set it.
        if (Mathf.Approximately(Brightness.Value, 1.4f)) Brightness.Value = NewBrightness;
        if (Mathf.Approximately(Range.Value, 1f)) Range.Value = NewRange;
        if (Mathf.Approximately(BeamAngle.Value, 70f)) BeamAngle.Value = NewAngle;
        // On a new file the values already equal the new defaults, so no check matches and only
        // the version is raised.
        ConfigVersion.Value = 2; // migrate once: later edits are the user's own
        // Saved at once so the next launch sees version 2 and skips migration.
        Config.Save();
    }

    private void Awake()
    {
        Log = Logger;
        Price = Config.Bind("Store (host)", "Price", 35,
            "Store price in credits (Zenlebex, q_f0a8a4bfa5cb480d).");
        BatteryMinutes = Config.Bind("Store (host)", "Battery minutes", 10f,
            "Minutes of light per full charge. Recharge it on the ship's charger.");
        SlotPriority = Config.Bind("Slot", "Slot priority", -20,
            "ReservedItemSlotCore slot priority. Negative = alone on the left of the screen; positive stacks it " +
            "with the other reserved slots on the right. Must match on every player.");
        ToggleKey = Config.Bind("Local", "Toggle key", "<Keyboard>/h",
            "Turns the headlamp on and off from any slot. Used when LethalCompany InputUtils isn't installed " +
            "(with it, rebind in the game's keybind menu).");
        Brightness = Config.Bind("Local", "Brightness", NewBrightness,
            "Strength in the middle of the beam, as a multiple of the Pro-flashlight bulb's. 0.2.0 used 1.4 on a " +
            "narrower, patterned beam; 0.35 on this flat oval looks about 30% dimmer.");
        Range = Config.Bind("Local", "Range", NewRange,
            "Beam range compared with the Pro-flashlight.");
        BeamAngle = Config.Bind("Local", "Beam angle", NewAngle,
            "Beam width in degrees, side to side. The beam is a soft oval: its height is this width over Beam aspect.");
        BeamAspect = Config.Bind("Local", "Beam aspect", NewAspect,
            "How many times wider than tall the oval beam is (1 = round).");
        FogGlow = Config.Bind("Local", "Fog glow", NewFogGlow,
            "How much the beam lights up the air (the game's fog). The Pro-flashlight uses 0.6, which from a lamp " +
            "at your eyes makes a bright patch in the middle of the view at every distance; 0 = none.");
        CloseUp = Config.Bind("Local", "Close-up softening", NewCloseUp,
            "Metres. The beam still gets brighter as you walk up to a wall, but closer than this it brightens more " +
            "gently so the wall doesn't turn into a flat white patch. 0 = off (pure inverse-square).");
        // Bound after the three entries the migration checks and just before it runs, since
        // MigrateConfig reads them all.
        ConfigVersion = Config.Bind("Internal", "Config version", 0,
            "Don't change: lets an update move settings left at old defaults to the new ones.");
        MigrateConfig();
        // Bound after migration and left out of the beam array, so changing it doesn't trigger
        // ApplyAll.
        FirstPersonTilt = Config.Bind("Local", "First-person tilt", 6f,
            "Degrees your own beam points below where you look.");
        // Holds the same entry objects as the fields; IndexOf matches by reference against the
        // changed entry.
        ConfigEntryBase[] beam = { Brightness, Range, BeamAngle, BeamAspect, FogGlow, CloseUp };
        Config.SettingChanged += (_, a) =>
        {
            // Any other setting change, such as price or toggle key, is ignored here.
            if (Array.IndexOf(beam, a.ChangedSetting) >= 0) HeadlampItem.ApplyAll();
        };
        // Defaults come from HolsterFit's values, so an unedited file follows them.
        HolsterPosition = Config.Bind("Fit", "Holster position", HolsterFit.Position,
            "Offset from the head bone (spine.004), in its axes, metres.");
        HolsterRotation = Config.Bind("Fit", "Holster rotation", HolsterFit.Rotation,
            "Rotation from the head bone (spine.004), Euler degrees.");
        // Looked up by plugin GUID; as a soft dependency it loads before this plugin when
        // installed.
        InputUtilsLoaded = Chainloader.PluginInfos.ContainsKey("com.rune580.LethalCompanyInputUtils");
        Keys.Init();
        // Applies every HarmonyPatch class in this assembly, including the StartOfRound hooks that
        // register network messages.
        _harmony.PatchAll(typeof(Plugin).Assembly);
        Registry.Load();
        Slot.Register();
        // The menu hooks are registered only when that optional plugin is present, so its absence
        // doesn't affect loading.
        if (Chainloader.PluginInfos.ContainsKey(MenuHooks.ModMenuGuid))
            MenuHooks.Register();
        Log.LogInfo("Headlamp 0.2.4 loaded (InputUtils " + (InputUtilsLoaded ? "found" : "not found") + ").");
    }
}
