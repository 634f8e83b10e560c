using System.Collections.Generic;
using UnityEngine;

namespace Pelsavex.ChestLootRoll
{
    // Server side of Share: divides a chest among the eligible players, with the same party and range rules as a roll.
    internal static class SplitLoot
    {
        // Request layout (InputHook.SendShare): chest ZDO id, stack count, then each stack as ItemCodec.ToBytes.
        internal static void OnRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!ModConfig.Enabled.Value) { RollServer.Tell(sender, "Loot rolls are disabled."); return; }

            ZDOID chest = Net.ReadId(pkg);
            int count = pkg.ReadInt();
            var stacks = new List<ItemDrop.ItemData>();
            for (int i = 0; i < count; i++)
            {
                ItemDrop.ItemData it = ItemCodec.ReadItem(new ZPackage(pkg.ReadByteArray()));
                if (it != null) stacks.Add(it);
            }

            bool solo = ModConfig.SoloTestMode.Value && RollServer.IsSoloServer();
            int partyId = PartyUtil.GetPartyIdForPeer(sender);
            bool noParty = partyId == 0 && !PartyUtil.MustBeInParty();
            if (!solo && partyId == 0 && !noParty)
            { RollServer.Tell(sender, "Join a party before splitting loot."); return; }

            Vector3 chestPos = PartyUtil.GetPos(sender);
            Container box = ChestUtil.Find(chest);
            if (box != null) chestPos = box.transform.position;

            List<long> eligible = solo
                ? new List<long> { sender }
                : PartyUtil.GetEligible(partyId, chestPos, ModConfig.RequireRange.Value, ModConfig.Range.Value);
            if (!eligible.Contains(sender))
            { RollServer.Tell(sender, noParty || ModConfig.RequireRange.Value
                    ? "You are too far from the chest." : "You are not in this party."); return; }

            // Stacks are divided evenly; leftover singles and whole non-stackables go to the next player in line,
            // and the line carries on across stacks.
            var shares = new Dictionary<long, List<ItemDrop.ItemData>>();
            foreach (long uid in eligible) shares[uid] = new List<ItemDrop.ItemData>();
            int n = eligible.Count, next = 0;
            foreach (ItemDrop.ItemData it in stacks)
            {
                if (it.m_shared.m_maxStackSize <= 1) { shares[eligible[next++ % n]].Add(it); continue; }
                if (it.m_stack / n > 0)
                    foreach (long uid in eligible) shares[uid].Add(Part(it, it.m_stack / n));
                for (int left = it.m_stack % n; left > 0; left--) shares[eligible[next++ % n]].Add(Part(it, 1));
            }

            // The sender's client empties the chest first, then each player gets a batch (kind 3).
            var clear = new ZPackage();
            clear.Write(6);
            Net.WriteId(clear, chest);
            PartyUtil.Send(sender, Net.Give, clear);
            foreach (long uid in eligible)
            {
                if (shares[uid].Count == 0) continue;
                var wire = new ZPackage();
                wire.Write(3);
                wire.Write(shares[uid].Count);
                foreach (ItemDrop.ItemData it in shares[uid]) wire.Write(ItemCodec.ToBytes(it));
                PartyUtil.Send(uid, Net.Give, wire);
            }
        }

        private static ItemDrop.ItemData Part(ItemDrop.ItemData stack, int amount)
        {
            ItemDrop.ItemData part = stack.Clone();
            part.m_stack = amount;
            return part;
        }
    }
}
