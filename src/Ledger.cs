/*
 * Shows, on hover, how many drawers from the shared Drawer.All set lie within the configured
 * ledger range, and opens LedgerPanel for this ledger when the local player uses it. Awake caches
 * the network view and piece; hover and interaction both do nothing until that view is valid.
 */
using UnityEngine;

namespace ItemDrawers;

/// <summary>
/// A piece that counts the drawers within range and opens a panel over them for the local player.
/// </summary>
public class Ledger : MonoBehaviour, Hoverable, Interactable
{
    private ZNetView _nview;
    private Piece _piece;

    /// <summary>
    /// Falls back to a fixed name when no Piece component was found.
    /// </summary>
    internal string DisplayName => _piece != null ? _piece.m_name : "Drawer Ledger";

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _piece = GetComponent<Piece>();
    }

    public string GetHoverText()
    {
        if (_nview == null || !_nview.IsValid())
        {
            return string.Empty;
        }

        float range = ModConfig.LedgerRange.Value;
        int drawers = 0;
        foreach (Drawer drawer in Drawer.All)
        {
            if (drawer != null && drawer.IsValid && Vector3.Distance(drawer.transform.position, transform.position) <= range)
            {
                drawers++;
            }
        }

        string body = $"{DisplayName}\n<color=#a0a0a0>{drawers} drawers within {range:0} m</color>\n";
        return ItemInfo.Localize(body + "[<color=yellow><b>$KEY_Use</b></color>] Open");
    }

    public string GetHoverName()
    {
        return DisplayName;
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Returning false leaves held presses, other players and unready views unhandled.
        if (hold || _nview == null || !_nview.IsValid() || !(user is Player player) || player != Player.m_localPlayer)
        {
            return false;
        }

        // Inside a ward the player has no access to, the panel stays shut.
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
        {
            // Reports the use as handled even though no panel opens.
            return true;
        }

        LedgerPanel.Open(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
