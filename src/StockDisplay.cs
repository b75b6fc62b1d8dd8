namespace ItemDrawers
{
    /// <summary>
    /// What the cost of a recipe or a building piece shows next to the amount it needs.
    /// </summary>
    internal enum StockDisplay
    {
        /// <summary>needed/in inventory+in drawers.</summary>
        Split,
        /// <summary>needed/in inventory and drawers together.</summary>
        Total,
        /// <summary>Only the amount needed, as in the vanilla game.</summary>
        Off
    }
}
