// Stand-in for Jotunn: its plugin entry, the network-compatibility attribute, admin-only config attributes,
// and config sync from a server, which the host plays through SynchronizationManager.ApplyServerValues.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; } = enforceModOnClients;
        public VersionStrictness EnforceSameVersion { get; } = enforceSameVersion;
    }
}

namespace Jotunn.Entities
{
    public class ConfigurationManagerAttributes
    {
        // Only the server's value counts while connected.
        public bool IsAdminOnly;
    }
}

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs { }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // Host side: a server's values ("Section.Key" to the file's text) land on the admin-only entries, then the event is raised.
        public static void ApplyServerValues(ConfigFile config, IDictionary<string, string> values)
        {
            foreach (ConfigEntryBase entry in config.Values.ToArray())
                if (entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly)
                    && values.TryGetValue(entry.Definition.Section + "." + entry.Definition.Key, out string value))
                    entry.SetSerializedValue(value);
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs());
        }
    }
}
