/*
 * Holds a crafting context open for the length of two game calls. Each prefix enters one and
 * passes it to a finalizer through Harmony's __state, and the finalizer disposes it even when the
 * original method throws.
 */
using HarmonyLib;

namespace ValheimMods.Common.Crafting
{
    // Requirement checks and the requirement display also count nearby storage.
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
    static class RequirementCheckPatch
    {
        [HarmonyPrefix]
        static void BeforeCheck(Player __instance, Recipe __0, bool discover,
            out CraftingContext __state)
        {
            // Discovery checks get no context, so only real requirement checks count storage.
            __state = discover ? null : CraftingContext.Enter(__instance, __0);
        }

        /// <summary>
        /// Null-conditional because the prefix may have stored null.
        /// </summary>
        [HarmonyFinalizer]
        static void AfterCheck(CraftingContext __state) { __state?.Dispose(); }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
    static class RequirementDisplayPatch
    {
        [HarmonyPrefix]
        static void BeforeDisplay(Player player, bool craft, out CraftingContext __state)
        {
            var gui = InventoryGui.instance;
            // A context is entered only for the crafting view while the inventory GUI is shown;
            // otherwise it stays null and the finalizer does nothing.
            __state = !craft || gui == null || !InventoryGui.IsVisible() ? null
                : CraftingContext.Enter(player, gui.m_selectedRecipe.Recipe);
        }

        [HarmonyFinalizer]
        static void AfterDisplay(CraftingContext __state) { __state?.Dispose(); }
    }
}
