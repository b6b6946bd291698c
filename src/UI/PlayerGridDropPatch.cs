/*
 * Before the game handles a click on the player's inventory grid, lets the trade window drop its
 * held offer item there. When the window takes the click, the game's own handling is skipped.
 */
using HarmonyLib;
using UnityEngine;

namespace GalviVik.UI
{
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    internal static class PlayerGridDropPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
        {
            if (grid != __instance.m_playerGrid)
                return true;

            return !TradeWindow.TryDropHeldOnPlayerGrid(item, pos);
        }
    }
}
