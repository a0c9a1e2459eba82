using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace Headlamp;

/// <summary>
/// Keeps a worn lamp on its wearer's head bone (spine.004) at the holster fit registered with the slot, and shown,
/// though the game hides items that are not in hand. It runs before GrabbableObject.LateUpdate, which places an item
/// at its parentObject: a worn lamp has none, and gets the game's item holder back once it is no longer worn.
/// </summary>
internal static class WornFix
{
    private static readonly Dictionary<PlayerControllerB, Transform> Heads = new Dictionary<PlayerControllerB, Transform>();

    internal static void Apply(HeadlampItem lamp)
    {
        PlayerControllerB p = lamp.playerHeldBy;
        if (p == null) return;
        if (!lamp.IsWorn)
        {
            if (lamp.parentObject == null)
                lamp.parentObject = StartOfRound.Instance != null && StartOfRound.Instance.localPlayerController == p ? p.localItemHolder : p.serverItemHolder;
            return;
        }
        if (!Heads.TryGetValue(p, out Transform head) || head == null)
            Heads[p] = head = p.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "spine.004");
        if (head == null) return;
        lamp.parentObject = null;
        lamp.transform.SetPositionAndRotation(head.position + head.rotation * Slot.Item.holsteredPositionOffset,
            head.rotation * Quaternion.Euler(Slot.Item.holsteredRotationOffset));
        // MeshShown is the cheap check; the meshes are switched only when the game has hidden them.
        if (!lamp.MeshShown) lamp.EnableItemMeshes(true);
    }
}
