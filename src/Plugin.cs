/*
 * Sets up a chest loot roll system: binding settings, applying Harmony patches, and routing every
 * network message through one string-payload dispatcher. Each RPC name is registered on Game.Start
 * with a handler that forwards to Dispatch. Dispatch decodes the payload and sends it to
 * server-side or client-side handlers, and it only accepts client-facing messages from the server
 * peer. PartyUtil finds party ids, names, positions and eligible players, and it delivers
 * packages, calling Dispatch directly when the target is this machine. Plugin.Update runs the
 * server tick on any server and the input and window ticks on any non-dedicated instance, so a
 * listen host runs both.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.ChestLootRoll
{
    /// <summary>
    /// Every entry is null until Bind runs from Plugin.Awake, so nothing may read these before the
    /// plugin has loaded.
    /// </summary>
    internal static class ModConfig
    {
        internal static BepInEx.Configuration.ConfigEntry<KeyCode> StartRollKey, ShareKey, NeedKey, GreedKey, PassKey;
        internal static BepInEx.Configuration.ConfigEntry<float> Range, TimeoutSeconds;
        internal static BepInEx.Configuration.ConfigEntry<bool> RequireParty, RequireRange, AllowPlayerChests, MagicItemsOnly, OnlyPartyLeaderCanRoll, OnlyPartyLeaderOpensBossChests;
        internal static BepInEx.Configuration.ConfigEntry<int> MinPlayers;
        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;
        internal static BepInEx.Configuration.ConfigEntry<bool> SoloTestMode;

        /// <summary>
        /// Section and key strings are the keys in the config file, so renaming one makes BepInEx
        /// create a fresh entry with its default instead of reading the user's saved value.
        /// </summary>
        internal static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true, "Turn chest loot rolls on or off.");
            SoloTestMode = config.Bind("General", "SoloTestMode", false, "DEV ONLY: skip SocialSystem party checks when you are the only player on the server. Turn off before publishing or playing for real.");
            StartRollKey = config.Bind("Keys", "StartRoll", KeyCode.R, "Default R. While a chest is open, hover an item and press this to start a party Need/Greed/Pass roll.");
            ShareKey = config.Bind("Keys", "ShareRest", KeyCode.T, "Default T. While a chest is open, divide stackable items as evenly as possible among the party, then round-robin leftover singles to the next player in line. Overflow that will not fit in a bag spawns a chest at that player's feet.");
            NeedKey = config.Bind("Keys", "Need", KeyCode.None, "Hotkey for Need while the roll window is open. Default None (click the button). Suggestions: F6, Alpha1.");
            GreedKey = config.Bind("Keys", "Greed", KeyCode.None, "Hotkey for Greed while the roll window is open. Default None (click the button). Suggestions: F7, Alpha2.");
            PassKey = config.Bind("Keys", "Pass", KeyCode.None, "Hotkey for Pass while the roll window is open. Default None (click the button). Suggestions: F8, Alpha3.");
            RequireParty = config.Bind("Party", "RequireParty", true,
                "If on (default) and SocialSystem is installed, players must be in a party to roll or split. "
                + "If SocialSystem is not installed, this is ignored and nearby players within Range are used instead. "
                + "Set off to always allow Range fallback even when SocialSystem is present.");
            RequireRange = config.Bind("Party", "RequireRange", false,
                "If off (default) and you are in a SocialSystem party, every party member can roll or share from any distance. "
                + "If on, they must be within Range metres of the chest.");
            // The acceptable range keeps Range between 5 and 200, so the squared limit used in
            // GetEligible runs from 25 to 40000.
            Range = config.Bind("Party", "Range", 50f, new BepInEx.Configuration.ConfigDescription(
                "Metres from the chest. Used when RequireRange is on, and when RequireParty is off and nobody is in a party.",
                new BepInEx.Configuration.AcceptableValueRange<float>(5f, 200f)));
            OnlyPartyLeaderCanRoll = config.Bind("Party", "OnlyPartyLeaderCanRoll", false,
                "If on, only the SocialSystem party leader can start a Need/Greed/Pass roll.");
            OnlyPartyLeaderOpensBossChests = config.Bind("Party", "OnlyPartyLeaderOpensBossChests", false,
                "If on, only the party leader can open a Boss Loot Chest (pelsavex.BossLootChests). Off by default.");
            MinPlayers = config.Bind("Party", "MinPlayers", 2, new BepInEx.Configuration.ConfigDescription(
                "A roll needs at least this many eligible party members nearby.",
                new BepInEx.Configuration.AcceptableValueRange<int>(1, 10)));
            TimeoutSeconds = config.Bind("Party", "TimeoutSeconds", 30f, new BepInEx.Configuration.ConfigDescription(
                "Unvoted members Pass after this many seconds.",
                new BepInEx.Configuration.AcceptableValueRange<float>(8f, 120f)));
            AllowPlayerChests = config.Bind("Chests", "AllowPlayerChests", false,
                "If off, chests placed by players cannot be rolled. World and dungeon chests still can.");
            MagicItemsOnly = config.Bind("Chests", "MagicItemsOnly", false,
                "If on and Epic Loot is installed, only magic items can be rolled.");
        }
    }

    /// <summary>
    /// Each name must be registered on every peer, because routed calls are matched by name and an
    /// unregistered name has no handler.
    /// </summary>
    internal static class Net
    {
        internal const string Req = "CLR_Req";
        internal const string Removed = "CLR_Removed";
        internal const string Vote = "CLR_Vote";
        internal const string Open = "CLR_Open";
        internal const string Chat = "CLR_Chat";
        internal const string Give = "CLR_Give";
        internal const string Lock = "CLR_Lock";
        internal const string Close = "CLR_Close";
        internal const string Split = "CLR_Split";
        internal const string Cancel = "CLR_Cancel";

        /// <summary>
        /// Registration runs after Game.Start so that the routed RPC instance exists; when it is
        /// null, no handler is registered and these messages are not handled on that instance.
        /// </summary>
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class RegisterPatch
        {
            private static void Postfix()
            {
                if (ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.Register<string>(Req, (long s, string p) => Dispatch(s, Req, p));
                ZRoutedRpc.instance.Register<string>(Removed, (long s, string p) => Dispatch(s, Removed, p));
                ZRoutedRpc.instance.Register<string>(Vote, (long s, string p) => Dispatch(s, Vote, p));
                ZRoutedRpc.instance.Register<string>(Open, (long s, string p) => Dispatch(s, Open, p));
                ZRoutedRpc.instance.Register<string>(Chat, (long s, string p) => Dispatch(s, Chat, p));
                ZRoutedRpc.instance.Register<string>(Give, (long s, string p) => Dispatch(s, Give, p));
                ZRoutedRpc.instance.Register<string>(Lock, (long s, string p) => Dispatch(s, Lock, p));
                ZRoutedRpc.instance.Register<string>(Close, (long s, string p) => Dispatch(s, Close, p));
                ZRoutedRpc.instance.Register<string>(Split, (long s, string p) => Dispatch(s, Split, p));
                ZRoutedRpc.instance.Register<string>(Cancel, (long s, string p) => Dispatch(s, Cancel, p));
            }
        }

        /// <summary>
        /// Called both by the registered handlers and by PartyUtil.Send for local targets, so local
        /// and remote messages take the same path. A null payload becomes an empty package, and an
        /// unknown name does nothing.
        /// </summary>
        internal static void Dispatch(long sender, string rpc, string payload)
        {
            var pkg = new ZPackage(payload ?? "");
            switch (rpc)
            {
                case Req: RollServer.OnRequest(sender, pkg); break;
                case Removed: RollServer.OnRemoved(sender, pkg); break;
                case Vote: RollServer.OnVote(sender, pkg); break;
                // Open, Give, Lock and Close change this client's window, inventory or lock state,
                // so they run only when the sender is the server peer. Request-type messages
                // accept any sender and hand the sender id to their handlers.
                case Open: if (FromServer(sender)) RollClient.OnOpen(pkg); break;
                case Net.Chat: ChatRelay.OnChat(pkg); break;
                case Give: if (FromServer(sender)) RollClient.OnGive(pkg); break;
                case Lock: if (FromServer(sender)) RollClient.OnLock(pkg); break;
                case Close: if (FromServer(sender)) RollClient.OnClose(pkg); break;
                case Split: SplitLoot.OnRequest(sender, pkg); break;
                case Cancel: RollServer.OnCancel(sender, pkg); break;
            }
        }

        private static bool FromServer(long sender)
        {
            return ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID();
        }

        /// <summary>
        /// The id is written as the long UserID followed by the uint ID, and ReadId must read them
        /// back in that same order.
        /// </summary>
        internal static void WriteId(ZPackage pkg, ZDOID id) { pkg.Write(id.UserID); pkg.Write(id.ID); }
        internal static ZDOID ReadId(ZPackage pkg) { long u = pkg.ReadLong(); uint i = pkg.ReadUInt(); return new ZDOID(u, i); }
    }

    internal static class PartyUtil
    {
        /// <summary>
        /// The party id is an int on the player's ZDO under this stable hash, and 0, the default
        /// when it is unset, means no party.
        /// </summary>
        private static readonly int PartyIdHash = StringExtensionMethods.GetStableHashCode("SocialSystem_PartyId");
        private const string SocialGuid = "M2Valheim.SocialSystem";

        /// <summary>
        /// The plugin registry is checked by GUID first, and any exception from it is swallowed.
        /// The fallback reports the plugin as present if either its server type or its client type
        /// can be loaded by name.
        /// </summary>
        internal static bool SocialSystemInstalled()
        {
            try
            {
                if (Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(SocialGuid)) return true;
            }
            catch { }

            return Type.GetType("SocialSystem.Server.SocialServer, SocialSystem") != null
                || Type.GetType("SocialSystem.Client.SocialClient, SocialSystem") != null;
        }

        /// <summary>
        /// This is true only when RequireParty is on and the party plugin is detected. Otherwise
        /// callers may fall back to range-based eligibility.
        /// </summary>
        internal static bool MustBeInParty()
        {
            return ModConfig.RequireParty.Value && SocialSystemInstalled();
        }
        internal static int GetPartyId(ZDO zdo) { return zdo == null ? 0 : zdo.GetInt(PartyIdHash, 0); }
        /// <summary>
        /// The local player is read from its own ZDO, and a remote peer from its character ZDO. Any
        /// failed lookup returns 0, which is the same result as having no party.
        /// </summary>
        internal static int GetPartyIdForPeer(long uid)
        {
            if (IsLocalUid(uid))
            {
                Player lp = Player.m_localPlayer;
                if (lp != null && lp.m_nview != null) return GetPartyId(lp.m_nview.GetZDO());
                return 0;
            }
            var peer = ZNet.instance != null ? ZNet.instance.GetPeer(uid) : null;
            if (peer == null) return 0;
            return GetPartyId(ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null);
        }
        internal static bool IsLocalUid(long uid) { return ZNet.instance != null && uid == ZNet.GetUID(); }
        /// <summary>
        /// The local player name is preferred, then the peer's name. "Unknown" is returned when
        /// neither is available.
        /// </summary>
        internal static string GetName(long uid)
        {
            if (IsLocalUid(uid) && Player.m_localPlayer != null) return Player.m_localPlayer.GetPlayerName();
            var peer = ZNet.instance != null ? ZNet.instance.GetPeer(uid) : null;
            if (peer != null && !string.IsNullOrEmpty(peer.m_playerName)) return peer.m_playerName;
            return "Unknown";
        }
        /// <summary>
        /// A remote peer's position is its m_refPos rather than its character transform. An unknown
        /// uid gives Vector3.zero.
        /// </summary>
        internal static Vector3 GetPos(long uid)
        {
            if (IsLocalUid(uid) && Player.m_localPlayer != null) return Player.m_localPlayer.transform.position;
            var peer = ZNet.instance != null ? ZNet.instance.GetPeer(uid) : null;
            return peer != null ? peer.m_refPos : Vector3.zero;
        }

        /// <summary>
        /// Party filtering applies only when partyId is nonzero. Range is applied when there is no
        /// party or when requireRange is set. Distances are compared squared to avoid a square
        /// root. For example, with range 50 the limit is 2500: a peer 40 m away gives 1600 and is
        /// kept, while one 60 m away gives 3600 and is skipped. With a party id and requireRange
        /// off, party members count at any distance.
        /// </summary>
        internal static List<long> GetEligible(int partyId, Vector3 chestPos, bool requireRange, float range)
        {
            var result = new List<long>();
            if (ZNet.instance == null) return result;
            bool restrictParty = partyId != 0;
            bool useRange = !restrictParty || requireRange;
            float max2 = range * range;

            // A dedicated server has no local player, so only non-dedicated instances can add
            // themselves.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
            {
                int myParty = GetPartyId(Player.m_localPlayer.m_nview != null ? Player.m_localPlayer.m_nview.GetZDO() : null);
                bool partyOk = !restrictParty || myParty == partyId;
                bool distOk = !useRange || (Player.m_localPlayer.transform.position - chestPos).sqrMagnitude <= max2;
                if (partyOk && distOk) result.Add(ZNet.GetUID());
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers that are not ready yet are left out of the result.
                if (peer == null || !peer.IsReady()) continue;
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                if (restrictParty && GetPartyId(zdo) != partyId) continue;
                if (useRange && (peer.m_refPos - chestPos).sqrMagnitude > max2) continue;
                // The Contains check keeps the local uid from being added twice if it also appears
                // among the peers.
                if (!result.Contains(peer.m_uid)) result.Add(peer.m_uid);
            }
            return result;
        }

        /// <summary>
        /// The network uid is first mapped to a persistent player id, and 0 means not found.
        /// Through reflection, the server path calls _parties.GetParty(pid).IsLeader(pid). If any
        /// piece of that path is null, the code falls through to the client path, which asks
        /// whether pid leads the local client's own Party. Any reflection exception results in
        /// false.
        /// </summary>
        internal static bool IsPartyLeader(long netUid)
        {
            long pid = GetPlayerId(netUid);
            if (pid == 0) return false;
            try
            {
                Type serverType = Type.GetType("SocialSystem.Server.SocialServer, SocialSystem");
                if (serverType != null)
                {
                    object inst = serverType.GetField("Instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.GetValue(null);
                    if (inst != null)
                    {
                        object parties = serverType.GetField("_parties", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(inst);
                        if (parties != null)
                        {
                            var getParty = parties.GetType().GetMethod("GetParty", new[] { typeof(long) });
                            object party = getParty != null ? getParty.Invoke(parties, new object[] { pid }) : null;
                            if (party != null)
                            {
                                var isLeader = party.GetType().GetMethod("IsLeader", new[] { typeof(long) });
                                if (isLeader != null) return (bool)isLeader.Invoke(party, new object[] { pid });
                            }
                        }
                    }
                }

                Type clientType = Type.GetType("SocialSystem.Client.SocialClient, SocialSystem");
                if (clientType == null) return false;
                object client = clientType.GetField("Instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.GetValue(null);
                if (client == null) return false;
                object clientParty = clientType.GetProperty("Party")?.GetValue(client);
                if (clientParty == null) return false;
                var clientIsLeader = clientParty.GetType().GetMethod("IsLeader", new[] { typeof(long) });
                return clientIsLeader != null && (bool)clientIsLeader.Invoke(clientParty, new object[] { pid });
            }
            catch { }
            return false;
        }

        /// <summary>
        /// For the local uid, the id comes from the player profile. For a remote peer, the loaded
        /// Player objects are scanned for one whose ZDO id equals the peer's character id. The
        /// result is 0 when no loaded Player matches.
        /// </summary>
        internal static long GetPlayerId(long netUid)
        {
            if (IsLocalUid(netUid) && Game.instance != null) return Game.instance.GetPlayerProfile().GetPlayerID();
            var peer = ZNet.instance != null ? ZNet.instance.GetPeer(netUid) : null;
            if (peer != null)
            {
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null || p.m_nview == null || !p.m_nview.IsValid()) continue;
                    if (p.m_nview.GetZDO().m_uid == peer.m_characterID) return p.GetPlayerID();
                }
            }
            return 0;
        }

        /// <summary>
        /// The package is turned into base64 once, so the caller's package is not changed. A uid of
        /// 0 is passed straight to the routed call as its target, while the local uid skips the
        /// network and runs Dispatch at once with itself as sender.
        /// </summary>
        internal static void Send(long uid, string rpc, ZPackage pkg)
        {
            string payload = pkg.GetBase64();
            if (uid == 0) { ZRoutedRpc.instance.InvokeRoutedRPC(0L, rpc, new object[] { payload }); return; }
            if (IsLocalUid(uid)) { Net.Dispatch(uid, rpc, payload); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, rpc, new object[] { payload });
        }

        /// <summary>
        /// Each uid gets its own Send, so a uid listed twice receives the message twice.
        /// </summary>
        internal static void SendToMany(List<long> uids, string rpc, ZPackage pkg)
        {
            foreach (long u in uids) Send(u, rpc, pkg);
        }
    }

    /// <summary>
    /// The soft dependencies make this plugin load after those plugins when they are present, but
    /// it does not need them.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("M2Valheim.SocialSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "pelsavex.ChestLootRoll";
        public const string PluginName = "Chest Loot Roll";
        public const string PluginVersion = "1.0.0";
        internal static Plugin Instance;
        internal static Harmony Harmony;

        /// <summary>
        /// Config is bound before PatchAll so that any patch reading ModConfig finds its entries
        /// set.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            ModConfig.Bind(Config);
            Harmony = new Harmony(PluginGuid);
            Harmony.PatchAll();
            Logger.LogInfo("Chest Loot Roll " + PluginVersion + " loaded.");
        }

        /// <summary>
        /// Runs every frame. The server tick runs wherever this instance is the server, and the
        /// input and window ticks run only where there can be a local player.
        /// </summary>
        private void Update()
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) RollServer.Tick();
            if (ZNet.instance != null && !ZNet.instance.IsDedicated())
            {
                InputHook.Tick();
                RollWindow.Tick();
            }
        }
    }
}
