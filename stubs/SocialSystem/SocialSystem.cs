// Stand-in for the SocialSystem party mod, not the mod itself: parties formed by the host, with only the members
// the plugin reaches by reflection. A party's id goes into each member's character ZDO, as the plugin reads it.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using SocialSystem.Server;

namespace SocialSystem
{
    [BepInPlugin("M2Valheim.SocialSystem", "SocialSystem", "0.0.0")]
    public class SocialSystemPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            SocialServer.Instance = new SocialServer();
            Client.SocialClient.Instance = new Client.SocialClient();
        }
    }

    public class Party
    {
        public int Id;
        public long Leader;
        public List<long> Members = new List<long>();
        public bool IsLeader(long playerId) => playerId == Leader;
    }

    public class PartyTable
    {
        internal readonly List<Party> Parties = new List<Party>();
        public Party GetParty(long playerId) => Parties.FirstOrDefault(p => p.Members.Contains(playerId));
    }
}

namespace SocialSystem.Server
{
    public class SocialServer
    {
        public static SocialServer Instance;
        private static readonly int PartyIdHash = "SocialSystem_PartyId".GetStableHashCode();
        private readonly PartyTable _parties = new PartyTable();
        private int _lastId;

        public Party GetParty(long playerId) => _parties.GetParty(playerId);

        /// <summary>A new party led by leader; its members leave any party they were in.</summary>
        public Party FormParty(long leader, long[] members)
        {
            var party = new Party { Id = ++_lastId, Leader = leader, Members = members.Union(new[] { leader }).ToList() };
            foreach (Party old in _parties.Parties) old.Members.RemoveAll(party.Members.Contains);
            _parties.Parties.Add(party);
            foreach (Player p in Player.GetAllPlayers().Where(p => party.Members.Contains(p.GetPlayerID())))
                p.m_nview.GetZDO().Set(PartyIdHash, party.Id);
            return party;
        }
    }
}

namespace SocialSystem.Client
{
    public class SocialClient
    {
        public static SocialClient Instance;
        /// <summary>The local player's party.</summary>
        public Party Party => SocialServer.Instance.GetParty(Game.instance.GetPlayerProfile().GetPlayerID());
    }
}
