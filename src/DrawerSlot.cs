using UnityEngine;

namespace ItemDrawers;

/// <summary>
/// One compartment of a drawer: its own collider lets the hover ray pick the compartment directly,
/// and hover and interaction are forwarded to the drawer with the compartment's index.
/// </summary>
public class DrawerSlot : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>Compartment index.</summary>
    public int m_slot;

    private Drawer _drawer;
    /// <summary>
    /// The parent lookup is cached. Unity's null check also covers a destroyed drawer, in which
    /// case the lookup runs again.
    /// </summary>
    private Drawer Owner => _drawer != null ? _drawer : _drawer = GetComponentInParent<Drawer>();

    /// <summary>
    /// Every member degrades to an empty or false result when no Drawer is found above this object.
    /// </summary>
    public string GetHoverText() => Owner != null ? Owner.GetHoverText(m_slot) : string.Empty;
    public string GetHoverName() => Owner != null ? Owner.DisplayName : string.Empty;
    public float GetHoverOffset() => 0f;
    public bool Interact(Humanoid user, bool hold, bool alt) => Owner != null && Owner.Interact(m_slot, user, hold, alt);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => Owner != null && Owner.UseItem(m_slot, user, item);
}
