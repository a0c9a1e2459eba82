/*
 * Builds the Headlamp tab of Mod Menu with a spawn button, an on/off toggle, a row that cycles the
 * toggle key, and the plugin's config entries as settings. The toggle and its availability text
 * reuse Keys.Switch and Keys.Unavailable, so the menu and the key obey the same rules. The key row
 * writes both the config entry and the live InputAction's first binding, and its info text reads
 * the binding back through Bound and KeyName. Register is the entry point, and every other member
 * here is reached from it.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using ModMenu;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Headlamp
{
    // Mod Menu rows, registered only when Mod Menu is present.
    internal static class MenuHooks
    {
        internal const string ModMenuGuid = "zenlebex.lethalcompany.modmenu";
        private const string Tab = "Headlamp";

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            MenuApi.Button(Tab, "Spawn headlamp", () => Runner.Spawn(Player()),
                true, true,
                () =>
                {
                    // Checks run in order and the first reason that applies is returned, so a
                    // missing prefab is reported before a missing player; null leaves the button
                    // usable.
                    if (Registry.Prefab == null) return "headlamp item not built";
                    var p = Player();
                    if (p == null) return "not in a game";
                    return p.isPlayerDead ? "you're dead" : null;
                },
                null);

            // Tab serves as both the tab and the row's label. The getter calls FindOn afresh each
            // time, so it reflects whichever lamp the player has now. The setter ignores the
            // requested value and just switches, so the row tracks the lamp's real state.
            MenuApi.Toggle(Tab, Tab,
                () => { var head = Player() != null ? HeadlampItem.FindOn(Player()) : null; return head != null && head.isBeingUsed; },
                on => Keys.Switch(Player()),
                false, false,
                () => Keys.Unavailable(Player()),
                "or press H");

            // The toggle key's own row.
            KeyRow(Tab, "Headlamp key", Plugin.ToggleKey, () => Keys.ToggleAction,
                keys: new[] { "<Keyboard>/h", "<Keyboard>/k", "<Keyboard>/y" },
                note: "Local > Toggle key: switches your headlamp on and off.");

            try
            {
                AllSettings();
            }
            catch (System.Exception)
            {
            }
        }

        // Its own method, so a failure here is caught in Register and leaves the rows above in place.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AllSettings() => MenuApi.Tuning(() =>
        {
            // The fourth argument is true only for Price and BatteryMinutes, the two whose notes
            // say they apply from the next hosted lobby.
            MenuApi.Setting(Tab, Plugin.Price, "Store price", true, "credits; from the next lobby you host");
            MenuApi.Setting(Tab, Plugin.BatteryMinutes, "Battery minutes", true, "from the next lobby you host");
            MenuApi.Setting(Tab, Plugin.Brightness, "Brightness", false, "x the Pro-flashlight; yours alone");
            MenuApi.Setting(Tab, Plugin.Range, "Range", false, "x the Pro-flashlight; yours alone");
            MenuApi.Setting(Tab, Plugin.BeamAngle, "Beam angle", false, "degrees; yours alone");
            MenuApi.Setting(Tab, Plugin.BeamAspect, "Beam aspect", false, "1 = round; yours alone");
            MenuApi.Setting(Tab, Plugin.FogGlow, "Fog glow", false, "yours alone");
            MenuApi.Setting(Tab, Plugin.CloseUp, "Close-up softening (m)", false, "yours alone");
            MenuApi.Setting(Tab, Plugin.FirstPersonTilt, "First-person tilt", false, "degrees below where you look");
            MenuApi.Setting(Tab, Plugin.SlotPriority, "Slot priority", false, "restart to apply");
            MenuApi.Setting(Tab, Plugin.HolsterPosition, "Holster position", false, "x, y, z metres; restart to apply");
            MenuApi.Setting(Tab, Plugin.HolsterRotation, "Holster rotation", false, "x, y, z degrees; restart to apply");
        });

        // A button that cycles the key through a set; each press also overrides the action's binding.
        private static void KeyRow(string tab, string label, BepInEx.Configuration.ConfigEntry<string> entry, System.Func<InputAction> action, string[] keys, string note) =>
            MenuApi.Button(tab, label, () =>
            {
                // With keys h, k and y and the entry at k, IndexOf gives 1 and next is y. From y
                // it wraps to h, and a value outside the set gives -1, so next becomes h.
                int i = System.Array.IndexOf(keys, entry.Value);
                string next = keys[(i + 1) % keys.Length];
                entry.Value = next;
                var a = action();
                // Keys.Init reads the config value only when it builds the action, so without this
                // override the new key would not take effect until then.
                if (a != null) a.ApplyBindingOverride(0, next);
                return label + ": " + KeyName(next);
            }, false, false,
            () => Plugin.InputUtilsLoaded
                ? "InputUtils: rebind it in Settings > Controls (now " + KeyName(Bound(action(), entry.Value)) + ")"
                : null,
            note + " Each press picks the next of " + string.Join(", ", System.Array.ConvertAll(keys, KeyName))
                + "; only you, saved in the config.");

        // The binding actually in force, whatever InputUtils settings or an override have made it, rather than the config value the cycle last wrote.
        private static string Bound(InputAction a, string fallback)
        {
            // An action with no bindings, or a binding whose effective path is empty, shows the
            // config value instead.
            if (a == null || a.bindings.Count == 0) return fallback;
            string path = a.bindings[0].effectivePath;
            return string.IsNullOrEmpty(path) ? fallback : path;
        }

        // A human name for a binding path, since the row shows the key rather than the path.
        private static string KeyName(string path)
        {
            try
            {
                switch (path)
                {
                    // Mouse buttons get fixed names here and skip the Input System's
                    // human-readable conversion.
                    case "<Mouse>/leftButton":    return "LMB";
                    case "<Mouse>/rightButton":   return "Right click";
                    case "<Mouse>/middleButton":  return "Middle click";
                    case "<Mouse>/backButton":    return "Mouse 4";
                    case "<Mouse>/forwardButton": return "Mouse 5";
                }
                string human = InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice);
                // Single-character names are upper-cased. An empty result or any exception returns
                // the raw path.
                return string.IsNullOrEmpty(human) ? path : (human.Length == 1 ? human.ToUpperInvariant() : human);
            }
            catch (System.Exception) { return path; }
        }

        /// <summary>
        /// Null outside a round. Every caller above either checks for this or passes it to Keys,
        /// where Unavailable answers "not in a game".
        /// </summary>
        private static PlayerControllerB Player() =>
            StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
    }
}
