using HarmonyLib;
using UnityEngine;

namespace ItemDrawers;

/// <summary>Adds the per-game components and renders the piece icons once the game starts.</summary>
[HarmonyPatch(typeof(Game), "Start")]
internal static class Game_Start_Patch
{
    /// <summary>
    /// Icons are rendered once per game start, after the prefabs were built for the scene.
    /// </summary>
    private static void Postfix(Game __instance)
    {
        __instance.gameObject.AddComponent<DrawerPickup>();
        __instance.gameObject.AddComponent<ModNetwork>();
        __instance.gameObject.AddComponent<ConfigSync>();
        DrawerPrefabs.RenderIcons();
    }
}

/// <summary>Closes the ledger window together with the inventory GUI.</summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
internal static class InventoryGui_Hide_Patch
{
    private static void Postfix() => LedgerPanel.Close();
}

/// <summary>
/// With the ledger open, a move-click on an item in the player's inventory stores the whole stack
/// in the drawers instead of the game's own handling.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
internal static class InventoryGui_OnSelectedItem_Patch
{
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item,
        InventoryGrid.Modifier mod, GameObject ___m_dragGo)
    {
        // In every case other than a plain move-click on the player's own grid, returning true
        // leaves the game's handling in place.
        if (!LedgerPanel.IsOpen || mod != InventoryGrid.Modifier.Move || item == null ||
            ___m_dragGo != null || grid != __instance.m_playerGrid)
            return true;

        LedgerPanel.StoreStack(item);
        // Returning false skips the game's own handler for this click.
        return false;
    }
}

/// <summary>Opening a container closes the ledger window.</summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
internal static class InventoryGui_Show_Patch
{
    private static void Postfix(Container container)
    {
        // A null container means the plain inventory was opened, so the ledger stays open.
        if (container != null)
            LedgerPanel.Close();
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
internal static class InventoryGui_SetupRequirement_Patch
{
    /// <summary>
    /// __state records whether this call entered the craft context, so the finalizer exits exactly
    /// that entry.
    /// </summary>
    private static void Prefix(Player player, out bool __state) => __state = CraftContext.Enter(player);

    private static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, bool __result, bool __state)
    {
        var display = ModConfig.ShowStock.Value;
        if (!__state || !__result || display == StockDisplay.Off || req?.m_resItem == null) return;

        var amountText = elementRoot.Find("res_amount")?.GetComponent<TMPro.TMP_Text>();
        if (amountText == null || !int.TryParse(amountText.text, out int needed)) return;

        string item = req.m_resItem.m_itemData.m_shared.m_name;
        int inInventory = 0;
        // Counted without our hook, so the inventory figure does not already include the drawers.
        CraftContext.Without(() => inInventory = player.GetInventory().CountItems(item));
        int held = DrawerNetwork.CraftCount(item);

        // needed/stock: one total, or inventory+drawers while the drawers hold some.
        string stock = display == StockDisplay.Total || held <= 0
            ? Compact(inInventory + held)
            : Compact(inInventory) + "+" + Compact(held);

        FitToBox(amountText);
        amountText.text = needed + "/" + stock;
    }

    /// <summary>
    /// A finalizer also runs when SetupRequirement throws, so the context is always exited. The
    /// exception is passed on unchanged.
    /// </summary>
    private static System.Exception Finalizer(System.Exception __exception, bool __state)
    {
        CraftContext.Exit(__state);
        return __exception;
    }

    /// <summary>Shortens large counts so they fit the amount box.</summary>
    private static string Compact(int count) => count >= 1000000 ? (count / 1000000) + "M" : count >= 10000 ? (count / 1000) + "k" : count.ToString();

    /// <summary>
    /// Lets the amount text shrink to fit its box instead of wrapping; set up once per text.
    /// </summary>
    private static void FitToBox(TMPro.TMP_Text text)
    {
        // Auto-sizing doubles as the "already set up" marker, so the original size is captured
        // only once. A size of 20 gives a range of 10 to 20.
        if (text.enableAutoSizing) return;
        text.fontSizeMax = text.fontSize;
        text.fontSizeMin = text.fontSize * 0.5f;
        text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        text.enableAutoSizing = true;
    }
}
