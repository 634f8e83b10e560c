using HarmonyLib;

namespace Pelsavex.ChestLootRoll;

// While a roll runs, the rolled slot of that chest can't be emptied. RollClient.SkipLock lets the plugin's own moves
// through.
[HarmonyPatch(typeof(Inventory), "RemoveItem", new[] { typeof(ItemDrop.ItemData) })]
internal static class SlotLockPatch
{
    /// <summary>
    /// Returning false skips Inventory.RemoveItem, which then reports that nothing was removed.
    /// </summary>
    static bool Prefix(Inventory __instance, ItemDrop.ItemData item)
    {
        return !RollClient.IsLocked(__instance, item);
    }
}
