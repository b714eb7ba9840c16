using HarmonyLib;

namespace ValheimMods.Common.Crafting
{
    // Cancelling the craft also cancels a pending storage-aware craft.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftCancelPressed))]
    static class CancelCraftPatch
    {
        [HarmonyPrefix]
        static void BeforeCancel() { StorageCrafting.Cancel(); }
    }
}
