using UnityEngine;

namespace Pelsavex.ChestLootRoll;

internal static class ChestUtil
{
    /// <summary>
    /// ZDO key for the boss-loot mark; chests without it read the default 0.
    /// </summary>
    private const int BossLootMarkerHash = 186620331;
    private const int BossLootMarkBoss = 1;           // mark value: real boss reward

    // The container the player is currently viewing (drawn even when empty / not looted).
    internal static Container CurrentChest()
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui == null) return null;
        return gui.m_currentContainer;
    }

    // The item the cursor is over in the open chest grid, or null.
    internal static ItemDrop.ItemData HoveredChestItem()
    {
        Container chest = CurrentChest();
        if (chest == null) return null;
        InventoryGui gui = InventoryGui.instance;
        if (gui == null || gui.m_containerGrid == null) return null;

        InventoryElement hover = gui.m_containerGrid.GetHoveredElement();
        if (hover == null) return null;
        Vector2i pos = gui.m_containerGrid.GetElementPos(hover);
        Inventory inv = chest.GetInventory();
        if (inv == null) return null;
        // Null when the hovered slot is empty.
        return inv.GetItemAt(pos.x, pos.y);
    }

    // True for wagons and for chests a player placed. Boss loot chests never count
    // as player chests, even if their piece reports being placed.
    internal static bool IsPlayerChest(Container container)
    {
        if (container == null) return false;
        // Wagons are tested first, so a cart always counts as a player chest.
        if (container.m_wagon != null) return true;
        if (IsBossLootChest(container)) return false;
        Piece piece = container.GetComponent<Piece>();
        return piece != null && piece.IsPlacedByPlayer();
    }

    // Boss reward chests carry a hidden marker int in their ZDO.
    internal static bool IsBossLootChest(Container container)
    {
        if (container == null || container.m_nview == null || !container.m_nview.IsValid()) return false;
        ZDO zdo = container.m_nview.GetZDO();
        // Only the exact mark value 1 counts; any other stored value is not a boss chest.
        return zdo != null && zdo.GetInt(BossLootMarkerHash, 0) == BossLootMarkBoss;
    }

    internal static Container Find(ZDOID id)
    {
        if (ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(id);
        // Null when the scene is not ready or no instance with this id is found.
        return go != null ? go.GetComponent<Container>() : null;
    }

    internal static void Hint(string text)
    {
        // Does nothing when there is no local player.
        if (Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
    }
}
