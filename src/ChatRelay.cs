/*
 * Formats a received package (a kind int, a name, a message) as a chat line: kind 2 becomes an
 * upper-case yellow shout, any other kind is white, and an empty name shows as Loot.
 */
using UnityEngine;

namespace Pelsavex.ChestLootRoll;

internal static class ChatRelay
{
    internal static void OnChat(ZPackage pkg)
    {
        int kind = pkg.ReadInt();
        string name = pkg.ReadString();
        string msg = pkg.ReadString();

        // All three fields are already read, so the package is consumed even when this returns
        // early.
        if (Chat.instance == null) return;

        string who = string.IsNullOrEmpty(name) ? "Loot" : name;
        bool shout = kind == 2;
        Color col = kind == 2 ? Color.yellow : Color.white;
        string txt = shout ? msg.ToUpperInvariant() : msg;

        string line = "<color=orange>" + who + "</color>: <color=#" +
                      ColorUtility.ToHtmlStringRGBA(col) + ">" + txt + "</color>";
        Chat.instance.AddString(line);
        Chat.instance.m_hideTimer = 0f;
    }
}
