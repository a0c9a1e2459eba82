// Stand-in for the Mod Menu's API, written from the Headlamp plugin's calls alone: each tab's rows in order,
// which the host can list, ask why one is unavailable, and use.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Unity.Netcode;

namespace ModMenu
{
    [BepInPlugin("zenlebex.lethalcompany.modmenu", "Mod Menu", "1.0.0")]
    public class ModMenuPlugin : BaseUnityPlugin { }

    public class Row
    {
        public string Kind, Label, Note;
        public bool HostOnly, Flag;
        public ConfigEntryBase Entry;
        internal Func<string> click, unavailable;
        internal Func<bool> read;
        internal Func<bool, string> flip;

        public bool? On => read?.Invoke();

        // Why the row can't be used now, or null; a host-only row is unavailable on a client.
        public string Unavailable() => HostOnly && NetworkManager.Singleton?.IsServer != true ? "host only" : unavailable?.Invoke();

        // Clicks a button or flips a toggle: the row's answer, or why it is unavailable.
        public string Use() => Unavailable() ?? (click != null ? click() : flip(!read()));
    }

    public static class MenuApi
    {
        private static readonly Dictionary<string, List<Row>> Tabs = new();

        // Host side: a tab's rows in order.
        public static List<Row> Rows(string tab) => Tabs.TryGetValue(tab, out List<Row> rows) ? rows : Tabs[tab] = new();

        public static void Button(string tab, string label, Func<string> onClick, bool hostOnly, bool flag, Func<string> unavailable, string note) =>
            Rows(tab).Add(new Row { Kind = "Button", Label = label, click = onClick, HostOnly = hostOnly, Flag = flag, unavailable = unavailable, Note = note });

        public static void Toggle(string tab, string label, Func<bool> get, Func<bool, string> set, bool hostOnly, bool flag, Func<string> unavailable, string note) =>
            Rows(tab).Add(new Row { Kind = "Toggle", Label = label, read = get, flip = set, HostOnly = hostOnly, Flag = flag, unavailable = unavailable, Note = note });

        // Setting rows go inside Tuning.
        public static void Tuning(Action settings) => settings();

        public static void Setting(string tab, ConfigEntryBase entry, string label, bool flag, string note) =>
            Rows(tab).Add(new Row { Kind = "Setting", Entry = entry ?? throw new ArgumentNullException(nameof(entry)), Label = label, Flag = flag, Note = note });
    }
}
