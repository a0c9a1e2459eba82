/*
 * Shares the host's store price and battery minutes, and which headlamps are lit, with every other
 * client through two named custom messages. A Harmony postfix on StartOfRound.Start calls
 * Register. On the host it listens for requests. On a client it listens for the reply and then
 * sends a request. The host answers only the client that asked: it writes price, minutes, a count
 * and that many network object ids, which OnConfig reads back in the same order. A prefix on
 * StartOfRound.OnDestroy unregisters both names, so the next round registers again.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;

namespace Headlamp;

/// <summary>
/// The host is the configuration authority: every non-host client asks the host for the
/// store settings on join, and the host answers with them and the lamps that are lit.
/// </summary>
internal static class Net
{
    private const string MsgConfigRequest = "zenlebex.headlamp.cfgreq";
    private const string MsgConfig = "zenlebex.headlamp.cfg";
    private static readonly string[] All = { MsgConfigRequest, MsgConfig };
    /// <summary>
    /// Set once handlers are in place, so repeated Register calls do nothing until Unregister
    /// clears it.
    /// </summary>
    private static bool _registered;

    public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

    public static void Register()
    {
        var mgr = NetworkManager.Singleton;
        // Leaves the flag unset when the manager isn't ready, so a later call can still register.
        if (_registered || mgr == null || mgr.CustomMessagingManager == null) return;
        var cm = mgr.CustomMessagingManager;
        if (mgr.IsServer)
            cm.RegisterNamedMessageHandler(MsgConfigRequest, (ulong sender, FastBufferReader _) => SendConfig(sender));
        else
        {
            // The reply handler is registered before the request goes out, so the host's answer
            // always has a receiver.
            cm.RegisterNamedMessageHandler(MsgConfig, OnConfig);
            // Target 0 is the server's client id in Netcode for GameObjects; a null writer sends
            // an empty body.
            Send(MsgConfigRequest, 0, null);
        }
        _registered = true;
    }

    public static void Unregister()
    {
        var cm = NetworkManager.Singleton != null ? NetworkManager.Singleton.CustomMessagingManager : null;
        if (cm != null)
            foreach (string n in All)
            {
                // Both names are tried on either side, though each side registered only one; any
                // exception is ignored so the loop goes on.
                try { cm.UnregisterNamedMessageHandler(n); }
                catch (Exception) { }
            }
        _registered = false;
    }

    private static void SendConfig(ulong client)
    {
        // Ids are gathered now and written inside the callback; only lamps that are spawned and in
        // use count.
        var lit = new List<ulong>();
        foreach (var it in HeadlampItem.All)
            if (it != null && it.isBeingUsed && it.IsSpawned) lit.Add(it.NetworkObjectId);
        Send(MsgConfig, client, w =>
        {
            int price = Plugin.Price.Value;
            w.WriteValueSafe(ref price);
            float mins = Plugin.BatteryMinutes.Value;
            w.WriteValueSafe(ref mins);
            int count = lit.Count;
            w.WriteValueSafe(ref count);
            foreach (ulong id in lit)
            {
                ulong v = id;
                w.WriteValueSafe(ref v);
            }
        });
    }

    private static void OnConfig(ulong sender, FastBufferReader r)
    {
        // Reads must match SendConfig's write order exactly: int, float, int, then count ulongs.
        r.ReadValueSafe(out int price);
        r.ReadValueSafe(out float mins);
        r.ReadValueSafe(out int count);
        Registry.ApplyHostSettings(price, mins);
        var mgr = NetworkManager.Singleton;
        for (int i = 0; i < count; i++)
        {
            r.ReadValueSafe(out ulong id);
            // Each id is read before the lookup, so an object not spawned here is skipped without
            // misaligning the following reads.
            if (mgr != null && mgr.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no)
                && no.GetComponent<HeadlampItem>() is { } lamp)
            {
                lamp.isBeingUsed = true;
                lamp.SetLit(true, false);
            }
        }
        Plugin.Log.LogInfo($"Headlamp: host settings: price {price}, {mins:F1} min battery; {count} lit.");
    }

    private static void Send(string name, ulong to, Action<FastBufferWriter> write)
    {
        var mgr = NetworkManager.Singleton;
        if (mgr == null || mgr.CustomMessagingManager == null) return;
        // Starts at 256 bytes and may grow to 8192; with the 12-byte header and 8 bytes per id
        // that fits up to 1022 lit lamps.
        using var w = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, 8192);
        write?.Invoke(w);
        mgr.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced);
    }
}

[HarmonyPatch]
internal static class NetPatches
{
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void StartOfRoundStart()
    {
        Net.Register();
        // The host never receives a config message, so it applies its own settings here.
        if (Net.IsHost) Registry.ApplyHostSettings(Plugin.Price.Value, Plugin.BatteryMinutes.Value);
    }

    [HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
    [HarmonyPrefix]
    private static void StartOfRoundDestroy() => Net.Unregister();
}
