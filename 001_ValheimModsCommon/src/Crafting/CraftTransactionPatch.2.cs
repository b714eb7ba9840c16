using System;
using HarmonyLib;

namespace ValheimMods.Common.Crafting
{
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    static class CraftTransactionPatch
    {
        // Execution calls Player crafting APIs after this patch; those
        // nested calls must remain native and consume reserved inputs.
        [HarmonyPrefix]
        static bool BeforeCraft(InventoryGui __instance, Player player)
        {
            if (!CraftingContext.IsStationRecipe(player, __instance.m_craftRecipe)
                || StorageCrafting.IsExecuting) return true;
            if (StorageCrafting.IsPending) return false;
            // No-cost and no-workbench crafting stay with vanilla.
            if (player.NoCostCheat()
                || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return true;

            RecipeStorage.StartCraft(__instance, player);
            return false;
        }

        // Logs exceptions thrown while crafting.
        [HarmonyFinalizer]
        static void AfterCraft(Exception __exception)
        {
            if (__exception != null) RecipeStorage.LogError($"Crafting failed: {__exception}");
        }
    }
}
