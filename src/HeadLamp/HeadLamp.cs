/*
 * Plugin entry point. It binds the config, loads the head-lamp effect prefab from an embedded
 * asset bundle, and gives the prefab a spot Light with the configured values. It also subscribes
 * to Jotunn's config sync and applies Harmony patches. The Player.Update patch attaches a
 * PlayerHeadLamp to every player and, for the local player only, turns the hotkey into a toggle of
 * a bool stored in the player's ZDO. PlayerHeadLamp reads that bool each frame to create or remove
 * the light. The static prefab and instance fields are shared with PlayerHeadLamp, which keeps
 * fxHeadLampInstance and HeadLampSwitchedOn pointing at the local player's lamp.
 */
using System.Reflection;
using BepInEx;
using System.Linq;
using UnityEngine;
using System.IO;
using HarmonyLib;
using Jotunn.Utils;
using Jotunn.Managers;
using System;
using BepInEx.Configuration;

namespace HeadLamp
{
    [BepInPlugin("HeadLamp", "Head Lamp", PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class HeadLamp : BaseUnityPlugin
    {
        public const string PluginVersion = "1.5.0";

        private Harmony harmony = new Harmony("HeadLamp");

        public static GameObject fxHeadLampPrefab;
        public static GameObject fxHeadLampInstance;

        public static bool HeadLampSwitchedOn { get; internal set; }

        private void Awake()
        {
            Configs.SetupConfigs(Config);

            Assembly asm = Assembly.GetExecutingAssembly();
            // Single throws unless exactly one embedded resource name ends with "headlamp".
            string prefabResourceName = asm.GetManifestResourceNames().Single(str => str.EndsWith("headlamp"));
            Stream prefabBundleStream = asm.GetManifestResourceStream(prefabResourceName);

            AssetBundle prefabBundle;
            // The bundle reads from the stream, so the stream is disposed only after the prefab loads.
            using (prefabBundleStream)
            {
                prefabBundle = AssetBundle.LoadFromStream(prefabBundleStream);
                fxHeadLampPrefab = prefabBundle.LoadAsset<GameObject>("Assets/CustomAssets/Prefabs/vfx_headlamp.prefab");
            }

            // Unloading with false frees the bundle but keeps the already loaded prefab usable.
            prefabBundle.Unload(false);

            // Runs after the prefab is loaded because it adds a component to it. Instances created
            // later inherit this Light.
            ShapePrefab();

            SynchronizationManager.OnConfigurationSynchronized += ConfigurationSynchronized;
            // The patched Harmony instance replaces the one created in the field initializer, and
            // OnDestroy uses it to unpatch.
            harmony = Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), "HeadLamp");
        }

        private void OnDestroy()
        {
            SynchronizationManager.OnConfigurationSynchronized -= ConfigurationSynchronized;
            harmony?.UnpatchSelf();
            // Runs last so the patches can no longer re-add PlayerHeadLamp components after they
            // are torn down.
            PlayerHeadLamp.Shutdown();
        }

        /// <summary>
        /// Settings received from the server change entry values, so lamps are reapplied here as
        /// well.
        /// </summary>
        private static void ConfigurationSynchronized(object sender, ConfigurationSynchronizationEventArgs e)
        {
            PlayerHeadLamp.RefreshLights();
        }

        private void ShapePrefab()
        {
            Light lampLight = fxHeadLampPrefab.AddComponent<Light>();
            lampLight.type = LightType.Spot;

            UpdateLightProperties(fxHeadLampPrefab);
        }

        private static void ProcessInput(Player player)
        {
            // TakeInput is private on Player, so it is called through reflection each frame. Input
            // is ignored while it returns false or the player is dead.
            if (player.IsDead() || !(bool)player.GetType().GetMethod("TakeInput", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(player, null))
            {
                return;
            }

            // && binds tighter than ||. A plain key such as the default BackQuote fires on
            // GetKeyDown of its main key, and a combination like Shift + Q relies on IsDown.
            if (Configs.hotkey_trigger_lamp.Value.Modifiers.Count() == 0 && Input.GetKeyDown(Configs.hotkey_trigger_lamp.Value.MainKey) || Configs.hotkey_trigger_lamp.Value.IsDown())
            {
                TriggerHeadLamp(player);
            }
        }

        public static void TriggerHeadLamp(Player player)
        {
            ZNetView view = player.GetComponent<ZNetView>();

            // Only the owner of the ZNetView writes to its ZDO, so the toggle is skipped for any
            // player this client does not own.
            if (view == null || !view.IsValid() || !view.IsOwner() || player.IsDead())
            {
                return;
            }

            // The ZDO value is the source of truth: stored false (or missing) becomes true. The
            // local flag just mirrors what is written.
            HeadLampSwitchedOn = !view.GetZDO().GetBool(PlayerHeadLamp.EnabledKey, false);
            view.GetZDO().Set(PlayerHeadLamp.EnabledKey, HeadLampSwitchedOn);
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private class Player_Update_Patch
        {
            /// <summary>
            /// Runs for remote players too, so each of them gets a PlayerHeadLamp that follows
            /// their own ZDO flag.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance.GetComponent<PlayerHeadLamp>() == null)
                {
                    __instance.gameObject.AddComponent<PlayerHeadLamp>();
                }

                if (Player.m_localPlayer == __instance)
                {
                    ProcessInput(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private class Player_OnDeath_Patch
        {
            private static void Postfix(Player __instance)
            {
                if (Player.m_localPlayer == __instance)
                {
                    ZNetView view = __instance.GetComponent<ZNetView>();
                    if (view != null && view.IsValid() && view.IsOwner())
                    {
                        // Clearing the flag stops every client from drawing this player's lamp.
                        view.GetZDO().Set(PlayerHeadLamp.EnabledKey, false);
                    }

                    HeadLampSwitchedOn = false;
                    // Removes the local lamp immediately instead of waiting for
                    // PlayerHeadLamp.LateUpdate to notice the death.
                    DestroyLightSphere();
                }
            }
        }

        public static void UpdateLightProperties(GameObject headLamp)
        {
            if (headLamp != null)
            {
                Light light = headLamp.GetComponent<Light>();
                if (light != null)
                {
                    light.color = Configs.light_color.Value;
                    light.intensity = Configs.light_intensity.Value;
                    light.range = Configs.light_range.Value;
                    // Inner and outer cone angles are set equal, so the spot has no falloff band
                    // between them.
                    light.spotAngle = light.innerSpotAngle = Configs.light_spot_angle.Value;
                }
            }
        }

        public static void UpdateLightSphereProperties(GameObject headLamp)
        {
            if (headLamp != null)
            {
                // Values are scaled by 0.01 in the head bone's space: a look offset of 0.03 gives
                // x = -0.0003 and a height offset of 0.2 gives y = 0.002.
                headLamp.transform.localPosition = new Vector3(-Configs.light_sphere_look_offset.Value * 0.01f, Configs.light_sphere_height_offset.Value * 0.01f, 0.0f);
                headLamp.transform.localScale = Vector3.one * Configs.light_sphere_scale.Value * 0.01f;

                ParticleSystem[] particle_systems = headLamp.GetComponentsInChildren<ParticleSystem>();
                foreach (ParticleSystem ps in particle_systems)
                {
                    var psMain = ps.main;
                    // Particles copy the Light's colour, so UpdateLightProperties must run first,
                    // as ApplySettings does.
                    psMain.startColor = headLamp.GetComponent<Light>().color;
                }
            }
        }

        public static void DestroyLightSphere()
        {
            if (fxHeadLampInstance != null)
            {
                UnityEngine.Object.Destroy(fxHeadLampInstance);
                fxHeadLampInstance = null;
            }
        }
    }
}
