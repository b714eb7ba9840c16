/*
 * Keeps NearbyStorage's container set in step with the world. Each container is added when it
 * wakes and removed just before it is destroyed, and both steps invalidate NearbyStorage's cached
 * nearby list.
 */
using HarmonyLib;

namespace ValheimMods.Common.Crafting
{
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerCreatedPatch
    {
        [HarmonyPostfix]
        private static void AfterAwake(Container __instance)
        {
            NearbyStorage.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.OnDestroyed))]
    internal static class ContainerDestroyedPatch
    {
        [HarmonyPrefix]
        private static void BeforeDestroy(Container __instance)
        {
            NearbyStorage.Remove(__instance);
        }
    }
}
