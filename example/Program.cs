// The host's part: loads the plugin as the mod loader does and plays the game and the other players, on the
// stand-ins in stubs/. One command a line on standard input, each followed by one frame. See README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Drives the plugin from text commands: Start builds one world, Run turns each input line into a
/// call of Do followed by one engine frame, and PrintRemote stands in for the other players'
/// machines. PrintRemote prints what every RPC addressed to them carries and notes the roll ids
/// that the vote command later sends back.
/// </summary>
public static class Host
{
    private const string Usage = "commands: join NAME [METRES] | party NAME... | chest [dungeon|placed|cart|boss] | put ITEM [COUNT] [RARITY [SET]]"
        + " | bag ITEM [COUNT] | hover X Y | take X Y | key KEY | click LABEL | vote NAME need|greed|pass | set SECTION KEY VALUE"
        + " | wait SECONDS | show";
    /// <summary>
    /// The custom-data key under which put and bag store a rarity and an optional set id as a small
    /// JSON object, and which Name prints back after the stack size.
    /// </summary>
    private const string MagicKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";
    private const int BossLootMark = 186620331;   // the ZDO key a boss loot chest is marked with
    private static readonly Vector3 ChestSpot = new Vector3(0f, 0f, 2f);
    /// <summary>
    /// Holds the roll id from the latest CLR_Open sent to each peer uid; vote needs it to answer
    /// that roll, and Start clears it because peers and rolls belong to one world.
    /// </summary>
    private static readonly Dictionary<long, string> LastRoll = new Dictionary<long, string>();

    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"));
        System.Console.WriteLine(Usage);
        // Reads until standard input ends, one command per line; Run skips a blank line without
        // running a frame.
        for (string line; (line = System.Console.ReadLine()) != null;) Run(line);
    }

    /// <summary>Loads the plugins once, after the game's menu, then starts a new world: a listen server with the
    /// local player Host, a few items and a chest prefab. Game.Start runs on the first frame.</summary>
    public static void Start(string pluginsDir)
    {
        // Plugins load only on the first Start, since Chainloader fills PluginInfos once; a later
        // Start keeps the loaded plugins and rebuilds only the world below.
        if (Chainloader.PluginInfos.Count == 0)
        {
            Object.DontDestroyOnLoad(new GameObject("Menu").AddComponent<Menu>().gameObject);
            Chainloader.Start(pluginsDir);
        }
        EngineLoop.NewScene();
        LastRoll.Clear();
        // This machine is uid 1 and a listen server (server but not dedicated); join hands the
        // other peers uids from 2 upward.
        ZNet.instance = new ZNet(1, true, false);
        ZDOMan.instance = new ZDOMan();
        ZNetScene.instance = new ZNetScene();
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZRoutedRpc.instance.RemoteCall += PrintRemote;
        ObjectDB.instance = new ObjectDB();
        InventoryGui.instance = new InventoryGui();
        Chat.instance = new Chat();
        AddItemPrefab("SwordIron", "Iron sword", 1);
        AddItemPrefab("Coins", "Coins", 999);
        AddItemPrefab("Amber", "Amber", 50);
        AddItemPrefab("Ruby", "Ruby", 50);
        GameObject chest = Prefab("piece_chest_wood");
        chest.AddComponent<ZNetView>();
        chest.AddComponent<Container>();
        ZNetScene.instance.m_namedPrefabs[chest.name] = chest;
        Player.m_localPlayer = AddCharacter("Host", Vector3.zero);
        new GameObject("_GameMain").AddComponent<Game>().GetPlayerProfile().m_playerID = Player.m_localPlayer.GetPlayerID();
        EngineLoop.Frame();
    }

    public static void Run(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        // Only these four exception types count as a bad command and print the usage; any other
        // exception leaves Run and ends the program.
        try { Do(w); }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is InvalidOperationException)
        { Say("? " + e.Message + "\n" + Usage); }
        // One frame runs after every non-blank command, even one reported as bad, so Update
        // methods see each command's result before the next line is read.
        EngineLoop.Frame();
    }

    private static void Do(string[] w)
    {
        Container open = InventoryGui.instance.m_currentContainer;
        switch (w[0].ToLowerInvariant())
        {
            case "join":
                // The peer count plus two: with Host at uid 1, the first joiner gets 2 and the
                // second 3.
                long uid = ZNet.instance.GetPeers().Count + 2;
                // The optional distance becomes an X offset: "join P2 12" puts P2 at (12, 0, 2),
                // 12 m from the chest spot; without it the player stands 5 m away.
                Vector3 pos = ChestSpot + new Vector3(w.Length > 2 ? Number(w[2]) : 5f, 0f, 0f);
                Player p = AddCharacter(w[1], pos);
                ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = uid, m_playerName = w[1], m_refPos = pos, m_characterID = p.m_nview.GetZDO().m_uid });
                Say(w[1] + " joined, " + Math.Sqrt((pos - ChestSpot).sqrMagnitude) + " m from the chest spot.");
                break;
            case "party":
                // The party mod is reached by reflection and called through dynamic, so no
                // compile-time reference is needed; when Type.GetType cannot find the type, the ?.
                // leaves server null.
                dynamic server = Type.GetType("SocialSystem.Server.SocialServer, SocialSystem")?.GetField("Instance").GetValue(null);
                if (server == null) { Say("The party mod is not loaded."); break; }
                // Every name must match a player or FindPlayer throws; with no names at all,
                // ids[0] throws IndexOutOfRangeException, which Run reports.
                long[] ids = w.Skip(1).Select(n => FindPlayer(n).GetPlayerID()).ToArray();
                server.FormParty(ids[0], ids);
                Say(w[1] + " leads a party of " + string.Join(", ", w.Skip(1)) + ".");
                break;
            case "chest":
                string kind = w.Length > 1 ? w[1].ToLowerInvariant() : "dungeon";
                if (!new[] { "dungeon", "placed", "cart", "boss" }.Contains(kind)) throw new ArgumentException("no chest kind " + kind);
                var go = new GameObject("chest (" + kind + ")");
                go.transform.position = ChestSpot;
                go.AddComponent<ZNetView>();
                Container c = go.AddComponent<Container>();
                // Each kind differs by one mark only: a Piece placed by a player, the chest as its
                // own wagon, or the boss-loot int set to 1 in its ZDO; a dungeon chest has none.
                if (kind == "placed") go.AddComponent<Piece>().m_placedByPlayer = true;
                if (kind == "cart") c.m_wagon = go;
                if (kind == "boss") c.m_nview.GetZDO().Set(BossLootMark, 1);
                if (c.Interact(Player.m_localPlayer, false, false)) Say("Host opened a " + kind + " chest.");
                break;
            case "put":
                if (open == null) { Say("No chest is open."); break; }
                AddItem(open.GetInventory(), w);
                break;
            case "bag":
                AddItem(Player.m_localPlayer.GetInventory(), w);
                break;
            case "hover":
                InventoryGui.instance.m_containerGrid.m_hovered = new InventoryElement { m_pos = new Vector2i(int.Parse(w[1]), int.Parse(w[2])) };
                break;
            // take moves an item out of the open chest into Host's bag; when the bag cannot hold
            // the whole stack, the item is dropped at Host's position instead of being lost.
            case "take":
                ItemDrop.ItemData item = open?.GetInventory().GetItemAt(int.Parse(w[1]), int.Parse(w[2]));
                if (item == null) Say("Nothing there.");
                else if (!open.GetInventory().RemoveItem(item)) Say("It won't come out of the chest.");
                else if (Player.m_localPlayer.GetInventory().AddItem(item)) Say("Host takes " + Name(item) + ".");
                else ItemDrop.DropItem(item, item.m_stack, Player.m_localPlayer.transform.position, Quaternion.identity);
                break;
            case "key":
                Input.Press(Enum.Parse<KeyCode>(w[1], true));
                break;
            case "click":
                string label = string.Join(" ", w.Skip(1));
                // A button is found by its label: a Text equal to the label ignoring case whose
                // parent has a Button; the first such match is used.
                Button button = Object.FindObjectsOfType<Text>().Where(t => t.text.Equals(label, StringComparison.OrdinalIgnoreCase))
                    .Select(t => t.transform.parent?.gameObject.GetComponent<Button>()).FirstOrDefault(b => b != null);
                if (button == null) Say("No button " + label + " is shown.");
                else if (!button.interactable) Say("The button " + label + " can't be pressed.");
                else button.onClick.Invoke();
                break;
            case "vote":
                ZNetPeer voter = ZNet.instance.GetPeers().First(v => v.m_playerName.Equals(w[1], StringComparison.OrdinalIgnoreCase));
                // The word's index is the vote number sent: pass 1, greed 2, need 3; an unknown
                // word gives -1 and is refused below.
                int choice = Array.IndexOf(new[] { "", "pass", "greed", "need" }, w[2].ToLowerInvariant());
                if (choice < 1 || !LastRoll.TryGetValue(voter.m_uid, out string roll)) throw new ArgumentException("no such vote or roll");
                var vote = new ZPackage();
                vote.Write(roll);
                vote.Write(choice);
                // The vote is packed as roll id, then choice, and handed to the local handler as a
                // base64 string, as though it had come from the voter's uid.
                ZRoutedRpc.instance.HandleRPC(voter.m_uid, "CLR_Vote", vote.GetBase64());
                break;
            case "set":
                var entry = Chainloader.PluginInfos["pelsavex.ChestLootRoll"].Instance.Config[w[1], w[2]] ?? throw new ArgumentException("no setting " + w[1] + " " + w[2]);
                // The text is converted with the invariant culture, then clamped to the setting's
                // range and saved, so the line below prints the stored value, not the typed one.
                entry.SetSerializedValue(w[3]);
                Say(entry.Section + "." + entry.Key + " = " + entry.GetSerializedValue());
                break;
            case "wait":
                // wait advances game time directly; the frame after it lets timers compare against
                // the later time.
                Time.time += Number(w[1]);
                break;
            case "show":
                if (open != null) Say("open chest: " + Slots(open.GetInventory()));
                Say("Host's bag: " + Slots(Player.m_localPlayer.GetInventory()));
                foreach (Container other in Object.FindObjectsOfType<Container>().Where(o => o != open))
                    Say("chest at " + other.transform.position + ": " + Slots(other.GetInventory()));
                foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>())
                    Say("on the ground at " + drop.transform.position + ": " + Name(drop.m_itemData));
                foreach (Text t in Object.FindObjectsOfType<Text>())
                {
                    Button b = t.transform.parent?.gameObject.GetComponent<Button>();
                    string rgba = ColorUtility.ToHtmlStringRGBA(t.color);
                    string colour = rgba == "FFFFFFFF" ? "" : " (#" + rgba + ")";
                    Say(b == null ? "window: " + t.text.Replace("\n", " / ") + colour : "window button: [" + t.text + "]" + (b.interactable ? "" : " (can't be pressed)"));
                }
                break;
            default:
                Say(Usage);
                break;
        }
    }

    /// <summary>What an RPC carries for another player, read the way RollClient and ChatRelay read it.</summary>
    private static void PrintRemote(long uid, string rpc, object[] args)
    {
        // ZRoutedRpc hands over parameters as they were passed, and every RPC read here carries
        // one base64 string, decoded into a package and read field by field in the sender's order.
        var pkg = new ZPackage((string)args[0]);
        string what = "";
        switch (rpc)
        {
            case "CLR_Open":
                // The roll id is kept for vote; fields must be read in order, so the long after
                // the starter is read and dropped.
                LastRoll[uid] = pkg.ReadString();
                string starter = pkg.ReadString();
                pkg.ReadLong();
                what = "roll window for " + pkg.ReadString() + ", started by " + starter + ", " + pkg.ReadSingle() + "s";
                break;
            case "CLR_Chat":
                what = "kind " + pkg.ReadInt() + ", " + pkg.ReadString() + ": " + pkg.ReadString();
                break;
            case "CLR_Give":
                int kind = pkg.ReadInt();
                if (kind == 1) { pkg.ReadLong(); pkg.ReadUInt(); }
                if (kind == 2) { pkg.ReadString(); pkg.ReadLong(); pkg.ReadUInt(); pkg.ReadInt(); pkg.ReadInt(); }
                // How many items follow depends on the kind: kind 3 sends a count first, kind 6
                // none, every other kind one. For kind 1, a long and a uint are skipped above,
                // then one item is read.
                int count = kind == 3 ? pkg.ReadInt() : kind == 6 ? 0 : 1;
                what = "kind " + kind + ":" + string.Concat(Enumerable.Range(0, count).Select(_ => " " + WireItem(pkg.ReadByteArray())));
                break;
            case "CLR_Lock":
                what = pkg.ReadBool() ? "slot locked" : "slot unlocked";
                break;
        }
        // Each call names a single peer's uid, even for a broadcast, because InvokeRoutedRPC
        // raises the event once per peer.
        Say("-> " + ZNet.instance.GetPeer(uid).m_playerName + ": " + rpc + " " + what);
    }

    private static string WireItem(byte[] data)
    {
        var pkg = new ZPackage(data);
        return pkg.ReadString() + " x" + pkg.ReadInt();
    }

    private static void AddItem(Inventory inv, string[] w)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(w[1]) ?? throw new ArgumentException("no item " + w[1]);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = w.Length > 2 ? int.Parse(w[2]) : 1;
        if (w.Length > 3)
            item.m_customData[MagicKey] = "{\"Rarity\":" + int.Parse(w[3]) + ",\"SetID\":" + (w.Length > 4 ? "\"" + w[4] + "\"" : "null") + "}";
        // Inventory.AddItem adds nothing unless the whole stack fits, so a refused item goes
        // nowhere.
        if (!inv.AddItem(item)) Say("That doesn't fit.");
    }

    private static void AddItemPrefab(string name, string displayName, int maxStack)
    {
        GameObject go = Prefab(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.SharedData { m_name = displayName, m_maxStackSize = maxStack };
        // The drop prefab is this object itself, which Inventory.AddItem compares to decide which
        // existing stacks to top up.
        drop.m_itemData.m_dropPrefab = go;
        ObjectDB.instance.m_items.Add(go);
    }

    /// <summary>Prefabs stay inactive, out of the scene.</summary>
    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    private static Player AddCharacter(string name, Vector3 pos)
    {
        var go = new GameObject(name);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        Player p = go.AddComponent<Player>();
        p.m_name = name;
        // Ids grow from 1000 with the number of players, so they stay unique as long as no
        // character is removed.
        p.m_playerID = 1000 + Player.GetAllPlayers().Count;
        return p;
    }

    private static Player FindPlayer(string name) =>
        Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerName().Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException("no player " + name);

    private static string Slots(Inventory inv) => inv.GetAllItems().Count == 0 ? "empty"
        : string.Join(", ", inv.GetAllItems().Select(i => "[" + i.m_gridPos.x + "," + i.m_gridPos.y + "] " + Name(i)));

    private static string Name(ItemDrop.ItemData i) =>
        i.m_shared.m_name + " x" + i.m_stack + (i.m_customData.TryGetValue(MagicKey, out string magic) ? " " + magic : "");

    /// <summary>
    /// Parsed with the invariant culture, so "2.5" means two and a half whatever the machine's
    /// locale.
    /// </summary>
    private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static void Say(string text) => System.Console.WriteLine(text);
}
