namespace ItemDrawers
{
    /// <summary>
    /// Marks when the game is measuring or spending the materials of a recipe, so the local player's inventory can also count
    /// the drawers that are around: only while that is happening and only for the local player.
    /// </summary>
    internal static class CraftContext
    {
        private static int _depth;

        internal static bool Active => _depth > 0 && ModConfig.CraftFromDrawers.Value;

        /// <summary>
        /// Only when it is the local player crafting: anything else has to be untouched.
        /// </summary>
        internal static bool Enter(Player? player)
        {
            if (player == null || player != Player.m_localPlayer) return false;
            _depth++;
            return true;
        }

        internal static void Exit(bool entered)
        {
            if (entered && _depth > 0) _depth--;
        }

        /// <summary>
        /// Runs an action with the drawers left out of the count.
        /// </summary>
        internal static void Without(System.Action action)
        {
            int saved = _depth;
            _depth = 0;
            try { action(); }
            finally { _depth = saved; }
        }

        internal static bool IsLocalInventory(Inventory inventory)
        {
            return Player.m_localPlayer != null && inventory == Player.m_localPlayer.GetInventory();
        }
    }
}
