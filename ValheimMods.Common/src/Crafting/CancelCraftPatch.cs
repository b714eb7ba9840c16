/*
 * Calls StorageCrafting.Cancel just before the game handles the craft cancel button; the game's
 * own handling still runs afterwards.
 */
using HarmonyLib;

namespace ValheimMods.Common.Crafting
{
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftCancelPressed))]
    internal static class CancelCraftPatch
    {
        [HarmonyPrefix]
        private static void BeforeCancel()
        {
            StorageCrafting.Cancel();
        }
    }
}
