using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Pelsavex.ChestLootRoll;

// Reads Epic Loot magic info from an item if Epic Loot is present. Reflection is used so
// this mod has no hard dependency on Epic Loot's assembly. If Epic Loot's internal API
// ever changes shape, the whole call fails closed and shows the base (non-magic) item
// unchanged.
internal static class EpicLootInfo
{
    internal struct Info
    {
        public bool Magic;
        public string RarityName;   // e.g. "Rare"
        public string RarityColor;  // e.g. "#FFD54A"
        public string SetName;      // e.g. "Wayward Guard"
    }

    // Modern Epic Loot stores magic data in custom item data under this key.
    private const string MagicKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";

    /// <summary>
    /// Returns true only for items with magic data; the JSON fallback runs only when the reflection
    /// path returns false.
    /// </summary>
    internal static bool TryRead(ItemDrop.ItemData item, out Info info)
    {
        info = default;
        if (item == null) return false;

        // Prefer Epic Loot's own API when it is loaded.
        if (TryReadViaEpicLoot(item, out info)) return info.Magic;

        // Fallback: parse the serialized magic data straight off the item.
        if (TryReadFromJson(item, out info)) return info.Magic;

        return false;
    }

    // With Epic Loot: use the shipped extension method then resolve display names.
    private static bool TryReadViaEpicLoot(ItemDrop.ItemData item, out Info info)
    {
        info = default;
        try
        {
            Type ext = Type.GetType("EpicLoot.ItemDataExtensions, EpicLoot");
            if (ext == null) return false;
            MethodInfo getMagic = ext.GetMethod("GetMagicItem", BindingFlags.Public | BindingFlags.Static);
            if (getMagic == null) return false;

            // Null means Epic Loot sees no magic on the item, which drops through to the JSON
            // fallback.
            object magic = getMagic.Invoke(null, new object[] { item });
            if (magic == null) return false;

            object rarityObj = magic.GetType().GetField("Rarity")?.GetValue(magic);
            // -1 marks an unknown rarity; the fallbacks then give "Magic" and "#FFFFFF".
            int rarity = rarityObj != null ? Convert.ToInt32(rarityObj) : -1;
            string setId = magic.GetType().GetField("SetID")?.GetValue(magic) as string;

            string color = null;
            string name = null;
            Type epicLoot = Type.GetType("EpicLoot.EpicLoot, EpicLoot");
            if (epicLoot != null && rarityObj != null)
            {
                // Looked up by the rarity's runtime type, so a changed signature leaves getColor or
                // getDisplayName null instead of throwing.
                MethodInfo getColor = epicLoot.GetMethod("GetRarityColor", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { rarityObj.GetType() }, null);
                MethodInfo getDisplayName = epicLoot.GetMethod("GetRarityDisplayName", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { rarityObj.GetType() }, null);
                if (getColor != null) color = getColor.Invoke(null, new[] { rarityObj }) as string;
                if (getDisplayName != null) name = getDisplayName.Invoke(null, new[] { rarityObj }) as string;
            }

            // Any non-null magic object counts as magic, even when no name or colour could be
            // resolved.
            info.Magic = true;
            info.RarityName = LocalizeOrFallback(name, rarity);
            info.RarityColor = NormalizeColor(color, rarity);
            info.SetName = SetDisplayName(setId);
            return true;
        }
        catch
        {
            return false; // fail closed -> base item
        }
    }

    // Fallback when Epic Loot is not loaded at runtime: pull Rarity/SetID out of the raw
    // magic data stored in the item's custom data.
    private static bool TryReadFromJson(ItemDrop.ItemData item, out Info info)
    {
        info = default;
        if (item.m_customData == null) return false;
        if (!item.m_customData.TryGetValue(MagicKey, out string json) || string.IsNullOrEmpty(json))
            return false;

        int rarity = ReadIntField(json, "Rarity");
        string setId = ReadStringField(json, "SetID");
        // Neither field found means no usable magic data, so the item is treated as plain.
        if (rarity < 0 && string.IsNullOrEmpty(setId)) return false;

        info.Magic = true;
        info.RarityName = LocalizeOrFallback(null, rarity);
        info.RarityColor = NormalizeColor(null, rarity);
        info.SetName = SetDisplayName(setId);
        return true;
    }

    // Unique set id -> friendly set name ("Wayward Guard").
    private static string SetDisplayName(string setId)
    {
        if (string.IsNullOrEmpty(setId)) return null;
        try
        {
            FieldInfo f = Type.GetType("EpicLoot.LegendarySystem.UniqueLegendaryHelper, EpicLoot")
                              ?.GetField("AllSets", BindingFlags.Public | BindingFlags.Static);
            var all = f?.GetValue(null) as IDictionary;
            // A missing helper, unknown set or empty name all fall back to the raw set id.
            if (all != null && all.Contains(setId))
            {
                object set = all[setId];
                string name = set?.GetType().GetField("Name")?.GetValue(set) as string;
                if (!string.IsNullOrEmpty(name)) return Localize(name);
            }
        }
        catch { /* fall through to raw id */ }
        return setId;
    }

    // Epic Loot stores localization tokens ("$item_magic_rarity_legendary") as display
    // strings. Localize a token, and fall back to built-in English names when the
    // localization table cannot resolve one (e.g. before it is loaded).
    private static string LocalizeOrFallback(string token, int rarity)
    {
        if (!string.IsNullOrEmpty(token))
        {
            string localized = Localize(token);
            if (!string.IsNullOrEmpty(localized) && localized != token) return localized;
            // An unresolved "$" token is replaced by the English name, e.g. rarity 3 gives
            // "Legendary"; other text is kept as returned.
            if (token.StartsWith("$", StringComparison.Ordinal)) return FallbackName(rarity);
            return localized;
        }
        return FallbackName(rarity);
    }

    /// <summary>
    /// Both arrays are indexed by the rarity int and must keep the same order and length.
    /// </summary>
    private static readonly string[] RarityNames = { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" };
    private static readonly string[] RarityColors = { "#4D88FF", "#FFD54A", "#C56CFF", "#4AD8C8", "#FF9A3C", "#E23B3B" };

    private static string FallbackName(int rarity) =>
        rarity >= 0 && rarity < RarityNames.Length ? RarityNames[rarity] : "Magic";

    private static string NormalizeColor(string color, int rarity)
    {
        // "white" is ignored so the rarity colour is used instead.
        if (!string.IsNullOrEmpty(color) && color != "white")
        {
            // Resolve named colors to hex whenever the mapping is known, so the result
            // works in plain uGUI Text as well as in rich text that understands names.
            if (color[0] != '#' && ColorUtility.TryParseHtmlString(NamedToHex(color), out _))
                return NamedToHex(color);
            // A leading '#' is accepted without parsing; any other string must parse as a Unity
            // colour.
            if (color[0] == '#' || ColorUtility.TryParseHtmlString(color, out _)) return color;
        }
        // e.g. rarity 1 with no usable colour gives "#FFD54A".
        return rarity >= 0 && rarity < RarityColors.Length ? RarityColors[rarity] : "#FFFFFF";
    }

    private static string NamedToHex(string name)
    {
        // Case-sensitive: "purple" does not match.
        switch (name)
        {
            case "Red": return "#E23B3B";
            case "Orange": return "#FF9A3C";
            case "Yellow": return "#FFD54A";
            case "Green": return "#4CAF50";
            case "Teal": return "#4AD8C8";
            case "Blue": return "#4D88FF";
            case "Indigo": return "#6C63FF";
            case "Purple": return "#C56CFF";
            case "Pink": return "#FF7AB6";
            case "Gray": return "#9E9E9E";
            default: return name;
        }
    }

    private static string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || Localization.instance == null) return text;
        return Localization.instance.Localize(text);
    }

    // Minimal JSON scalar extraction. Rarity is an int enum; SetID a string or null.
    private static int ReadIntField(string json, string field)
    {
        string key = "\"" + field + "\"";
        // Takes the first match anywhere in the text, nested objects included.
        int k = json.IndexOf(key, StringComparison.Ordinal);
        if (k < 0) return -1;
        int colon = json.IndexOf(':', k);
        if (colon < 0) return -1;
        int i = colon + 1;
        while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
        int start = i;
        while (i < json.Length && (char.IsDigit(json[i]) || json[i] == '-')) i++;
        return int.TryParse(json.Substring(start, i - start), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : -1;
    }

    private static string ReadStringField(string json, string field)
    {
        string key = "\"" + field + "\"";
        int k = json.IndexOf(key, StringComparison.Ordinal);
        if (k < 0) return null;
        int colon = json.IndexOf(':', k);
        if (colon < 0) return null;
        int v = colon + 1;
        while (v < json.Length && char.IsWhiteSpace(json[v])) v++;
        if (v >= json.Length || json[v] != '"') return null;   // null or non-string value
        int end = json.IndexOf('"', v + 1);
        if (end < 0) return null;
        string val = json.Substring(v + 1, end - v - 1);
        // An empty string value is returned as null, the same as a missing field.
        return string.IsNullOrEmpty(val) ? null : val;
    }
}
