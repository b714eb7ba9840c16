/*
 * Routes the game's crafting inventory calls through the current crafting context. While a storage
 * craft executes with a plan, removals from the local player's inventory are replaced by consuming
 * the planned portions. While storage counts are on, item counts for that inventory also include
 * matching items in accessible containers, so requirement checks see both sources.
 */
using System;
using HarmonyLib;

namespace ValheimMods.Common.Crafting
{
    [HarmonyPatch(
        typeof(Inventory),
        nameof(Inventory.RemoveItem),
        new Type[]
        {
            typeof(string), typeof(int), typeof(int), typeof(bool)
        })]
    internal static class InventoryConsumePatch
    {
        [HarmonyPrefix]
        private static bool BeforeRemove(
            Inventory __instance,
            string name,
            int amount,
            int itemQuality,
            bool worldLevelBased)
        {
            CraftingContext context = CraftingContext.Current;
            // Only the local player's inventory is intercepted, and only during execution with a
            // plan; calls on other inventories run normally.
            if (!StorageCrafting.IsExecuting || context?.Plan == null ||
                __instance != context.LocalPlayer.GetInventory())
            {
                return true;
            }

            context.Plan.Consume(name, amount, itemQuality, worldLevelBased);
            return false;
        }
    }

    [HarmonyPatch(
        typeof(Inventory),
        nameof(Inventory.CountItems),
        new Type[] { typeof(string), typeof(int), typeof(bool) })]
    internal static class InventoryCountPatch
    {
        [HarmonyPostfix]
        private static void AfterCount(
            Inventory __instance,
            string name,
            int quality,
            bool matchWorldLevel,
            ref int __result)
        {
            CraftingContext context = CraftingContext.Current;
            if (context?.IncludeStorageCounts == true &&
                __instance == context.LocalPlayer.GetInventory())
            {
                // checked makes an overflowing combined total throw rather than wrap.
                __result = checked(__result + context.CountStorage(
                    name, quality, matchWorldLevel));
            }
        }
    }
}
