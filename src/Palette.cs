using UnityEngine;

namespace ItemDrawers
{
    /// <summary>
    /// Colours of the count and of the fill bar on a drawer's front.
    /// </summary>
    internal static class Palette
    {
        internal static readonly Color CountText = new Color(1f, 0.93f, 0.78f, 1f);
        internal static readonly Color BarBack = new Color(0f, 0f, 0f, 0.55f);
        internal static readonly Color BarFill = new Color(0.95f, 0.72f, 0.25f, 0.95f);
        internal static readonly Color BarFull = new Color(0.9f, 0.3f, 0.2f, 0.95f);
    }
}
