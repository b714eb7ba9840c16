using HarmonyLib;

namespace ValheimMods.Common.Crafting
{
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] {
        typeof(string), typeof(int), typeof(int), typeof(bool)
    })]
    static class InventoryConsumePatch
    {
        [HarmonyPrefix]
        static bool BeforeRemove(Inventory __instance, string name, int amount,
            int itemQuality, bool worldLevelBased)
        {
            var context = CraftingContext.Current;
            if (!StorageCrafting.IsExecuting || context?.Plan == null
                || __instance != context.LocalPlayer.GetInventory()) return true;
            // While executing, ingredients taken from the player's inventory
            // are consumed from the reserved plan instead.
            context.Plan.Consume(name, amount, itemQuality, worldLevelBased);
            return false;
        }
    }
}
