using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Headlamp;

/// <summary>
/// The menu's spawn, run on the host: a new lamp from the prefab at the player's position, spawned on the network.
/// It starts off and, with no battery yet, at full charge (HeadlampItem.Start).
/// </summary>
internal static class Runner
{
    internal static string Spawn(PlayerControllerB player)
    {
        GameObject lamp = Object.Instantiate(Registry.Prefab, player.transform.position, Quaternion.identity);
        lamp.GetComponent<NetworkObject>().Spawn();
        return "headlamp spawned at your feet";
    }
}
