/*
 * Replaces the game's choice of ingredient for recipes that need only one of several ingredients.
 * This applies when crafting at a supported station from the local player's own inventory, so that
 * the choice also counts items in accessible nearby storage.
 */
using HarmonyLib;

namespace ValheimMods.Common.Crafting
{
    [HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem))]
    internal static class AlternativeIngredientPatch
    {
        [HarmonyPrefix]
        private static bool BeforeSelection(
            Player __instance,
            Inventory inventory,
            Recipe recipe,
            int qualityLevel,
            ref int amount,
            ref int extraAmount,
            int craftMultiplier,
            ref ItemDrop.ItemData __result)
        {
            // The using block always disposes the context, which restores the previous one,
            // whether or not the original method then runs.
            using (CraftingContext context = CraftingContext.Enter(__instance, recipe))
            {
                if (context == null ||
                    inventory != __instance.GetInventory() ||
                    !recipe.m_requireOnlyOneIngredient)
                {
                    return true;
                }
                __result = context.FirstIngredient(
                    recipe, qualityLevel, craftMultiplier, out amount, out extraAmount);
                return false;
            }
        }
    }
}
