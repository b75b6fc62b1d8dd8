/*
 * SlotRef pairs a drawer with a compartment index and forwards each read to that drawer, so values
 * are fetched anew on every access. StockEntry is a plain holder for one item's totals.
 */
using UnityEngine;

namespace ItemDrawers
{
    /// <summary>
    /// One compartment of a drawer and the item kept there.
    /// </summary>
    internal readonly struct SlotRef
    {
        internal readonly Drawer Drawer;
        internal readonly int Slot;

        internal SlotRef(Drawer drawer, int slot)
        {
            Drawer = drawer;
            Slot = slot;
        }

        /// <summary>
        /// Each access calls the drawer again; a default SlotRef has a null Drawer and throws here.
        /// </summary>
        internal string Item { get { return Drawer.GetItem(Slot); } }
        internal string Data { get { return Drawer.GetData(Slot); } }
        internal int Count { get { return Drawer.GetCount(Slot); } }
        internal bool IsFree { get { return Drawer.IsFree(Slot); } }

        internal bool Holds(string prefab, string data)
        {
            return Drawer.Holds(Slot, prefab, data);
        }
    }

    /// <summary>One item kept by the nearby drawers.</summary>
    internal sealed class StockEntry
    {
        internal string Prefab;
        internal string Data;
        internal ItemDrop Drop;
        internal int Count;
        internal int Compartments;
        internal string LocalName;
    }
}
