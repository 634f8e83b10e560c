/*
 * Polls hotkeys and does nothing while the mod is disabled or chat, the console or a text input
 * has focus. An open confirm dialog takes all input first. Next, an open roll window takes Escape
 * and the need, greed and pass keys. Otherwise, with the inventory visible, the share key or the
 * roll key acts on the chest being viewed. TryStart sends the chest's id, the item's grid position
 * and the item itself to the server as a Net.Req request. TryShare asks for confirmation first,
 * and SendShare then sends the chest id, a stack count and each item as a Net.Split request.
 */
using UnityEngine;

namespace Pelsavex.ChestLootRoll;

internal static class InputHook
{
    internal static void Tick()
    {
        if (!ModConfig.Enabled.Value) return;
        if (Chat.instance != null && Chat.instance.HasFocus()) return;
        if (Console.IsVisible() || TextInput.IsVisible()) return;

        // Returning here keeps these keys from also reaching the roll window or the chest actions.
        if (ConfirmDialog.IsOpen)
        {
            ConfirmDialog.Tick();
            return;
        }

        if (RollWindow.IsOpen)
        {
            // Escape does not return, so vote keys pressed in the same frame are still handled.
            if (Input.GetKeyDown(KeyCode.Escape)) RollClient.Escape();
            TryVoteKey(ModConfig.NeedKey.Value, RollServer.Need);
            TryVoteKey(ModConfig.GreedKey.Value, RollServer.Greed);
            TryVoteKey(ModConfig.PassKey.Value, RollServer.Pass);
            return;
        }

        // Chest actions only while a container inventory is open.
        if (!InventoryGui.IsVisible()) return;

        // KeyCode.None turns a binding off. Share returns, so if both keys share a frame the roll
        // key is ignored.
        if (ModConfig.ShareKey.Value != KeyCode.None && Input.GetKeyDown(ModConfig.ShareKey.Value))
        {
            TryShare();
            return;
        }

        if (ModConfig.StartRollKey.Value != KeyCode.None && Input.GetKeyDown(ModConfig.StartRollKey.Value))
            TryStart();
    }

    private static void TryStart()
    {
        Container chest = ChestUtil.CurrentChest();
        if (chest == null) { ChestUtil.Hint("Open a chest and hover an item."); return; }
        if (chest.m_wagon != null) { ChestUtil.Hint("You cannot roll on cart chests."); return; }
        if (!ModConfig.AllowPlayerChests.Value && ChestUtil.IsPlayerChest(chest))
        { ChestUtil.Hint("Player-placed chests cannot be rolled."); return; }

        ItemDrop.ItemData item = ChestUtil.HoveredChestItem();
        if (item == null) { ChestUtil.Hint("Hover an item in the chest."); return; }
        if (ModConfig.MagicItemsOnly.Value && !ItemCodec.IsMagic(item))
        { ChestUtil.Hint("Only magic items can be rolled."); return; }

        // Comes after the hints, so a chest with no valid network view is skipped without a
        // message.
        if (chest.m_nview == null || !chest.m_nview.IsValid()) return;

        // Package layout: chest id, grid x, grid y, then the item in ItemCodec.WriteItem order.
        ZPackage pkg = new ZPackage();
        Net.WriteId(pkg, chest.m_nview.GetZDO().m_uid);
        pkg.Write(item.m_gridPos.x);
        pkg.Write(item.m_gridPos.y);
        ItemCodec.WriteItem(pkg, item);
        RollServer.ToServer(Net.Req, pkg);
    }

    private static void TryShare()
    {
        Container chest = ChestUtil.CurrentChest();
        if (chest == null) { ChestUtil.Hint("Open a chest first."); return; }
        if (chest.m_wagon != null) { ChestUtil.Hint("You cannot share cart chests."); return; }
        if (!ModConfig.AllowPlayerChests.Value && ChestUtil.IsPlayerChest(chest))
        { ChestUtil.Hint("Player-placed chests cannot be shared this way."); return; }
        if (chest.m_nview == null || !chest.m_nview.IsValid()) return;

        Inventory inv = chest.GetInventory();
        if (inv == null) return;
        var items = inv.GetAllItems();
        if (items == null || items.Count == 0) { ChestUtil.Hint("The chest is empty."); return; }

        // Counts stacks, not single items.
        int n = items.Count;
        ConfirmDialog.Show(
            "This will split " + n + " stack" + (n == 1 ? "" : "s") +
            " among the party. Stacks are divided evenly; leftover singles go round-robin.\n\nContinue?",
            SendShare);
    }

    private static void SendShare()
    {
        // The chest is looked up again when Yes is chosen, since it may have been closed or
        // emptied while the dialog was open.
        Container chest = ChestUtil.CurrentChest();
        if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid())
        { ChestUtil.Hint("The chest is no longer open."); return; }

        Inventory inv = chest.GetInventory();
        if (inv == null) return;
        var items = inv.GetAllItems();
        if (items == null || items.Count == 0) { ChestUtil.Hint("The chest is empty."); return; }

        ZPackage pkg = new ZPackage();
        Net.WriteId(pkg, chest.m_nview.GetZDO().m_uid);
        pkg.Write(items.Count);
        // Each item goes in as its own byte array built by ToBytes, after the count written above.
        foreach (ItemDrop.ItemData it in items) pkg.Write(ItemCodec.ToBytes(it));
        RollServer.ToServer(Net.Split, pkg);
    }

    private static void TryVoteKey(KeyCode key, int choice)
    {
        if (key == KeyCode.None) return;
        if (Input.GetKeyDown(key)) RollClient.Vote(choice);
    }
}
