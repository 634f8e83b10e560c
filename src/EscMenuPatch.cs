using HarmonyLib;
using UnityEngine;

namespace Pelsavex.ChestLootRoll;

// Swallow Menu.Update's ESC while the confirm dialog or the roll window is open.
[HarmonyPatch(typeof(Menu), "Update")]
internal static class EscMenuPatch
{
    static bool Prefix()
    {
        if (ConfirmDialog.IsOpen)
        {
            if (Input.GetKeyDown(KeyCode.Escape)) ConfirmDialog.Hide();
            // Skipping Menu.Update for the frame keeps ESC from also opening the pause menu.
            return false;
        }

        if (!RollWindow.IsOpen) return true;
        if (!Input.GetKeyDown(KeyCode.Escape)) return true;
        RollClient.Escape();
        return false;
    }
}
