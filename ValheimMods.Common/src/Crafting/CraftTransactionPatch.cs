/*
 * Intercepts the game's craft action for supported station recipes and hands it to
 * RecipeStorage.StartCraft instead. The original method runs when the recipe is not supported,
 * when a storage craft is already executing, or when crafting costs nothing. While a craft is
 * pending, further craft presses are ignored. The finalizer logs any exception thrown by the craft
 * without swallowing it.
 */
using System;
using HarmonyLib;

namespace ValheimMods.Common.Crafting
{
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CraftTransactionPatch
    {
        [HarmonyPrefix]
        private static bool BeforeCraft(InventoryGui __instance, Player player)
        {
            if (!CraftingContext.IsStationRecipe(player, __instance.m_craftRecipe) ||
                StorageCrafting.IsExecuting)
            {
                return true;
            }

            if (StorageCrafting.IsPending)
            {
                return false;
            }

            if (player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
            {
                return true;
            }

            RecipeStorage.StartCraft(__instance, player);
            return false;
        }

        [HarmonyFinalizer]
        private static void AfterCraft(Exception __exception)
        {
            if (__exception != null)
            {
                RecipeStorage.LogError($"Crafting failed: {__exception}");
            }
        }
    }
}
