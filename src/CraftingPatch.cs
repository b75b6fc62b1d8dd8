/*
 * Routes the local player's crafting through the drawers. Cost checks run between
 * CraftContext.Enter and Exit, and resource consumption is replaced by Consume, which pays each
 * requirement from the inventory first and asks DrawerNetwork for the rest. The bool that Enter
 * returns reaches Exit through Harmony's __state, and Exit runs in a finalizer, so it is reached
 * even when the original throws.
 */
using HarmonyLib;
using UnityEngine;

namespace ItemDrawers
{
    /// <summary>
    /// A recipe is paid from the player's inventory first, and what is still missing is
    /// taken from the drawers near the player.
    /// </summary>
    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    internal static class Player_ConsumeResources_Patch
    {
        private static bool Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            // Other players, a disabled setting or a null array fall through to the game's own
            // ConsumeResources unchanged.
            if (!ModConfig.CraftFromDrawers.Value || __instance != Player.m_localPlayer || requirements == null) return true;

            // Returning false makes Harmony skip the original, so Consume must pay the whole cost
            // itself.
            CraftContext.Without(() => Consume(__instance, requirements, qualityLevel, itemQuality, multiplier));
            return false;
        }

        private static void Consume(Player player, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            Inventory inventory = player.GetInventory();

            foreach (Piece.Requirement res in requirements)
            {
                // At a station, only requirements whose m_upgraderResource matches the station's
                // m_upgrader are paid; with no station, upgrader resources are skipped.
                if (station != null && station.m_upgrader != res.m_upgraderResource) continue;
                if (station == null && res.m_upgraderResource) continue;
                if (res.m_resItem == null) continue;

                // Example: GetAmount gives 5 at this quality and multiplier is 2, so 10 are
                // needed; zero or less pays nothing.
                int needed = res.GetAmount(qualityLevel) * multiplier;
                if (needed <= 0) continue;

                string prefab = res.m_resItem.m_itemData.m_shared.m_name;
                // If the inventory holds 4 matching items, those 4 are removed and the other 6 are
                // requested from the drawers by the item's shared name.
                int taken = Mathf.Min(needed, inventory.CountItems(prefab, itemQuality, true));
                if (taken > 0)
                {
                    inventory.RemoveItem(prefab, taken, itemQuality, true);
                }
                int remaining = needed - taken;
                if (remaining > 0)
                {
                    DrawerNetwork.TakeForCraft(prefab, remaining);
                }
            }
        }
    }

    /// <summary>
    /// Recipe checks also count the items kept in the nearby drawers.
    /// </summary>
    [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
    internal static class Player_HaveRequirementItems_Patch
    {
        private static void Prefix(Player __instance, out bool __state)
        {
            __state = CraftContext.Enter(__instance);
        }

        /// <summary>
        /// Returning __exception unchanged rethrows any error from the original after Exit has run.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception, bool __state)
        {
            CraftContext.Exit(__state);
            return __exception;
        }
    }

    /// <summary>Piece cost checks: same idea.</summary>
    [HarmonyPatch(typeof(Player), "HaveRequirements", new System.Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class Player_HaveRequirementsPiece_Patch
    {
        private static void Prefix(Player __instance, out bool __state)
        {
            __state = CraftContext.Enter(__instance);
        }

        private static System.Exception Finalizer(System.Exception __exception, bool __state)
        {
            CraftContext.Exit(__state);
            return __exception;
        }
    }
}
