/*
 * Client side of a loot roll: it applies server messages that open or close the vote window, lock
 * one chest cell, and move items into the player's bags or back into chests. The lock is one chest
 * id plus one grid cell, and IsLocked reports whether a given item sits in that cell. SkipLock is
 * raised inside try/finally around this client's own inventory edits so that IsLocked returns
 * false while they run. Give messages start with an int kind that selects one action, and Vote and
 * Escape send the local player's choice back to the server.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pelsavex.ChestLootRoll
{
    internal static class RollClient
    {
        /// <summary>
        /// This flag is true only inside the try/finally blocks below, so it is reset even when an
        /// inventory call throws.
        /// </summary>
        internal static bool SkipLock;
        private static bool _locked;
        private static ZDOID _lockChest = ZDOID.None;
        /// <summary>
        /// When unlocked, these hold -1 and ZDOID.None.
        /// </summary>
        private static int _lockX = -1, _lockY = -1;

        internal static string CurrentRollId;
        internal static bool Voted;
        internal static bool IsStarter;

        /// <summary>
        /// The fields are read in a fixed order: bool, chest id, x, y. An unlock message clears the
        /// stored chest and cell whatever values it carried.
        /// </summary>
        internal static void OnLock(ZPackage pkg)
        {
            _locked = pkg.ReadBool();
            _lockChest = Net.ReadId(pkg);
            _lockX = pkg.ReadInt();
            _lockY = pkg.ReadInt();
            if (!_locked) { _lockChest = ZDOID.None; _lockX = -1; _lockY = -1; }
        }

        /// <summary>
        /// The result is true only while locked, when the item's inventory is the locked chest's
        /// inventory and its grid position matches. For example, with the lock at (3,1), an item at
        /// (3,1) in that chest is locked, but the same cell in another container or an unloaded
        /// chest is not.
        /// </summary>
        internal static bool IsLocked(Inventory inventory, ItemDrop.ItemData item)
        {
            if (SkipLock || !_locked || item == null || inventory == null) return false;
            Container c = ChestUtil.Find(_lockChest);
            if (c == null || c.GetInventory() != inventory) return false;
            return item.m_gridPos.x == _lockX && item.m_gridPos.y == _lockY;
        }

        /// <summary>
        /// The read order is roll id, starter name, starter uid, display text, time left, then the
        /// item as a nested byte array. Voted resets for each new roll, and a starter uid of 0
        /// never makes this client the starter.
        /// </summary>
        internal static void OnOpen(ZPackage pkg)
        {
            CurrentRollId = pkg.ReadString();
            string starterName = pkg.ReadString();
            long starterUid = pkg.ReadLong();
            string display = pkg.ReadString();
            float timeLeft = pkg.ReadSingle();
            ItemDrop.ItemData item = ItemCodec.ReadItem(new ZPackage(pkg.ReadByteArray()));
            Voted = false;
            IsStarter = starterUid != 0 && starterUid == ZNet.GetUID();
            RollWindow.Show(CurrentRollId, starterName, display, item, timeLeft);
        }

        internal static void OnClose(ZPackage pkg)
        {
            string id = pkg.ReadString();
            // A close for any roll other than the current one is ignored, so an old close cannot
            // hide a newer window.
            if (id != CurrentRollId) return;
            CurrentRollId = null;
            Voted = false;
            IsStarter = false;
            RollWindow.Hide();
        }

        internal static void OnGive(ZPackage pkg)
        {
            // The kinds are 2 to confirm a removal, 0 to give one item, 1 to return an item to a
            // chest, 3 to give a batch, and 6 to clear a chest. Any other value does nothing.
            int kind = pkg.ReadInt();
            if (kind == 2) { ConfirmRemove(pkg); return; }
            if (kind == 0) { GiveToLocal(ItemCodec.ReadItem(new ZPackage(pkg.ReadByteArray()))); return; }
            if (kind == 1) { ZDOID chest = Net.ReadId(pkg); ItemDrop.ItemData it = ItemCodec.ReadItem(new ZPackage(pkg.ReadByteArray())); ReturnToChest(chest, it); return; }
            if (kind == 3)
            {
                // Items that fail to decode are skipped. Items that do not fit are gathered and
                // placed together in one overflow chest.
                int n = pkg.ReadInt();
                var overflow = new List<ItemDrop.ItemData>();
                for (int i = 0; i < n; i++)
                {
                    ItemDrop.ItemData it = ItemCodec.ReadItem(new ZPackage(pkg.ReadByteArray()));
                    if (it == null) continue;
                    if (!TryGive(it)) overflow.Add(it);
                }
                if (overflow.Count > 0) SpawnOverflowChest(overflow);
                return;
            }
            if (kind == 6) { ClearChest(Net.ReadId(pkg)); return; }
        }

        /// <summary>
        /// The item is removed only if the item now at (x, y) matches the expected one. A reply
        /// carrying the roll id and the ok flag is always sent, with ok false when the chest, cell
        /// or item does not match.
        /// </summary>
        private static void ConfirmRemove(ZPackage pkg)
        {
            string id = pkg.ReadString();
            ZDOID chestId = Net.ReadId(pkg);
            int x = pkg.ReadInt(), y = pkg.ReadInt();
            ItemDrop.ItemData expected = ItemCodec.ReadItem(new ZPackage(pkg.ReadByteArray()));
            Container c = ChestUtil.Find(chestId);
            bool ok = false;
            if (c != null && expected != null)
            {
                Inventory inv = c.GetInventory();
                ItemDrop.ItemData at = inv != null ? inv.GetItemAt(x, y) : null;
                if (ItemCodec.SameItem(at, expected))
                {
                    // This removal targets the locked cell itself, so the lock has to be bypassed
                    // for it.
                    SkipLock = true;
                    try { inv.RemoveItem(at); ok = true; } finally { SkipLock = false; }
                }
            }
            var reply = new ZPackage();
            reply.Write(id); reply.Write(ok);
            RollServer.ToServer(Net.Removed, reply);
        }

        private static void GiveToLocal(ItemDrop.ItemData item)
        {
            if (item == null || Player.m_localPlayer == null) return;
            // When the bags are full, the item is dropped one metre above the local player.
            if (!TryGive(item)) ItemDrop.DropItem(item, item.m_stack, Player.m_localPlayer.transform.position + Vector3.up, Quaternion.identity);
        }

        private static bool TryGive(ItemDrop.ItemData item)
        {
            // This returns the result of AddItem, or false when there is no local player.
            if (item == null || Player.m_localPlayer == null) return false;
            SkipLock = true;
            try { return Player.m_localPlayer.GetInventory().AddItem(item); }
            finally { SkipLock = false; }
        }

        private static void ClearChest(ZDOID chestId)
        {
            Container c = ChestUtil.Find(chestId);
            if (c == null || c.GetInventory() == null) return;
            SkipLock = true;
            try
            {
                // The item list is copied first, because removing from the live list while looping
                // over it would change it during enumeration.
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(c.GetInventory().GetAllItems()))
                    c.GetInventory().RemoveItem(it);
                c.GetInventory().Changed();
            }
            finally { SkipLock = false; }
        }

        private static void SpawnOverflowChest(List<ItemDrop.ItemData> items)
        {
            if (items == null || items.Count == 0 || Player.m_localPlayer == null || ZNetScene.instance == null) return;
            // The wood chest prefab is tried first, then the other name. If neither exists, every
            // item is dropped above the player.
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            if (prefab == null) prefab = ZNetScene.instance.GetPrefab("piece_chest");
            if (prefab == null)
            {
                foreach (ItemDrop.ItemData it in items)
                    ItemDrop.DropItem(it, it.m_stack, Player.m_localPlayer.transform.position + Vector3.up, Quaternion.identity);
                return;
            }

            // The chest is placed 1.4 m in front of the player. Any item that does not fit is
            // dropped above the chest.
            Vector3 pos = Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 1.4f;
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            Container cont = go.GetComponent<Container>();
            if (cont == null || cont.GetInventory() == null) return;

            foreach (ItemDrop.ItemData it in items)
            {
                if (!cont.GetInventory().AddItem(it))
                    ItemDrop.DropItem(it, it.m_stack, pos + Vector3.up, Quaternion.identity);
            }
            cont.GetInventory().Changed();
            ChestUtil.Hint("Your bags were full. Extra loot is in a chest at your feet.");
        }

        /// <summary>
        /// If the chest is not loaded here or will not take the item, the item is dropped at the
        /// local player instead.
        /// </summary>
        private static void ReturnToChest(ZDOID chestId, ItemDrop.ItemData item)
        {
            if (item == null) return;
            Container c = ChestUtil.Find(chestId);
            SkipLock = true;
            try
            {
                if (c != null && c.GetInventory() != null && c.GetInventory().AddItem(item)) return;
                if (Player.m_localPlayer != null) ItemDrop.DropItem(item, item.m_stack, Player.m_localPlayer.transform.position + Vector3.up, Quaternion.identity);
            }
            finally { SkipLock = false; }
        }

        internal static void Vote(int choice)
        {
            // Only one vote is allowed per roll. Voted is set before sending so that repeated
            // presses send once, and it resets on the next OnOpen.
            if (string.IsNullOrEmpty(CurrentRollId) || Voted) return;
            Voted = true;
            var pkg = new ZPackage(); pkg.Write(CurrentRollId); pkg.Write(choice);
            RollServer.ToServer(Net.Vote, pkg);
            RollWindow.MarkVoted();
        }

        /// <summary>
        /// The starter cancels the whole roll. Anyone else votes Pass instead of cancelling.
        /// </summary>
        internal static void Escape()
        {
            // This does nothing unless the window is open and a roll is active.
            if (!RollWindow.IsOpen || string.IsNullOrEmpty(CurrentRollId)) return;
            if (IsStarter)
            {
                var p = new ZPackage(); p.Write(CurrentRollId);
                RollServer.ToServer(Net.Cancel, p);
            }
            else Vote(RollServer.Pass);
        }
    }
}
