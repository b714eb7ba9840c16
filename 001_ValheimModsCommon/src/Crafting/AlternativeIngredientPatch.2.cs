using HarmonyLib;

namespace ValheimMods.Common.Crafting
{
    // Valheim's selector only tests several candidate amounts. Replacing it
    // with the exact amount lets shared containers provide the missing quantity.
    [HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem))]
    static class AlternativeIngredientPatch
    {
        [HarmonyPrefix]
        static bool BeforeSelection(Player __instance, Inventory inventory,
            Recipe recipe, int qualityLevel, ref int amount,
            ref int extraAmount, int craftMultiplier,
            ref ItemDrop.ItemData __result)
        {
            using (var context = CraftingContext.Enter(__instance, recipe))
            {
                if (context == null || inventory != __instance.GetInventory()
                    || !recipe.m_requireOnlyOneIngredient) return true;

                __result = context.FirstIngredient(recipe, qualityLevel,
                    craftMultiplier, out amount, out extraAmount);
                return false;
            }
        }
    }
}
