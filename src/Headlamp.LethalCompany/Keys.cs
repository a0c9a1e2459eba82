using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Headlamp
{
    // Its own InputAction for toggling the headlamp.
    // When InputUtils is present the action comes from its container so the key can be rebound in-game.
    internal static class Keys
    {
        private static InputAction _toggle;
        internal static InputAction ToggleAction => _toggle;

        internal static void Init()
        {
            // One dependency call per method, because its JIT resolves the assembly's branches up front.
            if (Plugin.InputUtilsLoaded) _toggle = FromInputUtils();
            // Covers both cases: InputUtils being absent, and its action coming back null. This
            // fallback map binds the config key.
            if (_toggle == null)
                _toggle = new InputActionMap("Headlamp").AddAction("Headlamp.Toggle",
                    InputActionType.Button, Plugin.ToggleKey.Value);
            // A handler is added on every call, so Init must run only once or a single press
            // toggles twice.
            _toggle.performed += _ => Toggle();
        }

        /// <summary>
        /// Keeps the HeadlampInputs reference inside its own method, so it is resolved only after
        /// InputUtilsLoaded is true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static InputAction FromInputUtils() => HeadlampInputs.Instance.Toggle;

        // Switches the key itself on or off.
        internal static void Enable(bool on)
        {
            // Does nothing before Init.
            if (_toggle == null) return;
            if (on) _toggle.Enable(); else _toggle.Disable();
        }

        private static void Toggle()
        {
            // Not while dead, typing or in the terminal.
            var local = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            if (local == null || !local.isPlayerControlled || local.isPlayerDead || local.isTypingChat || local.inTerminalMenu)
                return;
            // Not while the quick menu is open.
            if (local.quickMenuManager != null && local.quickMenuManager.isMenuOpen) return;
            Switch(local);
        }

        // The reason the player cannot switch their headlamp right now, or null when they can.
        internal static string Unavailable(PlayerControllerB p)
        {
            if (p == null || !p.isPlayerControlled) return "not in a game";
            if (p.isPlayerDead) return "you're dead";
            if (HeadlampItem.FindOn(p) == null) return "no headlamp on you";
            return null;
        }

        // Switches the player's headlamp through the item's own use. Shared by the key above and the menu's button.
        internal static string Switch(PlayerControllerB p)
        {
            // Returns null both when unavailable and when blocked below, so callers get no message
            // in either case.
            if (Unavailable(p) != null) return null;
            // Not mid-grab, nor in build mode.
            if (p.isGrabbingObjectAnimation || (ShipBuildModeManager.Instance != null && ShipBuildModeManager.Instance.InBuildMode)) return null;

            HeadlampItem head = HeadlampItem.FindOn(p);
            // Only switching on needs charge. A lamp that is on can always be switched off.
            if (!head.isBeingUsed && (head.insertedBattery == null || head.insertedBattery.empty))
            {
                head.PlayDead();
                return null;
            }
            // Read before UseItemOnClient flips the use state.
            bool nowOn = !head.isBeingUsed;
            head.UseItemOnClient(true);
            return nowOn ? "headlamp on" : "headlamp off";
        }
    }

    internal class HeadlampInputs : LethalCompanyInputUtils.Api.LcInputActions
    {
        internal static readonly HeadlampInputs Instance = new HeadlampInputs();

        [LethalCompanyInputUtils.Api.InputAction("<Keyboard>/h", Name = "Toggle headlamp")]
        public InputAction Toggle { get; set; }
    }

    // The key is live only while a round is loaded.
    [HarmonyPatch]
    internal static class KeyPatches
    {
        [HarmonyPatch(typeof(StartOfRound), "OnEnable")]
        [HarmonyPostfix]
        private static void On() => Keys.Enable(true);

        [HarmonyPatch(typeof(StartOfRound), "OnDisable")]
        [HarmonyPostfix]
        private static void Off() => Keys.Enable(false);
    }
}
