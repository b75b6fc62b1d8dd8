using HarmonyLib;

namespace ItemDrawers;

/// <summary>While a craft or build check is active, adds the drawers' stock to the local player's item count.</summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
internal static class Inventory_CountItems_Patch
{
    // Only the player's own inventory, and only counts up to quality 1.
    private static void Postfix(Inventory __instance, string name, int quality, ref int __result)
    {
        // Drawer stock is added only for the local player's inventory and only for quality 0 or 1.
        if (CraftContext.Active && name != null && quality <= 1 && CraftContext.IsLocalInventory(__instance))
            __result += DrawerNetwork.CraftCount(name);
    }
}

/// <summary>
/// While a craft or build check is active, an item held only in the drawers counts as present
/// in the local player's inventory.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), new[] { typeof(string), typeof(bool) })]
internal static class Inventory_HaveItem_Patch
{
    private static void Postfix(Inventory __instance, string name, ref bool __result)
    {
        // This only turns false into true; a true result is never changed.
        if (!__result && CraftContext.Active && name != null && CraftContext.IsLocalInventory(__instance))
            __result = DrawerNetwork.CraftCount(name) > 0;
    }
}
