using System.Linq;
using TMPro;
using UnityEngine;

namespace ItemDrawers;

/// <summary>
/// Fonts for the drawer texts, taken from what the game has already loaded.
/// </summary>
internal static class Fonts
{
    private static TMP_FontAsset _numbers;

    /// <summary>
    /// The game's Norse font, bold if loaded; otherwise the container title's font, an Averia font, or any loaded font.
    /// </summary>
    internal static TMP_FontAsset Numbers
    {
        get
        {
            // The Unity null check also treats a destroyed font asset as missing, so the search
            // runs again.
            if (_numbers != null) return _numbers;
            // Finds loaded font assets whether or not they are used in the current scene.
            var loaded = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            // Prefer the bold Norse font, then any Norse font, then the container title's font.
            _numbers = loaded.FirstOrDefault(f => f.name.IndexOf("Norse", System.StringComparison.OrdinalIgnoreCase) >= 0 && f.name.IndexOf("Bold", System.StringComparison.OrdinalIgnoreCase) >= 0)
                ?? loaded.FirstOrDefault(f => f.name.IndexOf("Norse", System.StringComparison.OrdinalIgnoreCase) >= 0)
                ?? (InventoryGui.instance != null ? InventoryGui.instance.m_containerName.font : null)
                ?? loaded.FirstOrDefault(f => f.name.IndexOf("Averia", System.StringComparison.OrdinalIgnoreCase) >= 0)
                ?? loaded.FirstOrDefault();
            return _numbers;
        }
    }
}
