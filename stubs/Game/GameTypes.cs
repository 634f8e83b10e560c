// Stand-in for the game's own classes, in the global namespace as the plugin uses them; not the game. Only the
// members the plugin calls and the few a host needs to set up a world. No networking: ZRoutedRpc runs calls meant
// for this machine and hands the ones meant for other players to the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>A binary package: writes and reads the same field types in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public int GetPos() => (int)m_stream.Position;
    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
}

public record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = new ZDOID(0, 0);
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public void Set(int hash, int value) => m_ints[hash] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId;

    public ZDO CreateNewZDO()
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++m_nextId) };
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

public class ZNet
{
    public static ZNet instance;
    private static long s_uid;
    private readonly bool m_server, m_dedicated;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public ZNet(long uid, bool server, bool dedicated)
    {
        s_uid = uid;
        m_server = server;
        m_dedicated = dedicated;
    }

    public static long GetUID() => s_uid;
    public bool IsServer() => m_server;
    public bool IsDedicated() => m_dedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    /// <summary>A client is connected to the server alone.</summary>
    public ZNetPeer GetServerPeer() => m_server ? null : m_peers.FirstOrDefault();
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public Vector3 m_refPos;
    public ZDOID m_characterID;
    /// <summary>Ready once the player's character is in the world.</summary>
    public bool IsReady() => m_characterID != ZDOID.None;
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    public readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();
    /// <summary>An RPC for another player: (their uid, name, parameters), for the host to read.</summary>
    public event Action<long, string, object[]> RemoteCall;

    /// <summary>
    /// Handlers get the caller's objects directly, cast to T, instead of values serialized and read
    /// back as in the game, so a handler sees the very object passed to InvokeRoutedRPC.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, p) => f(sender, (T)p[0]);

    public long GetServerPeerID() => ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == ZNet.GetUID() || targetPeerID == Everybody) HandleRPC(ZNet.GetUID(), methodName, parameters);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToList())
            if (targetPeerID == Everybody || targetPeerID == peer.m_uid) RemoteCall?.Invoke(peer.m_uid, methodName, parameters);
    }

    /// <summary>An RPC arriving from sender, run by its registered handler.</summary>
    public void HandleRPC(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Action<long, object[]> f)) f(sender, parameters);
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    public readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();
    public readonly Dictionary<ZDOID, GameObject> m_instances = new Dictionary<ZDOID, GameObject>();
    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject go) ? go : null;
    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out GameObject go) ? go : null;
}

/// <summary>Gives its object a new ZDO and registers it in the scene.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO();
        ZNetScene.instance.m_instances[m_zdo.m_uid] = gameObject;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;

    /// <summary>The world has started; plugins patch in here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    public long m_playerID;
    public long GetPlayerID() => m_playerID;
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory(8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_name;
    public long m_playerID;

    public static List<Player> GetAllPlayers() => UnityEngine.Object.FindObjectsOfType<Player>().ToList();
    public string GetPlayerName() => m_name;
    public long GetPlayerID() => m_playerID;
    public void Message(MessageHud.MessageType type, string msg) => System.Console.WriteLine("[hint] " + msg);
}

public class Container : MonoBehaviour
{
    public int m_width = 5, m_height = 2;
    public GameObject m_wagon;
    public ZNetView m_nview;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Opens the chest in the inventory window.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Only a held interaction is refused; unlike the game's Interact, nothing checks ward
        // access or whether this player may open the chest before it opens.
        if (hold) return false;
        InventoryGui.instance.m_currentContainer = this;
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public bool m_placedByPlayer;
    public bool IsPlacedByPlayer() => m_placedByPlayer;
}

/// <summary>A width x height grid of item stacks.</summary>
public class Inventory
{
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height) { m_width = width; m_height = height; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>Tops up stacks of the same prefab, then fills free slots; adds nothing and returns false when the
    /// whole stack doesn't fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        List<ItemDrop.ItemData> same = m_inventory.Where(i => i.m_dropPrefab == item.m_dropPrefab && i.m_stack < max).ToList();
        List<Vector2i> free = Enumerable.Range(0, m_width * m_height).Select(n => new Vector2i(n % m_width, n / m_width))
            .Where(p => GetItemAt(p.x, p.y) == null).ToList();
        if (same.Sum(i => max - i.m_stack) + free.Count * max < item.m_stack) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in same)
        {
            int n = Math.Min(left, max - stack.m_stack);
            stack.m_stack += n;
            left -= n;
        }
        for (int k = 0; left > 0; k++)
        {
            ItemDrop.ItemData piece = item.Clone();
            piece.m_stack = Math.Min(left, max);
            piece.m_gridPos = free[k];
            m_inventory.Add(piece);
            left -= piece.m_stack;
        }
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed();
        return removed;
    }

    /// <summary>Nothing listens here; the game redraws on it.</summary>
    public void Changed() { }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Puts the item on the ground, where the host lists it.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(item.m_dropPrefab ? item.m_dropPrefab.name : "item");
        go.transform.position = position;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public byte m_worldLevel;
        public bool m_pickedUp, m_cheated, m_equipped;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>A plain tooltip, with the rich-text tags the game's tooltips carry.</summary>
        public string GetTooltip(int stackOverride = -1) =>
            "<align=left>" + m_shared.m_name + "\n\n\n\nQuality: <color=orange>" + m_quality + "</color><br>Durability: "
            + (int)m_durability + "<pos=50%>Stack: " + m_stack + "/" + m_shared.m_maxStackSize + "</align>";
    }
}

public class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    /// <summary>Names here are plain text already.</summary>
    public string Localize(string text) => text;
}

public static class StringExtensionMethods
{
    /// <summary>The same on every machine (FNV-1a), unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // This gives other values than the game's GetStableHashCode, which uses a different
            // formula, so a hash computed here differs from the game's for the same string.
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public class InventoryGui
{
    public static InventoryGui instance;
    public Container m_currentContainer;
    public InventoryGrid m_containerGrid = new InventoryGrid();
    /// <summary>
    /// Visible only while a chest is open in this stub, whereas the game's inventory window also
    /// shows when the player opens their own inventory with no chest.
    /// </summary>
    public static bool IsVisible() => instance != null && instance.m_currentContainer != null;
}

public class InventoryGrid
{
    public InventoryElement m_hovered;
    public InventoryElement GetHoveredElement() => m_hovered;
    public Vector2i GetElementPos(InventoryElement element) => element.m_pos;
}

public class InventoryElement
{
    public Vector2i m_pos;
}

public class Chat
{
    public static Chat instance;
    public float m_hideTimer;
    /// <summary>
    /// Always false here, whereas the game's Chat reports true while its input field has focus.
    /// </summary>
    public bool HasFocus() => false;
    public void AddString(string text) => System.Console.WriteLine("[chat] " + text);
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public static class Console
{
    public static bool IsVisible() => false;
}

public static class TextInput
{
    public static bool IsVisible() => false;
}

public class Menu : MonoBehaviour
{
    /// <summary>Escape opens the pause menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) System.Console.WriteLine("[menu] The pause menu opened.");
    }
}
