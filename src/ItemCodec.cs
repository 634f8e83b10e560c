/*
 * Turns items into package data and back, and builds their names and tooltips. WriteItem and
 * ReadItem use one fixed field order, and ToBytes wraps WriteItem in a fresh package. ReadItem
 * rebuilds an item by cloning its prefab from ObjectDB and copying the saved fields onto the
 * clone. DisplayName extends BaseName with Epic Loot rarity and set details. Tooltip passes the
 * game's tooltip through CleanTooltip and falls back to DisplayName if building it throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pelsavex.ChestLootRoll;

internal static class ItemCodec
{
    internal static string PrefabName(ItemDrop.ItemData item)
    {
        if (item == null) return "";
        // The Unity object test treats a missing or destroyed prefab as absent, giving an empty
        // name, for which ReadItem finds no prefab.
        return item.m_dropPrefab ? item.m_dropPrefab.name : "";
    }

    internal static byte[] ToBytes(ItemDrop.ItemData item)
    {
        ZPackage pkg = new ZPackage();
        WriteItem(pkg, item);
        return pkg.GetArray();
    }

    internal static void WriteItem(ZPackage pkg, ItemDrop.ItemData item)
    {
        // Field order: prefab, stack, durability, quality, variant, crafter id, crafter name,
        // world level, picked-up, cheated, custom count, then key/value pairs.
        pkg.Write(PrefabName(item));
        pkg.Write(item.m_stack);
        pkg.Write(item.m_durability);
        pkg.Write(item.m_quality);
        pkg.Write(item.m_variant);
        // Crafter, world level, flags and custom data (magic affixes) travel too, so the
        // preview matches the item stored in the chest.
        pkg.Write(item.m_crafterID);
        // A null name or value is written as an empty string.
        pkg.Write(item.m_crafterName ?? "");
        pkg.Write(item.m_worldLevel);
        pkg.Write(item.m_pickedUp);
        pkg.Write(item.m_cheated);
        // Zero is written for null custom data, so the reader runs its loop zero times.
        pkg.Write(item.m_customData != null ? item.m_customData.Count : 0);
        if (item.m_customData != null)
        {
            foreach (KeyValuePair<string, string> kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value ?? "");
            }
        }
    }

    internal static ItemDrop.ItemData ReadItem(ZPackage pkg)
    {
        // Matches WriteItem's order exactly - keep the two in lockstep.
        string prefab = pkg.ReadString();
        int stack = pkg.ReadInt();
        float durability = pkg.ReadSingle();
        int quality = pkg.ReadInt();
        int variant = pkg.ReadInt();
        long crafterID = pkg.ReadLong();
        string crafterName = pkg.ReadString();
        int worldLevel = pkg.ReadInt();
        bool pickedUp = pkg.ReadBool();
        bool cheated = pkg.ReadBool();

        // The result always gets a dictionary, empty when no entries were sent.
        int customCount = pkg.ReadInt();
        Dictionary<string, string> custom = new Dictionary<string, string>();
        for (int i = 0; i < customCount; i++)
        {
            string key = pkg.ReadString();
            string val = pkg.ReadString();
            // Entries with empty keys are dropped, and a repeated key keeps its last value.
            if (!string.IsNullOrEmpty(key)) custom[key] = val;
        }

        // Every field is read before these checks, so the package is already past this item when
        // null is returned, and any later data still reads correctly.
        if (ObjectDB.instance == null) return null;
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        if (go == null) return null;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;

        // Cloning keeps the prefab's own item data untouched by the changes below.
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = go;
        // A stack of zero or less becomes 1.
        item.m_stack = Mathf.Max(1, stack);
        item.m_durability = durability;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        // The byte cast keeps the low 8 bits, so 257 becomes 1.
        item.m_worldLevel = (byte)worldLevel;
        item.m_pickedUp = pickedUp;
        item.m_cheated = cheated;
        // Forced off so the rebuilt copy is never treated as worn.
        item.m_equipped = false;
        item.m_customData = custom;
        return item;
    }

    internal static bool SameItem(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        if (a == null || b == null) return false;
        // Only prefab, stack, quality and variant are compared, so items differing in durability,
        // crafter or custom data still count as the same.
        return PrefabName(a) == PrefabName(b) && a.m_stack == b.m_stack &&
               a.m_quality == b.m_quality && a.m_variant == b.m_variant;
    }

    // True for items carrying Epic Loot (or similar) magic data. Checks common
    // custom-data keys; extendable if another magic mod uses a different key.
    internal static bool IsMagic(ItemDrop.ItemData item)
    {
        if (item == null || item.m_customData == null) return false;
        foreach (string key in item.m_customData.Keys)
        {
            if (key == null) continue;
            // Any key containing EpicLoot in any case matches, including EpicLootInfo's magic-data
            // key.
            if (key.IndexOf("EpicLoot", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (key == "MagicItem" || key == "epicloot") return true;
        }
        return false;
    }

    // Base name with quantity, no magic/set affixes. Used for the player's own item.
    internal static string BaseName(ItemDrop.ItemData item)
    {
        if (item == null) return "item";
        string n = Localization.instance != null
            ? Localization.instance.Localize(item.m_shared.m_name)
            : item.m_shared.m_name;
        // A stack of 5 adds " x5"; a stack of 1 adds nothing.
        if (item.m_stack > 1) n = n + " x" + item.m_stack;
        return n;
    }

    // Name with Epic Loot rarity / set prefixed when the stack is a magic item.
    internal static string DisplayName(ItemDrop.ItemData item)
    {
        if (item == null) return "item";
        string n = BaseName(item);
        EpicLootInfo.Info magic;
        if (EpicLootInfo.TryRead(item, out magic) && magic.Magic)
        {
            // The rarity goes first and the set name is bracketed at the end, as in "Rare Axe
            // [Set]".
            n = magic.RarityName + " " + n;
            if (!string.IsNullOrEmpty(magic.SetName)) n = n + " [" + magic.SetName + "]";
        }
        return n;
    }

    internal static string Tooltip(ItemDrop.ItemData item)
    {
        if (item == null) return "";
        try
        {
            string tt = item.GetTooltip(-1);
            if (Localization.instance != null) tt = Localization.instance.Localize(tt);
            return CleanTooltip(tt);
        }
        catch
        {
            // Any exception while building or localizing the tooltip gives the display name
            // instead.
            return DisplayName(item);
        }
    }

    // Vanilla tooltips use TextMeshPro rich text. Strip the markup that plain uGUI Text
    // cannot render and collapse runs of blank lines.
    private static readonly System.Text.RegularExpressions.Regex PosTag =
        new System.Text.RegularExpressions.Regex(@"</?pos[^>]*>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Tags not listed here, such as color, b, i and size, are kept.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex UnsupportedTag =
        new System.Text.RegularExpressions.Regex(@"</?(align|voffset|offset|indent|line-height|margin|width|sprite|link|alpha|mark|cspace|mspace|noparse|nobr|page|space|lowercase|uppercase|smallcaps)[^>]*>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex ExtraNewlines =
        new System.Text.RegularExpressions.Regex(@"\n{3,}",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    internal static string CleanTooltip(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        // Escaped \n sequences become real newlines first, so the later passes and the blank-line
        // collapse see them.
        string s = raw.Replace("\\n", "\n");
        s = s.Replace("<br>", "\n").Replace("<br/>", "\n").Replace("<BR>", "\n").Replace("<BR/>", "\n");
        // A pos tag is replaced by a newline rather than deleted, which keeps the text on either
        // side of it apart.
        s = PosTag.Replace(s, "\n");
        s = UnsupportedTag.Replace(s, "");
        // Three or more newlines in a row shrink to two, leaving at most one blank line.
        s = ExtraNewlines.Replace(s, "\n\n");
        return s.Trim();
    }
}
