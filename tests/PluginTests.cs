/*
 * Plays the plugin end to end through the example host's text commands and checks what it prints.
 * The static constructor copies the built DLLs into a per-process plugins folder and starts the
 * host once with it. Each instance constructor then begins a fresh world and resets the shared
 * static config values. Play and Capture collect console output, RequestAs, Vote and Chat act as
 * another peer by handing crafted packages to HandleRPC, and RunExample runs a second host process
 * for cases needing a different plugin set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Pelsavex.ChestLootRoll;
using UnityEngine;
using Xunit;

// The plugin is loaded and patched once, by the stand-in mod loader, into the example host's world; each test then
// plays a new world through the host's commands.
public class PluginTests
{
    /// <summary>
    /// The process id keeps parallel test runs from sharing plugin copies, config files or example
    /// working folders.
    /// </summary>
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "chestlootroll-tests-" + Environment.ProcessId);
    /// <summary>
    /// Console output of the single plugin load, kept so the load test can look for the loaded
    /// message after other tests have run.
    /// </summary>
    private static readonly string LoadLog;
    /// <summary>
    /// Bob joins, Host and Bob form a party, a chest opens, an iron sword goes into slot 0,0, that
    /// slot is hovered and R (the StartRoll key in the config) is pressed. Many tests start from
    /// this.
    /// </summary>
    private static readonly string[] StartRoll = { "join Bob", "party Host Bob", "chest", "put SwordIron", "hover 0 0", "key R" };

    static PluginTests()
    {
        string plugins = Path.Combine(Dir, "plugins");
        Directory.CreateDirectory(plugins);
        foreach (string dll in new[] { "ChestLootRoll.dll", "SocialSystem.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(plugins, dll), true);
        // The host writes its config folder relative to the working directory, so this puts
        // BepInEx/config under Dir, where the load test reads it.
        Directory.SetCurrentDirectory(Dir);
        LoadLog = Capture(() => Host.Start(plugins));
    }

    public PluginTests()
    {
        // Each test gets a new world from this plain start, with no plugins folder; the plugin
        // stays loaded from the static start.
        Capture(() => Host.Start(null));
        // A Scripted source left over from an earlier test could be empty, and its next draw would
        // throw.
        UnityEngine.Random.s_source = new System.Random();
        // Config entries are static, so values changed by one test's "set" commands would
        // otherwise carry into the next.
        ModConfig.SoloTestMode.Value = false;
        ModConfig.RequireParty.Value = true;
        ModConfig.RequireRange.Value = false;
        ModConfig.OnlyPartyLeaderCanRoll.Value = false;
        ModConfig.OnlyPartyLeaderOpensBossChests.Value = false;
        ModConfig.MinPlayers.Value = 2;
        ModConfig.MagicItemsOnly.Value = false;
    }

    [Fact]
    public void Load_BindsEverySettingPatchesAndRegistersTheRpcs()
    {
        Assert.Contains("[Info   :Chest Loot Roll] Chest Loot Roll 1.0.0 loaded.", LoadLog);
        string cfg = File.ReadAllText(Path.Combine(Dir, "BepInEx", "config", "pelsavex.ChestLootRoll.cfg"));
        foreach (string line in new[] { "Enabled = True", "SoloTestMode = False", "StartRoll = R", "ShareRest = T", "Need = None",
            "Greed = None", "Pass = None", "RequireParty = True", "RequireRange = False", "Range = 50", "OnlyPartyLeaderCanRoll = False",
            "OnlyPartyLeaderOpensBossChests = False", "MinPlayers = 2", "TimeoutSeconds = 30", "AllowPlayerChests = False", "MagicItemsOnly = False" })
            Assert.Contains("\n" + line, cfg);
        // Names are sorted, so the order Harmony reports patched methods in does not matter, but
        // no patch may be missing or extra.
        Assert.Equal(new[] { "Interact", "RemoveItem", "Start", "Update" }, Plugin.Harmony.GetPatchedMethods().Select(m => m.Name).OrderBy(n => n));
        // Every routed RPC of the plugin is registered under a CLR_ prefix; exactly ten are
        // expected.
        Assert.Equal(10, ZRoutedRpc.instance.m_functions.Keys.Count(k => k.StartsWith("CLR_")));
    }

    [Fact]
    public void StartRoll_TakesTheItemOutAndOpensTheWindowForTheParty()
    {
        string log = Play(StartRoll.Concat(new[] { "show" }).ToArray());
        Assert.Contains("window: Iron sword\nwindow: Host started this roll.\nwindow: Iron sword / ", log);
        // Starting a roll takes the item out of the chest until the roll ends.
        Assert.Null(Chest.GetItemAt(0, 0));
        Assert.True(RollWindow.IsOpen);
        Assert.Contains("-> Bob: CLR_Open roll window for Iron sword, started by Host, 30s", log);
        Assert.Contains("-> Bob: CLR_Chat kind 1, Host: Host started a roll for Iron sword.", log);
        // The starter's Escape cancels the roll so the window is not left open.
        Play("key Escape");
    }

    [Fact]
    public void StartRoll_ClientRefusals()
    {
        Assert.Contains("[hint] You cannot roll on cart chests.", Play("chest cart", "put SwordIron", "hover 0 0", "key R"));
        Assert.Contains("[hint] Player-placed chests cannot be rolled.", Play("chest placed", "put SwordIron", "hover 0 0", "key R"));
        Assert.Contains("[hint] Hover an item in the chest.", Play("chest", "put SwordIron", "hover 1 0", "key R"));
        // All four Play calls share one world, so this line depends on the chest and sword that
        // the previous line left open.
        Assert.Contains("[hint] Only magic items can be rolled.", Play("set Chests MagicItemsOnly true", "hover 0 0", "key R"));
        // None of the refusals took the sword out.
        Assert.NotNull(Chest.GetItemAt(0, 0));
    }

    [Fact]
    public void StartRoll_ServerRefusals()
    {
        Assert.Contains("Join a party before rolling on loot.", Play("join Bob", "chest", "put SwordIron", "hover 0 0", "key R"));
        Assert.Contains("Only the party leader can start a loot roll.", Play("party Bob Host", "set Party OnlyPartyLeaderCanRoll true", "key R"));
        Assert.Contains("Need 3 party members.", Play("party Host Bob", "set Party MinPlayers 3", "key R"));
        // 100 units is past the default Range of 50, which only matters once RequireRange is
        // switched on.
        Player.m_localPlayer.transform.position = new Vector3(100f, 0f, 0f);
        Assert.Contains("You are too far from the chest.", Play("set Party MinPlayers 2", "set Party RequireRange true", "join Carl", "party Host Bob Carl", "key R"));
        Assert.NotNull(Chest.GetItemAt(0, 0));

        Player.m_localPlayer.transform.position = Vector3.zero;
        Play("key R");
        Assert.True(RollWindow.IsOpen);
        // A second request sent as Bob while Host's roll runs is refused by chat from "Loot", with
        // no request data needed.
        Assert.Contains("-> Bob: CLR_Chat kind 1, Loot: A loot roll is already running.",
            Capture(() => ZRoutedRpc.instance.HandleRPC(Uid("Bob"), "CLR_Req", new ZPackage().GetBase64())));
        Play("key Escape");
    }

    [Fact]
    public void Vote_NeedBeatsAHigherGreed_TheWinnerGetsTheItem_OneVoteEach()
    {
        // Scripted ignores the bounds and returns 90 then 40 in order: Bob's greed draws 90 and
        // Host's need 40, so Need wins despite the lower number.
        UnityEngine.Random.s_source = new Scripted(90, 40);
        // The second Need click must not add a second vote.
        string log = Play(StartRoll.Concat(new[] { "vote Bob greed", "click Need", "click Need", "show" }).ToArray());
        Assert.Contains("[chat] <color=orange>Bob</color>: <color=#FFFFFFFF>Bob Greed 90</color>", log);
        Assert.Contains("Host Need 40", log);
        Assert.Contains("HOST WINS IRON SWORD!", log);
        Assert.Equal("Iron sword", Bag.GetItemAt(0, 0).m_shared.m_name);
        Assert.False(RollWindow.IsOpen);
        // Once the roll is over the slot is no longer locked, so taking from it works again.
        Assert.Contains("Host takes Ruby", Play("put Ruby", "take 0 0"));

        UnityEngine.Random.s_source = new Scripted(10, 20);
        log = Play("put SwordIron", "hover 0 0", "key R", "click Need", "click Need");
        // After Host has voted, the Need button is no longer interactable.
        Assert.Contains("The button Need can't be pressed.", log);
        // Bob's pass completes the vote so the roll does not stay open.
        Play("vote Bob pass");
    }

    [Fact]
    public void Resolve_TiesRollAgain_StrayAndRepeatedVotesChangeNothing_AFullBagDropsTheWin()
    {
        // Carl joins after the roll has started, so he is not one of its voters and his vote is
        // ignored.
        Play(StartRoll.Concat(new[] { "join Carl" }).ToArray());
        // Fills the bag so the winner's item cannot be placed in it.
        Play("bag Coins 999", "bag SwordIron 31");
        // The first two draws are a 50-50 tie, and the reroll draws 70 and 30, after which Host is
        // the winner.
        UnityEngine.Random.s_source = new Scripted(50, 50, 70, 30);
        // Bob's second vote, with choice 1, must be ignored; his first vote stands.
        string log = Capture(() => { Vote("Carl", 3); Vote("Bob", 3); Vote("Bob", 1); });
        log += Play("click Need");
        Assert.DoesNotContain("Carl Need", log);
        Assert.DoesNotContain("Bob Pass", log);
        Assert.Contains("Tie on 50", log);
        Assert.Contains("HOST WINS IRON SWORD!", log);
        // With the bag full, the won sword lands in the world as an ItemDrop instead.
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<ItemDrop>(), d => d.m_itemData.m_shared.m_name == "Iron sword");
    }

    [Fact]
    public void TimeOut_UnvotedPlayersPassAndTheItemGoesBack()
    {
        // With the default 30 s timeout, 29 s in leaves 1 s.
        Assert.Contains("window: 1s left", Play(StartRoll.Concat(new[] { "wait 29", "show" }).ToArray()));
        // Two more seconds passes 30 s, so every voter who has not voted counts as passing and the
        // sword goes back to slot 0,0.
        string log = Play("wait 2");
        Assert.Contains("Host Pass", log);
        Assert.Contains("Bob Pass", log);
        Assert.Contains("EVERYONE PASSED ON IRON SWORD.", log);
        Assert.Equal("Iron sword", Chest.GetItemAt(0, 0).m_shared.m_name);
        Assert.False(RollWindow.IsOpen);

        // A starter who never confirms the removal holds the roll only until the timeout.
        RequestAs("Bob");
        Assert.Contains("A loot roll is already running.", Play("key R"));
        // 31 s is past the 30 s timeout, so the lock Bob's unconfirmed request holds on the slot
        // is released.
        Assert.Contains("-> Bob: CLR_Lock slot unlocked", Play("wait 31"));
        Assert.Contains("Host started a roll for Iron sword.", Play("key R"));
        Play("key Escape");
    }

    [Fact]
    public void Escape_TheStarterCancels_OthersPass_ThePauseMenuStaysShut()
    {
        string log = Play(StartRoll.Concat(new[] { "key Escape" }).ToArray());
        Assert.Contains("HOST CANCELLED THE ROLL ON IRON SWORD.", log);
        Assert.DoesNotContain("[menu]", log);
        Assert.False(RollWindow.IsOpen);
        Assert.NotNull(Chest.GetItemAt(0, 0));

        string rollId = null;
        // Catches the roll id from the CLR_Give with kind 2 sent to the starter; each argument is
        // a base64 package string.
        ZRoutedRpc.instance.RemoteCall += (uid, rpc, args) =>
        {
            var p = new ZPackage((string)args[0]);
            if (rpc == "CLR_Give" && p.ReadInt() == 2) rollId = p.ReadString();
        };
        RequestAs("Bob");
        var removed = new ZPackage();
        removed.Write(rollId);
        removed.Write(true);
        // Bob confirms the removal, so his roll really starts and Host takes part as a voter, not
        // as starter.
        ZRoutedRpc.instance.HandleRPC(Uid("Bob"), "CLR_Removed", removed.GetBase64());

        // As a voter, Host's Escape counts as a pass instead of cancelling, and the window stays
        // open for the result.
        log = Play("key Escape");
        Assert.Contains("Host Pass", log);
        Assert.DoesNotContain("[menu]", log);
        Assert.True(RollWindow.IsOpen);
        Play("vote Bob pass");
        Assert.False(RollWindow.IsOpen);
    }

    [Fact]
    public void SlotLock_TheRolledSlotCantBeEmptiedUntilTheRollEnds()
    {
        // With the sword out, Amber fills slot 0,0 and Ruby slot 1,0; the locked slot 0,0 refuses,
        // while 1,0 empties.
        string log = Play(StartRoll.Concat(new[] { "put Amber", "put Ruby", "take 0 0", "take 1 0" }).ToArray());
        Assert.Contains("It won't come out of the chest.", log);
        Assert.Equal("Amber", Chest.GetItemAt(0, 0).m_shared.m_name);
        Assert.Null(Chest.GetItemAt(1, 0));
        // Cancelling the roll unlocks slot 0,0.
        Assert.Contains("Host takes Amber", Play("key Escape", "take 0 0"));
    }

    [Fact]
    public void Share_DividesStacksEvenly_LeftoversRoundRobin_OverflowInANewChest()
    {
        Play("join Bob", "join Carl", "party Host Bob Carl", "chest", "put Coins 100", "put Amber 5", "put SwordIron");
        // N declines the share confirmation, so the chest keeps all three stacks.
        Play("key T", "key N");
        Assert.False(ConfirmDialog.IsOpen);
        Assert.Equal(3, Chest.GetAllItems().Count);

        string log = Play("key T", "click Yes");
        Assert.Empty(Chest.GetAllItems());
        // 100 coins among three gives 33 each and one left over, which goes to Host, so Host has
        // 34. Each takes 1 of 5 amber, and the two left over go on round the circle to Bob and
        // Carl. The single sword then comes back to Host.
        Assert.Equal(new[] { "Coins x34", "Amber x1", "Iron sword x1" }, Bag.GetAllItems().Select(i => i.m_shared.m_name + " x" + i.m_stack));
        // Leftover amber arrives as its own stack of one, so Bob and Carl each receive two "Amber
        // x1" entries.
        Assert.Contains("-> Bob: CLR_Give kind 3: Coins x33 Amber x1 Amber x1", log);
        Assert.Contains("-> Carl: CLR_Give kind 3: Coins x33 Amber x1 Amber x1", log);

        // More swords fill Host's bag, and Y confirms the share just as the Yes button does.
        log = Play("bag SwordIron 29", "chest", "put Ruby 3", "key T", "key Y");
        Assert.Contains("[hint] Your bags were full. Extra loot is in a chest at your feet.", log);
        // The overflow chest is picked out as the one Container at z 1.4.
        Container overflow = UnityEngine.Object.FindObjectsOfType<Container>().Single(c => c.transform.position.z == 1.4f);
        Assert.Equal("Ruby", overflow.GetInventory().GetItemAt(0, 0).m_shared.m_name);
    }

    [Fact]
    public void BossChest_OnlyTheLeaderOfAPartyOpensIt()
    {
        Play("set Party OnlyPartyLeaderOpensBossChests true", "join Bob");
        Assert.Contains("Host opened a boss chest.", Play("chest boss"));
        // Once Bob leads the party, Host may no longer open boss chests.
        Assert.Contains("[hint] Only the party leader can open a boss loot chest.", Play("party Bob Host", "chest boss"));
        // The leader rule only applies to boss chests.
        Assert.Contains("Host opened a dungeon chest.", Play("chest"));
        Assert.Contains("Host opened a boss chest.", Play("party Host Bob", "chest boss"));
    }

    [Fact]
    public void LootChat_KindOneWhite_KindTwoAYellowShout()
    {
        // Kind 1 keeps the sender's name and the text in white. Kind 2 is sent under "Loot",
        // uppercased, in Color.yellow, whose 0.92156863 and 0.015686275 become EB and 04 in
        // ToHtmlStringRGBA.
        string log = Capture(() => { Chat(1, "Bob", "Bob Need 12"); Chat(2, "", "Bob wins!"); });
        Assert.Contains("[chat] <color=orange>Bob</color>: <color=#FFFFFFFF>Bob Need 12</color>", log);
        Assert.Contains("[chat] <color=orange>Loot</color>: <color=#FFEB04FF>BOB WINS!</color>", log);
    }

    [Fact]
    public void MagicNames_FromTheModsApi_ElseFromTheStoredData()
    {
        string[] play = { "join Bob", "set Party RequireParty false", "chest", "put SwordIron 1 1 WaywardGuard", "hover 0 0", "key R", "key Escape" };
        // The example build sits beside the test build, so swapping the tests/bin part of the path
        // for example/bin finds it.
        string exampleDir = AppContext.BaseDirectory.Replace(Sep("tests", "bin"), Sep("example", "bin"));
        // Run with the example's full plugin set, the magic item's name comes through the mod's
        // API with spacing.
        Assert.Contains("Host started a roll for Rare Iron sword [Wayward Guard].", RunExample(exampleDir, null, play));
        string alone = Path.Combine(Dir, "plugin-alone");
        Directory.CreateDirectory(alone);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ChestLootRoll.dll"), Path.Combine(alone, "ChestLootRoll.dll"), true);
        // Run with only ChestLootRoll.dll, the name falls back to the raw id stored in the item
        // data.
        Assert.Contains("Host started a roll for Rare Iron sword [WaywardGuard].", RunExample(exampleDir, alone, play));
    }

    [Fact]
    public void SoloTestMode_SkipsThePartyChecksWhenNobodyElseIsOn()
    {
        Assert.Contains("Join a party before rolling on loot.", Play("chest", "put SwordIron", "hover 0 0", "key R"));
        // Solo mode lets Host roll without a party and win by voting alone.
        Assert.Contains("HOST WINS IRON SWORD!", Play("set General SoloTestMode true", "key R", "click Greed"));

        Play("join Bob", "party Bob Host", "set Party OnlyPartyLeaderOpensBossChests true");
        Assert.Contains("Only the party leader", Play("chest boss"));
        // With no peers left, Host counts as alone, so solo mode also skips the boss chest leader
        // check.
        ZNet.instance.GetPeers().Clear();
        Assert.Contains("Host opened a boss chest.", Play("chest boss"));
    }

    [Fact]
    public void ItemCodec_KeepsEveryField_ReadsPastUnknownPrefabs_ComparesAndCleansTooltips()
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_durability = 42.5f; item.m_quality = 3; item.m_variant = 2; item.m_crafterID = 77; item.m_crafterName = "Ann";
        item.m_worldLevel = 4; item.m_pickedUp = true; item.m_cheated = true; item.m_equipped = true;
        item.m_customData = new Dictionary<string, string> { ["a"] = "1", ["b"] = null };
        // Round trip through bytes: m_equipped does not survive (it comes back false) and a null
        // custom data value comes back as an empty string.
        ItemDrop.ItemData copy = ItemCodec.ReadItem(new ZPackage(ItemCodec.ToBytes(item)));
        Assert.Equal(("SwordIron", 1, 42.5f, 3, 2, 77L, "Ann", (byte)4, true, true, false),
            (copy.m_dropPrefab.name, copy.m_stack, copy.m_durability, copy.m_quality, copy.m_variant, copy.m_crafterID,
             copy.m_crafterName, copy.m_worldLevel, copy.m_pickedUp, copy.m_cheated, copy.m_equipped));
        Assert.Equal(new Dictionary<string, string> { ["a"] = "1", ["b"] = "" }, copy.m_customData);

        ItemDrop.ItemData ghost = item.Clone();
        ghost.m_dropPrefab = new GameObject("Ghost");
        var pkg = new ZPackage();
        ItemCodec.WriteItem(pkg, ghost);
        // The int written after the item shows that the reader keeps its place in the package.
        pkg.Write(123);
        var read = new ZPackage(pkg.GetArray());
        // An unknown prefab gives null, but the item's bytes are still consumed, so the next read
        // gets 123.
        Assert.Null(ItemCodec.ReadItem(read));
        Assert.Equal(123, read.ReadInt());

        ItemDrop.ItemData worn = copy.Clone();
        worn.m_durability = 1f;
        worn.m_customData.Clear();
        // SameItem ignores durability and custom data but not the stack size.
        Assert.True(ItemCodec.SameItem(copy, worn));
        worn.m_stack = 2;
        Assert.False(ItemCodec.SameItem(copy, worn));

        // Align, sprite and the closing align tags go away, while <br>, a literal \n and <pos>
        // become line breaks. Color tags stay, the four line breaks after b collapse to one blank
        // line, and the trailing space is trimmed.
        Assert.Equal("<color=red>a</color>\nb\n\nc\nd", ItemCodec.CleanTooltip("<align=left><color=red>a</color><br>b\\n\n\n\n<sprite=1>c<pos=50%>d</align> "));
    }

    [Fact]
    public void EpicLootInfo_ReadsTheStoredMagicDataWithoutTheMod()
    {
        // Rarity 3 reads as Legendary with its colour, and SetID gives the set name; spaces in the
        // JSON don't matter.
        Assert.True(EpicLootInfo.TryRead(Magic("{\"Rarity\": 3, \"SetID\": \"Hunter\"}"), out EpicLootInfo.Info info));
        Assert.Equal(("Legendary", "#4AD8C8", "Hunter"), (info.RarityName, info.RarityColor, info.SetName));
        // A rarity outside the known ones falls back to Magic in white, and a null SetID gives a
        // null set name.
        Assert.True(EpicLootInfo.TryRead(Magic("{\"Rarity\":9,\"SetID\":null}"), out info));
        Assert.Equal(("Magic", "#FFFFFF", null), (info.RarityName, info.RarityColor, info.SetName));
        // JSON with no rarity is not treated as magic data.
        Assert.False(EpicLootInfo.TryRead(Magic("{\"Durability\":3}"), out _));
    }

    /// <summary>
    /// The chest currently open in the host's inventory screen; it throws if none is open.
    /// </summary>
    private static Inventory Chest => InventoryGui.instance.m_currentContainer.GetInventory();
    private static Inventory Bag => Player.m_localPlayer.GetInventory();
    /// <summary>
    /// First throws if no connected peer has that name.
    /// </summary>
    private static long Uid(string name) => ZNet.instance.GetPeers().First(p => p.m_playerName == name).m_uid;
    private static string Sep(string a, string b) => Path.DirectorySeparatorChar + a + Path.DirectorySeparatorChar + b + Path.DirectorySeparatorChar;

    private static ItemDrop.ItemData Magic(string json)
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab("Ruby").GetComponent<ItemDrop>().m_itemData.Clone();
        // EpicLootInfo reads its JSON from this custom data key.
        item.m_customData["randyknapp.mods.epicloot#EpicLoot.MagicItemComponent"] = json;
        return item;
    }

    /// <summary>
    /// Sends CLR_Req as another peer for the item in slot 0,0 of the open chest: the chest's ZDO
    /// id, two ints of 0, then the item.
    /// </summary>
    private static void RequestAs(string name)
    {
        var request = new ZPackage();
        Net.WriteId(request, InventoryGui.instance.m_currentContainer.m_nview.GetZDO().m_uid);
        request.Write(0);
        request.Write(0);
        ItemCodec.WriteItem(request, Chest.GetItemAt(0, 0));
        ZRoutedRpc.instance.HandleRPC(Uid(name), "CLR_Req", request.GetBase64());
    }

    private static void Vote(string name, int choice)
    {
        var pkg = new ZPackage();
        // Uses the local client's current roll id, so the vote targets the roll now running.
        pkg.Write(RollClient.CurrentRollId);
        pkg.Write(choice);
        ZRoutedRpc.instance.HandleRPC(Uid(name), "CLR_Vote", pkg.GetBase64());
    }

    private static void Chat(int kind, string name, string text)
    {
        var pkg = new ZPackage();
        pkg.Write(kind);
        pkg.Write(name);
        pkg.Write(text);
        // Sent as from the local peer, so the chat handler runs as it would for a server
        // broadcast.
        ZRoutedRpc.instance.HandleRPC(ZNet.GetUID(), "CLR_Chat", pkg.GetBase64());
    }

    /// <summary>
    /// Each line is one host command; the returned text is everything printed while they ran.
    /// </summary>
    private static string Play(params string[] lines) => Capture(() => { foreach (string line in lines) Host.Run(line); });

    private static string Capture(Action act)
    {
        TextWriter console = System.Console.Out;
        var output = new StringWriter();
        System.Console.SetOut(output);
        try { act(); }
        finally { System.Console.SetOut(console); }
        return output.ToString();
    }

    private static string RunExample(string exampleDir, string pluginsDir, string[] lines)
    {
        // A separate folder per plugin set keeps the two runs' config files apart.
        string cwd = Path.Combine(Dir, "example-" + (pluginsDir == null ? "full" : "alone"));
        Directory.CreateDirectory(cwd);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = cwd };
        start.ArgumentList.Add(Path.Combine(exampleDir, "example.dll"));
        if (pluginsDir != null) start.ArgumentList.Add(pluginsDir);
        using Process host = Process.Start(start);
        host.StandardInput.Write(string.Join("\n", lines) + "\n");
        // Closing stdin marks the end of the script, so the host stops after the last command.
        host.StandardInput.Close();
        // Reading all output before WaitForExit keeps a full output pipe from blocking the child
        // process forever.
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }

    /// <summary>
    /// Returns the queued values in order and ignores the bounds; when the queue runs out, Dequeue
    /// throws. Only Next(int, int) is overridden, so other Random calls still use the base
    /// generator.
    /// </summary>
    private class Scripted : System.Random
    {
        private readonly Queue<int> _next;
        public Scripted(params int[] next) { _next = new Queue<int>(next); }
        public override int Next(int minValue, int maxValue) => _next.Dequeue();
    }
}
