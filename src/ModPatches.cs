using HarmonyLib;

namespace ItemDrawers
{
    // Finishes the drawer prefabs once the object database is there.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_Patch
    {
        private static void Postfix()
        {
            DrawerPrefabs.TryFinalize();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_Patch
    {
        private static void Postfix()
        {
            DrawerPrefabs.TryFinalize();
        }
    }
}
