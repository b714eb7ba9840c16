using HarmonyLib;

namespace ValheimMods.Common.Crafting
{
    // Registers each container once it has awoken.
    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    static class ContainerCreatedPatch
    {
        [HarmonyPostfix]
        static void AfterAwake(Container __instance) { NearbyStorage.Add(__instance); }
    }

    // Unregisters containers as they are destroyed. Pruning elsewhere catches
    // destruction without this callback.
    [HarmonyPatch(typeof(Container), nameof(Container.OnDestroyed))]
    static class ContainerDestroyedPatch
    {
        [HarmonyPrefix]
        static void BeforeDestroy(Container __instance) { NearbyStorage.Remove(__instance); }
    }
}
