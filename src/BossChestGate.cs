using HarmonyLib;
using UnityEngine;

namespace Pelsavex.ChestLootRoll;

// When "only party leader opens boss chests" is on, a non-leader interacting with a
// boss loot chest gets their interact cancelled (Interact returns false, so Use/OpenFor
// never run). The leader, and everyone on a solo/no-party server, is unaffected.
[HarmonyPatch(typeof(Container), "Interact")]
internal static class BossChestGate
{
    /// <summary>
    /// Returning false skips Container.Interact; every early true leaves the vanilla interact
    /// untouched.
    /// </summary>
    static bool Prefix(Container __instance, Humanoid character, bool hold)
    {
        if (hold) return true;                                    // hold-E inspect is unaffected
        if (!ModConfig.OnlyPartyLeaderOpensBossChests.Value) return true;

        // The bypass needs both the solo test option and a solo server.
        if (ModConfig.SoloTestMode.Value && RollServer.IsSoloServer()) return true;

        var local = Player.m_localPlayer;
        if (character != local) return true;                      // only gate the local player

        // Checked after the cheap config tests because it reads the chest's ZDO.
        if (!ChestUtil.IsBossLootChest(__instance)) return true;

        // Not in a party at all: nothing to gate.
        ZDO mine = local != null && local.m_nview != null ? local.m_nview.GetZDO() : null;
        if (PartyUtil.GetPartyId(mine) == 0) return true;

        if (PartyUtil.IsPartyLeader(ZNet.GetUID())) return true;  // leader proceeds

        ChestUtil.Hint("Only the party leader can open a boss loot chest.");
        return false;                                             // swallow the interact
    }
}
