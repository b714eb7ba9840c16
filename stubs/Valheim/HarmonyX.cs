/*
 * Stand-in for the one member of BepInEx's Harmony build (HarmonyX) that the plug-ins call and
 * that Lib.Harmony lacks: UnpatchSelf, which removes every patch made under this instance's id.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
