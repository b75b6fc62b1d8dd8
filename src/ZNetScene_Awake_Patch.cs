/*
 * After each ZNetScene Awake, passes the scene to DrawerPrefabs.Build, imported through using
 * static.
 */
using HarmonyLib;
using static ItemDrawers.DrawerPrefabs;

namespace ItemDrawers
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Patch
    {
        private static void Postfix(ZNetScene __instance)
        {
            Build(__instance);
        }
    }
}
