/*
 * Runs loot rolls on the server for one chest item at a time. A request is checked against party,
 * range and player-count rules, the chest slot is locked on every client, and the initiator is
 * asked to take the item out. Once the initiator confirms the removal, voting opens for the
 * eligible players, and the server rolls each non-pass number itself. When everyone has voted, or
 * Tick finds the deadline passed, Resolve picks a winner and gives them the item, or hands it back
 * to the initiator for the chest. All state lives in the single _active roll, which is cleared
 * before any award or release, so later messages for that roll id are ignored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pelsavex.ChestLootRoll
{
    // Server arbitration: tie-break rolling, pass timeout, award + chat mirror.
    internal static class RollServer
    {
        /// <summary>
        /// Resolve depends on the order Pass &lt; Greed &lt; Need: it takes the largest choice
        /// value as the top choice, and only Greed or higher can win.
        /// </summary>
        internal const int Pass = 1, Greed = 2, Need = 3;
        /// <summary>
        /// Holds the state of one roll, from the request until its resolution or cancellation.
        /// </summary>
        private class Roll
        {
            public string Id;
            public long Initiator;
            public int PartyId;                 // 0 = no party
            public ZDOID Chest;
            public int X, Y;
            public Vector3 ChestPos;
            public byte[] ItemPayload;          // re-gives the item if nobody takes it
            public string Display;
            /// <summary>
            /// Fixed when the roll is requested. Its order decides the order in which tied players
            /// are collected and re-rolled in Resolve.
            /// </summary>
            public List<long> Eligible = new List<long>();
            public readonly Dictionary<long, int> Choice = new Dictionary<long, int>();
            /// <summary>
            /// Keyed by peer uid like Choice. A pass, whether voted or given on timeout, is stored
            /// as 0.
            /// </summary>
            public readonly Dictionary<long, int> Number = new Dictionary<long, int>();
            /// <summary>
            /// Set first to cover the wait for the removal report, then reset when voting opens.
            /// </summary>
            public float Deadline;
            /// <summary>
            /// Stays false until the initiator confirms the removal. OnVote ignores every vote
            /// while it is false.
            /// </summary>
            public bool Open;
        }

        /// <summary>
        /// Only one roll can run on the server at a time; null means none is running.
        /// </summary>
        private static Roll _active;

        // ---------------- incoming

        internal static void OnRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!ModConfig.Enabled.Value) { Tell(sender, "Loot rolls are disabled."); return; }
            if (_active != null) { Tell(sender, "A loot roll is already running."); return; }

            // The fields must be read in the order the client wrote them: chest id, slot x, slot
            // y, then the item.
            ZDOID chest = Net.ReadId(pkg);
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            // The position is taken before ReadItem so that SliceFrom can later copy the item's
            // raw bytes unchanged.
            int dataStart = pkg.GetPos();
            ItemDrop.ItemData live = ItemCodec.ReadItem(pkg);
            if (live == null) { Tell(sender, "Could not read that item."); return; }

            // Solo test mode applies only when no peer is ready. The sender is then the only
            // eligible player, and both the party check and the leader check are skipped.
            bool solo = ModConfig.SoloTestMode.Value && IsSoloServer();
            int partyId = PartyUtil.GetPartyIdForPeer(sender);
            bool mustParty = PartyUtil.MustBeInParty();
            // No party: only valid when a party isn't required, and range gates the group.
            bool noParty = partyId == 0 && !mustParty;
            if (!solo && partyId == 0 && mustParty)
            { Tell(sender, "Join a party before rolling on loot."); return; }

            // Server-trusted location: use where the chest actually is when it can be found.
            Vector3 chestPos = PartyUtil.GetPos(sender);
            // If the chest can't be found on the server, the sender's own position is used as the
            // chest position.
            Container box = ChestUtil.Find(chest);
            if (box != null) chestPos = box.transform.position;

            // The leader rule applies only to party rolls. A roll without a party skips it.
            if (!solo && !noParty && ModConfig.OnlyPartyLeaderCanRoll.Value
                && !PartyUtil.IsPartyLeader(sender))
            { Tell(sender, "Only the party leader can start a loot roll."); return; }

            List<long> eligible = solo
                ? new List<long> { sender }
                : PartyUtil.GetEligible(partyId, chestPos, ModConfig.RequireRange.Value,
                                        ModConfig.Range.Value);
            // For example, with MinPlayers set to 2 and only the sender within range, the request
            // is refused.
            int need = solo ? 1 : ModConfig.MinPlayers.Value;
            if (eligible.Count < need)
            {
                if (noParty) Tell(sender, "Need " + need + " players within "
                    + ModConfig.Range.Value.ToString("0") + "m of the chest (or join a SocialSystem party).");
                else Tell(sender, "Need " + need + " party members"
                    + (ModConfig.RequireRange.Value ? " near the chest." : "."));
                return;
            }
            // The sender can be missing from the list when range is required and they stand too
            // far from the chest.
            if (!eligible.Contains(sender))
            { Tell(sender, noParty || ModConfig.RequireRange.Value
                    ? "You are too far from the chest." : "You are not in this party."); return; }

            // The payload holds every byte from the item's start to the end of the package.
            byte[] payload = SliceFrom(pkg, dataStart);

            _active = new Roll
            {
                Id = Guid.NewGuid().ToString("N"),
                Initiator = sender,
                PartyId = partyId,
                Chest = chest, X = x, Y = y, ChestPos = chestPos,
                ItemPayload = payload,
                Display = ItemCodec.DisplayName(live),
                Eligible = eligible,
                Deadline = Time.time + ModConfig.TimeoutSeconds.Value,
                Open = false,
            };

            // Lock the chest slot, then have the initiator take the item out for the roll.
            BroadcastLock(true);
            // Give message type 2 carries the roll id, so the initiator's removal report can be
            // matched to this roll in OnRemoved.
            var wire = new ZPackage();
            wire.Write(2);
            wire.Write(_active.Id);
            Net.WriteId(wire, chest);
            wire.Write(x);
            wire.Write(y);
            wire.Write(payload);
            PartyUtil.Send(sender, Net.Give, wire);
        }

        // The initiator reported whether removing the item from the chest
        // actually happened.
        internal static void OnRemoved(long sender, ZPackage pkg)
        {
            // Reports from anyone but the initiator, or from a stale roll id, are dropped.
            if (_active == null || sender != _active.Initiator) return;
            string id = pkg.ReadString();
            bool ok = pkg.ReadBool();
            if (id != _active.Id) return;

            // A failed removal unlocks the slot and drops the roll before voting ever opens.
            if (!ok)
            {
                BroadcastLock(false);
                Tell(sender, "That item is no longer in the chest.");
                _active = null;
                return;
            }

            _active.Open = true;
            // The timer restarts here, so voters get the full TimeoutSeconds however long the
            // removal took.
            _active.Deadline = Time.time + ModConfig.TimeoutSeconds.Value;

            var open = new ZPackage();
            open.Write(_active.Id);
            open.Write(PartyUtil.GetName(sender));
            open.Write(_active.Initiator);
            open.Write(_active.Display);
            open.Write(ModConfig.TimeoutSeconds.Value);
            open.Write(_active.ItemPayload);
            PartyUtil.SendToMany(_active.Eligible, Net.Open, open);

            // Sent through SayAll, so only the eligible players see it.
            SayAll(_active.Initiator, PartyUtil.GetName(_active.Initiator) + " started a roll for "
                + _active.Display + ".");
        }

        internal static void OnVote(long sender, ZPackage pkg)
        {
            if (_active == null || !_active.Open) return;
            string id = pkg.ReadString();
            int choice = pkg.ReadInt();
            if (id != _active.Id) return;
            if (!_active.Eligible.Contains(sender)) return; // only the eligible, and only once
            if (choice != Pass && choice != Greed && choice != Need) return;
            // A voter who is no longer in the roll's party can't vote.
            if (_active.PartyId != 0 && PartyUtil.GetPartyIdForPeer(sender) != _active.PartyId)
                return;
            // The first vote stands; any later vote from the same player is ignored.
            if (_active.Choice.ContainsKey(sender)) return;

            // The number is rolled on the server; a pass gets none.
            int number = choice == Pass ? 0 : UnityEngine.Random.Range(1, 101);

            _active.Choice[sender] = choice;
            _active.Number[sender] = number;

            string name = PartyUtil.GetName(sender);
            string phrase = choice == Pass ? name + " Pass"
                : name + " " + ChoiceName(choice) + " " + number;
            SayAll(sender, phrase);

            // The last missing vote resolves the roll at once, without waiting for the deadline.
            if (AllVoted()) Resolve();
        }

        internal static void OnCancel(long sender, ZPackage pkg)
        {
            if (_active == null) return;
            if (pkg.ReadString() != _active.Id) return;
            if (sender != _active.Initiator) return;   // only the initiator, and only their own roll

            // The roll is cleared before any message goes out, so votes still in flight find no
            // active roll.
            Roll r = _active;
            _active = null;

            // Hand the item back to the initiator for the chest.
            var wire = new ZPackage();
            // Give type 1 carries the chest id, for the return path; Resolve uses the same type
            // when everyone passes.
            wire.Write(1);
            Net.WriteId(wire, r.Chest);
            wire.Write(r.ItemPayload);
            PartyUtil.Send(r.Initiator, Net.Give, wire);

            // Type 2 messages always go to everybody, because ChatTo sends only type 1 to a player
            // list.
            ChatTo(r.Initiator, 2, PartyUtil.GetName(r.Initiator) + " cancelled the roll on "
                + r.Display + ".", null);
            var close = new ZPackage();
            close.Write(r.Id);
            PartyUtil.SendToMany(r.Eligible, Net.Close, close);
            // The roll is passed in explicitly because _active is already null.
            BroadcastLock(false, r);
        }

        // ---------------- resolution

        internal static void Tick()
        {
            if (_active == null) return;
            if (Time.time < _active.Deadline) return;
            // A starter who never confirmed the removal: release the slot as a failed removal does.
            if (!_active.Open) { BroadcastLock(false); _active = null; return; }
            // Each player who never voted is recorded as a Pass with number 0 and announced before
            // the roll is resolved.
            foreach (long uid in _active.Eligible)
                if (!_active.Choice.ContainsKey(uid))
                {
                    _active.Choice[uid] = Pass;
                    _active.Number[uid] = 0;
                    SayAll(uid, PartyUtil.GetName(uid) + " Pass");
                }
            Resolve();
        }

        /// <summary>
        /// Uses the fixed Eligible list, so a player who left the party still counts as having to
        /// vote.
        /// </summary>
        private static bool AllVoted()
        {
            foreach (long uid in _active.Eligible)
                if (!_active.Choice.ContainsKey(uid)) return false;
            return true;
        }

        // Need beats Greed. Within the top choice -> higher number -> re-roll if still tied.
        private static void Resolve()
        {
            // The roll is cleared first; chat messages that need the player list are given
            // r.Eligible directly.
            Roll r = _active;
            _active = null;

            // If every choice is Pass, topChoice ends at 1 and no winner is chosen.
            int topChoice = 0;
            foreach (KeyValuePair<long, int> kv in r.Choice)
                if (kv.Value > topChoice) topChoice = kv.Value;

            long winner = 0;
            if (topChoice >= Greed)
            {
                List<long> tied = new List<long>();
                int bestNum = -1;
                foreach (long uid in r.Eligible)
                {
                    // Only players on the top choice compete. For example, Need 12 beats Greed 99
                    // because Greed is not the top choice.
                    if (!r.Choice.ContainsKey(uid) || r.Choice[uid] != topChoice) continue;
                    int n = r.Number[uid];
                    if (n > bestNum) { bestNum = n; tied.Clear(); tied.Add(uid); }
                    else if (n == bestNum) tied.Add(uid);
                }
                // Ties re-roll until one player is highest. For example, if A and B both have Need
                // 57, both roll again, and a 40 against an 88 gives the item to B. The list never
                // empties, because the first roll in each round sets the best number.
                while (tied.Count > 1)
                {
                    ChatTo(0, 1, "Tie on " + bestNum + " — rolling again.",
                        r.Eligible);
                    bestNum = -1;
                    List<long> next = new List<long>();
                    foreach (long uid in tied)
                    {
                        int n = UnityEngine.Random.Range(1, 101);
                        r.Number[uid] = n;
                        ChatTo(uid, 1, PartyUtil.GetName(uid) + " " + n, r.Eligible);
                        if (n > bestNum) { bestNum = n; next.Clear(); next.Add(uid); }
                        else if (n == bestNum) next.Add(uid);
                    }
                    tied = next;
                }
                if (tied.Count == 1) winner = tied[0];
            }

            // A uid of 0 means there is no winner.
            if (winner != 0)
            {
                var wire = new ZPackage();
                wire.Write(0);
                wire.Write(r.ItemPayload);
                PartyUtil.Send(winner, Net.Give, wire);
                ChatTo(winner, 2, PartyUtil.GetName(winner) + " wins " + r.Display + "!", null);
            }
            else
            {
                var wire = new ZPackage();
                wire.Write(1);
                Net.WriteId(wire, r.Chest);
                wire.Write(r.ItemPayload);
                PartyUtil.Send(r.Initiator, Net.Give, wire);
                ChatTo(r.Initiator, 2, "Everyone passed on " + r.Display + ".", null);
            }

            var closePkg = new ZPackage();
            closePkg.Write(r.Id);
            PartyUtil.SendToMany(r.Eligible, Net.Close, closePkg);
            // Every eligible client closes its roll window, and the chest slot is unlocked for
            // everyone.
            BroadcastLock(false, r);
        }

        // Locks clients against re-stashing while a roll is open. Keyed by chest.
        private static void BroadcastLock(bool locked, Roll roll = null)
        {
            // Falls back to _active for calls made while the roll is still set.
            Roll r = roll ?? _active;
            if (r == null) return;
            var pkg = new ZPackage();
            pkg.Write(locked);
            Net.WriteId(pkg, r.Chest);
            pkg.Write(r.X);
            pkg.Write(r.Y);
            // Sent to every peer, not just the eligible ones, identified by chest id and slot.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Net.Lock, pkg.GetBase64());
        }

        private static void SayAll(long asUid, string text)
        {
            // After _active is cleared the list is null, so the message goes to everybody.
            ChatTo(asUid, 1, text, _active != null ? _active.Eligible : null);
        }

        private static void ChatTo(long asUid, int type, string text, List<long> to)
        {
            var pkg = new ZPackage();
            pkg.Write(type);
            // uid 0 speaks under the name "Loot".
            pkg.Write(asUid != 0 ? PartyUtil.GetName(asUid) : "Loot");
            pkg.Write(text);
            // Only type 1 with a non-empty list goes to that list; every other case goes to
            // everybody.
            if (to != null && to.Count > 0 && type == 1)
                PartyUtil.SendToMany(to, Net.Chat, pkg);
            else
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Net.Chat, pkg.GetBase64());
        }

        /// <summary>
        /// Sends a private type 1 message from "Loot" to one peer.
        /// </summary>
        internal static void Tell(long uid, string text)
        {
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write("Loot");
            pkg.Write(text);
            PartyUtil.Send(uid, Net.Chat, pkg);
        }

        private static string ChoiceName(int choice)
        {
            if (choice == Need) return "Need";
            if (choice == Greed) return "Greed";
            return "Pass";
        }

        // Runs the request directly when this is the server, otherwise routes it to the server peer.
        internal static void ToServer(string rpc, ZPackage pkg)
        {
            // On the server, the request is dispatched locally under the server's own uid instead
            // of going over the network.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                Net.Dispatch(ZNet.GetUID(), rpc, pkg.GetBase64());
                return;
            }
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            // With no server peer, the request is dropped without notice.
            if (server == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, rpc, pkg.GetBase64());
        }

        // True when no connected peer is ready.
        internal static bool IsSoloServer()
        {
            if (ZNet.instance == null) return false;
            int real = 0;
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
                if (p != null && p.IsReady()) real++;
            // Peers that are not yet ready are not counted.
            return real == 0;
        }

        /// <summary>
        /// Copies the bytes from start to the end of the package, and returns an empty array when
        /// start is at or past the end.
        /// </summary>
        private static byte[] SliceFrom(ZPackage pkg, int start)
        {
            byte[] all = pkg.GetArray();
            int len = all.Length - start;
            if (len <= 0) return Array.Empty<byte>();
            byte[] outBytes = new byte[len];
            Buffer.BlockCopy(all, start, outBytes, 0, len);
            return outBytes;
        }
    }
}
