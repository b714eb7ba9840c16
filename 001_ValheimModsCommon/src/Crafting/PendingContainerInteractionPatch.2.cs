using HarmonyLib;
using UnityEngine;

namespace ValheimMods.Common.Crafting
{
    // Prevent manual use while recipe execution owns the same storage.
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    static class PendingContainerInteractionPatch
    {
        [HarmonyPrefix]
        static bool BeforeInteract(Container __instance, Humanoid character,
            bool hold, ref bool __result)
        {
            if (!StorageCrafting.IsBusy(__instance))
            {
                StorageCrafting.PrepareManualOpen(__instance, character, hold);
                return true;
            }
            character.Message(MessageHud.MessageType.Center, "$msg_inuse");
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
    static class PendingCraftPatch
    {
        [HarmonyPrefix]
        static bool BeforePress()
        {
            if (!StorageCrafting.IsPending) return true;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return false;
        }
    }
}
