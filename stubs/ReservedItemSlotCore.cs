// Stand-in for ReservedItemSlotCore: its plugin entry, reserved slots and the items they take, and each player's
// reserved items, with the host's calls for picking an item up into its slot and selecting it into the hand.
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using ReservedItemSlotCore.Data;
using UnityEngine;

namespace ReservedItemSlotCore
{
    [BepInPlugin("FlipMods.ReservedItemSlotCore", "ReservedItemSlotCore", "2.0.0")]
    public class ReservedItemSlotCorePlugin : BaseUnityPlugin { }

    public static class SessionManager
    {
        // Free slots are unlocked from the start.
        public static List<ReservedItemSlotData> unlockedReservedItemSlots { get; } = new();

        public static bool TryGetUnlockedItemSlotData(string itemSlotName, out ReservedItemSlotData itemSlotData) =>
            (itemSlotData = unlockedReservedItemSlots.Find(s => s.slotName == itemSlotName)) != null;
    }
}

namespace ReservedItemSlotCore.Data
{
    // Head is spine.004 in the player's rig.
    public enum PlayerBone { None, Head }

    public class ReservedItemData(string itemName, PlayerBone holsteredParentBone = PlayerBone.None, Vector3 holsteredPositionOffset = default, Vector3 holsteredRotationOffset = default)
    {
        public string itemName = itemName;
        public PlayerBone holsteredParentBone = holsteredParentBone;
        public Vector3 holsteredPositionOffset = holsteredPositionOffset, holsteredRotationOffset = holsteredRotationOffset;
    }

    public class ReservedItemSlotData
    {
        public string slotName;
        public int slotPriority, purchasePrice;
        public Dictionary<string, ReservedItemData> reservedItemData { get; } = new();

        public static ReservedItemSlotData CreateReservedItemSlotData(string slotName, int slotPriority = 20, int purchasePrice = 200)
        {
            var slot = new ReservedItemSlotData { slotName = slotName, slotPriority = slotPriority, purchasePrice = purchasePrice };
            if (purchasePrice <= 0) ReservedItemSlotCore.SessionManager.unlockedReservedItemSlots.Add(slot);
            return slot;
        }

        public ReservedItemData AddItemToReservedItemSlot(ReservedItemData itemData) => reservedItemData[itemData.itemName] = itemData;
    }

    public class ReservedPlayerData
    {
        public static Dictionary<PlayerControllerB, ReservedPlayerData> allPlayerData { get; } = new();
        private readonly Dictionary<ReservedItemSlotData, GrabbableObject> _items = new();
        public readonly PlayerControllerB playerController;
        public GrabbableObject currentlySelectedItem;

        public ReservedPlayerData(PlayerControllerB player) => allPlayerData[playerController = player] = this;

        public bool IsItemInReservedItemSlot(GrabbableObject item) => _items.ContainsValue(item);
        public GrabbableObject GetReservedItem(ReservedItemSlotData slot) => _items.GetValueOrDefault(slot);

        // Host side: the item goes into its free unlocked slot, held by the player and pocketed (its meshes hidden).
        public bool PickUp(GrabbableObject item)
        {
            var slot = ReservedItemSlotCore.SessionManager.unlockedReservedItemSlots.Find(s => s.reservedItemData.ContainsKey(item.itemProperties.itemName) && GetReservedItem(s) == null);
            if (slot == null) return false;
            _items[slot] = item;
            item.playerHeldBy = playerController;
            item.parentObject = StartOfRound.Instance.localPlayerController == playerController ? playerController.localItemHolder : playerController.serverItemHolder;
            item.EnableItemMeshes(false);
            return true;
        }

        // Host side: takes a reserved item into the hand (null: puts the selected one back, pocketed).
        public void Select(GrabbableObject item)
        {
            currentlySelectedItem?.EnableItemMeshes(false);
            playerController.currentlyHeldObjectServer = currentlySelectedItem = item;
            item?.EnableItemMeshes(true);
        }
    }
}
