/*
 * Binds the mod's BepInEx settings in three sections (General, Light, Light Sphere) and stores
 * each entry in a static field that the lamp code reads whenever it builds or refreshes a light.
 * Every key goes through GenerateConfigKey, so the stored names are title-cased phrases rather
 * than the snake_case identifiers. Once binding finishes, any change to any entry makes
 * PlayerHeadLamp.RefreshLights reapply colour, intensity, range, angle and sphere placement to
 * every live lamp. The sync entry must be bound before the Light entries, because IsAdminOnly
 * reads its value.
 */
using BepInEx.Configuration;
using Jotunn.Entities;
using System;
using System.Globalization;
using UnityEngine;

namespace HeadLamp
{
    public static class Configs
    {
        public static ConfigEntry<bool> enable_debug_logs;
        public static ConfigEntry<bool> enable_settings_sync_with_server;
        public static ConfigEntry<KeyboardShortcut> hotkey_trigger_lamp;

        public static ConfigEntry<Color> light_color;
        public static ConfigEntry<float> light_intensity;
        public static ConfigEntry<float> light_range;
        public static ConfigEntry<float> light_spot_angle;
        public static ConfigEntry<float> light_sphere_height_offset;
        public static ConfigEntry<float> light_sphere_look_offset;
        public static ConfigEntry<float> light_sphere_scale;

        public static void SetupConfigs(ConfigFile config)
        {
            // This attribute object is attached only to the sync setting itself, so that entry is
            // admin-only regardless of its own value.
            ConfigurationManagerAttributes isAdminOnly = new ConfigurationManagerAttributes
            {
                IsAdminOnly = true
            };

            enable_debug_logs = config.Bind("General", GenerateConfigKey("enable_debug_logs"), false, "Enables debug logs.");
            enable_settings_sync_with_server = config.Bind(
                "General",
                GenerateConfigKey("enable_settings_sync_with_server"),
                true,
                new ConfigDescription("Locks the settings (apart from the hotkey) on the server side (if hosting a server), so that every player's settings are synchronized with the server.", null, isAdminOnly)
            );
            // KeyboardShortcut stores a main key plus optional modifiers, so "Shift + Q" parses
            // into main key Q with modifier Shift.
            hotkey_trigger_lamp = config.Bind("General", GenerateConfigKey("hotkey_trigger_lamp"), new KeyboardShortcut(KeyCode.BackQuote), "Hotkey for switching the head lamp on and off. Examples: Mouse 0, Mouse 1, Q, C, Shift + Q, Shift + C");

            // IsAdminOnly() is evaluated once here at bind time, so toggling the sync setting
            // later does not change the attributes already attached to these entries.
            light_color = config.Bind("Light", GenerateConfigKey("light_color"), Color.white, new ConfigDescription("Color of the head lamp.", null, IsAdminOnly()));
            // AcceptableValueRange gives the accepted bounds, here 0.1 to 10 for intensity, with 2
            // as the default.
            light_intensity = config.Bind("Light", GenerateConfigKey("light_intensity"), 2.0f, new ConfigDescription("Intensity of the head lamp.", new AcceptableValueRange<float>(0.1f, 10.0f), IsAdminOnly()));
            light_range = config.Bind("Light", GenerateConfigKey("light_range"), 30.0f, new ConfigDescription("Range of the head lamp.", new AcceptableValueRange<float>(5.0f, 100.0f), IsAdminOnly()));
            light_spot_angle = config.Bind("Light", GenerateConfigKey("light_spot_angle"), 90.0f, new ConfigDescription("Spot angle of the head lamp.", new AcceptableValueRange<float>(30.0f, 150.0f), IsAdminOnly()));

            // The Light Sphere entries get no admin attributes at all. Their values are multiplied
            // by 0.01 when applied, so a height offset of 0.2 becomes 0.002 local units.
            light_sphere_height_offset = config.Bind("Light Sphere", GenerateConfigKey("light_sphere_height_offset"), 0.2f, new ConfigDescription("Height offset of the light sphere. The higher the value, the higher up it will be above the player's head.", new AcceptableValueRange<float>(0.0f, 1.0f)));
            light_sphere_look_offset = config.Bind("Light Sphere", GenerateConfigKey("light_sphere_look_offset"), 0.03f, new ConfigDescription("Look offset of the light sphere. The higher the value, the further forward it will be placed.", new AcceptableValueRange<float>(0.0f, 1.0f)));
            light_sphere_scale = config.Bind("Light Sphere", GenerateConfigKey("light_sphere_scale"), 0.25f, new ConfigDescription("Scale of the light sphere.", new AcceptableValueRange<float>(0.0f, 1.0f)));

            // Subscribed last so that none of the Bind calls above trigger a refresh before every
            // field has been assigned.
            config.SettingChanged += Config_SettingChanged;
        }

        /// <summary>
        /// Fires for every entry, including the hotkey and debug flag, and always refreshes all
        /// lamps rather than only the one setting that changed.
        /// </summary>
        private static void Config_SettingChanged(object sender, SettingChangedEventArgs e)
        {
            PlayerHeadLamp.RefreshLights();
        }

        public static string GenerateConfigKey(string key)
        {
            return GenerateConfigKey(key, null);
        }

        public static string GenerateConfigKey(string key, string unit)
        {
            // Underscores become spaces, the text is lower-cased, and then the current culture's
            // title-casing is applied: "light_spot_angle" becomes "Light Spot Angle".
            key = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(key.Replace('_', ' ').ToLower());

            if (unit != null)
            {
                // With unit "m", "light_range" would become "Light Range (m)". A null unit adds no
                // suffix.
                key += string.Format(" ({0})", unit);
            }

            return key;
        }

        /// <summary>
        /// Returns null when sync is off, so the description carries no attributes. Throws if
        /// called before enable_settings_sync_with_server is bound.
        /// </summary>
        private static ConfigurationManagerAttributes IsAdminOnly()
        {
            if (!enable_settings_sync_with_server.Value)
            {
                return null;
            }

            return new ConfigurationManagerAttributes
            {
                IsAdminOnly = true
            };
        }
    }
}
