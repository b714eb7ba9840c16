/*
 * Harmony patches that suspend the local player's game controls while the picker blocks input.
 * Controller input checks report false and the menu update is skipped. While the picker is open,
 * the mouse cursor is unlocked and shown instead of being captured. Player input checks are passed
 * to the preview's own filter rather than cleared here.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimMods.Common.InputSelection
{
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class PreviewControllerInputPatch
    {
        [HarmonyPostfix]
        private static void AfterInputChecked(PlayerController __instance, ref bool __result)
        {
            // Only the controller on the local player is overridden; other characters' controllers
            // keep their result.
            if (InputPickerPreview.BlocksInput && __instance.GetComponent<Player>() == Player.m_localPlayer)
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
    internal static class PreviewCursorPatch
    {
        [HarmonyPrefix]
        private static bool BeforeCursorUpdated()
        {
            if (!InputPickerPreview.IsOpen)
            {
                return true;
            }

            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            return false;
        }
    }

    [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
    internal static class PreviewMenuPatch
    {
        [HarmonyPrefix]
        private static bool BeforeMenuUpdated()
        {
            return !InputPickerPreview.BlocksInput;
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class PreviewPlayerInputPatch
    {
        [HarmonyPostfix]
        private static void AfterInputChecked(Player __instance, ref bool __result)
        {
            InputPickerPreview.FilterPlayerInput(__instance, ref __result);
        }
    }
}
