/*
 * Guards opening a container. If StorageCrafting reports the container busy, the player sees the
 * in-use message and the game's interaction is skipped but reported as handled. Otherwise
 * StorageCrafting is told about the manual open and the game proceeds normally. While a storage
 * craft is pending, the craft button is refused with the same in-use message.
 */
using HarmonyLib;

namespace ValheimMods.Common.Crafting
{
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class PendingContainerInteractionPatch
    {
        [HarmonyPrefix]
        private static bool BeforeInteract(
            Container __instance,
            Humanoid character,
            bool hold,
            ref bool __result)
        {
            if (!StorageCrafting.IsBusy(__instance))
            {
                StorageCrafting.PrepareManualOpen(__instance, character, hold);
                return true;
            }

            character.Message(MessageHud.MessageType.Center, "$msg_inuse", 0, null, false);
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
    internal static class PendingCraftPatch
    {
        [HarmonyPrefix]
        private static bool BeforePress()
        {
            if (!StorageCrafting.IsPending)
            {
                return true;
            }

            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_inuse", 0, null, false);
            return false;
        }
    }
}
