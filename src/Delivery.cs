namespace ItemDrawers
{
    /// <summary>
    /// Where items that leave a drawer, or do not fit into it, go.
    /// </summary>
    internal enum Delivery
    {
        /// <summary>Into the player's inventory.</summary>
        Inventory,
        /// <summary>Back to the player who sent them.</summary>
        Return,
        /// <summary>Dropped at the drawer.</summary>
        DropHere,
        /// <summary>Nowhere: a crafting station consumes them.</summary>
        Discard
    }
}
