using ReservedItemSlotCore.Data;

namespace Headlamp;

/// <summary>
/// The headlamp's own reserved slot, holding it holstered on the head bone (spine.004). Priority and fit are read
/// once, at load.
/// </summary>
internal static class Slot
{
    internal static ReservedItemSlotData Data;
    internal static ReservedItemData Item;

    internal static void Register()
    {
        // A purchase price of 0 makes the slot free, so every player has it from the start.
        Data = ReservedItemSlotData.CreateReservedItemSlotData("Headlamp", Plugin.SlotPriority.Value, 0);
        Item = Data.AddItemToReservedItemSlot(new ReservedItemData(Registry.Item.itemName, PlayerBone.Head,
            Plugin.HolsterPosition.Value, Plugin.HolsterRotation.Value));
    }
}
