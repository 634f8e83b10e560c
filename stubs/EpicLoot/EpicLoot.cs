// Stand-in for the Epic Loot magic-item mod, not the mod itself: reads an item's stored magic data and names its
// rarity and set, with only the members the plugin reaches by reflection.
using System.Collections.Generic;
using System.Text.Json;
using BepInEx;

namespace EpicLoot
{
    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic, Ancient }

    public class MagicItem
    {
        public ItemRarity Rarity;
        public string SetID;
    }

    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.0.0")]
    public class EpicLoot : BaseUnityPlugin
    {
        private static readonly string[] Colors = { "Blue", "Yellow", "Purple", "Teal", "Orange", "Red" };
        public static string GetRarityColor(ItemRarity rarity) => Colors[(int)rarity];
        public static string GetRarityDisplayName(ItemRarity rarity) => rarity.ToString();
    }

    public static class ItemDataExtensions
    {
        private const string MagicKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";

        /// <summary>The item's magic data, or null for an item without any.</summary>
        public static MagicItem GetMagicItem(this ItemDrop.ItemData item)
        {
            if (item.m_customData == null || !item.m_customData.TryGetValue(MagicKey, out string json)) return null;
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (!root.TryGetProperty("Rarity", out JsonElement rarity)) return null;
            return new MagicItem
            {
                Rarity = (ItemRarity)rarity.GetInt32(),
                SetID = root.TryGetProperty("SetID", out JsonElement set) && set.ValueKind == JsonValueKind.String ? set.GetString() : null,
            };
        }
    }
}

namespace EpicLoot.LegendarySystem
{
    public class LegendarySetInfo
    {
        public string Name;
    }

    public static class UniqueLegendaryHelper
    {
        public static readonly IDictionary<string, LegendarySetInfo> AllSets = new Dictionary<string, LegendarySetInfo>
        {
            ["WaywardGuard"] = new LegendarySetInfo { Name = "Wayward Guard" },
            ["DragonSlayer"] = new LegendarySetInfo { Name = "Dragon Slayer" },
        };
    }
}
