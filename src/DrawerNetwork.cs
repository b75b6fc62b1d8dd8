using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ItemDrawers;

/// <summary>
/// Operations across the available drawers. Every operation works on the slots of the
/// drawers within range, nearest drawer first.
/// </summary>
internal static class DrawerNetwork
{
    private static readonly Dictionary<string, int> CraftCounts = new();
    private static int _craftFrame = -1,
        _craftVersion = -1;
    private static int _version;

    internal static void Invalidate()
    {
        _version++;
    }

    /// <summary>
    /// Every slot within <paramref name="range"/>, nearest drawer first. With
    /// <paramref name="accessible"/>, drawers in warded areas the player cannot use are skipped.
    /// </summary>
    internal static List<SlotRef> Slots(Vector3 center, float range, bool accessible)
    {
        var slots = new List<SlotRef>();
        float rangeSq = range * range;
        foreach (var drawer in Drawer
            .All.Where(d => d != null && d.IsValid)
            .Select(d => (Drawer: d, Distance: (d.transform.position - center).sqrMagnitude))
            .Where(t => t.Distance <= rangeSq)
            .OrderBy(t => t.Distance)
            .Select(t => t.Drawer))
        {
            if (accessible && !PrivateArea.CheckAccess(drawer.transform.position, 0f, false, false))
            {
                continue;
            }
            for (int i = 0; i < drawer.Slots; i++)
            {
                slots.Add(new SlotRef(drawer, i));
            }
        }
        return slots;
    }

    /// <summary>
    /// What the crafting menu should treat as already on hand. Counted once for the whole menu and
    /// refreshed with it, because measuring per recipe would rescan the world for every list entry on
    /// every refresh.
    /// </summary>
    internal static int CraftCount(string sharedName)
    {
        var player = Player.m_localPlayer;
        if (player == null || string.IsNullOrEmpty(sharedName) || !ModConfig.CraftFromDrawers.Value)
        {
            return 0;
        }

        if (_craftFrame != Time.frameCount || _craftVersion != _version)
        {
            _craftFrame = Time.frameCount;
            _craftVersion = _version;
            CraftCounts.Clear();
            foreach (var slot in Slots(player.transform.position, ModConfig.CraftRange.Value, accessible: true))
            {
                int held = slot.Count;
                var key = held > 0 ? ItemInfo.SharedName(slot.Item) : null;
                if (key != null)
                {
                    CraftCounts.TryGetValue(key, out int current);
                    CraftCounts[key] = current + held;
                }
            }
        }
        return CraftCounts.TryGetValue(sharedName, out int found) ? found : 0;
    }

    /// <summary>
    /// Takes this item out of nearby drawers for a craft, returning how many were removed. Discarded
    /// rather than delivered somewhere: the crafting station consumes them inside this same call, so
    /// handing them to the inventory would only invite a duplicate.
    /// </summary>
    internal static int TakeForCraft(string sharedName, int amount)
    {
        var player = Player.m_localPlayer;
        if (player == null || amount <= 0)
        {
            return 0;
        }

        int removed = 0;
        foreach (var slot in Slots(player.transform.position, ModConfig.CraftRange.Value, accessible: true))
        {
            if (removed >= amount)
            {
                break;
            }
            if (slot.Count <= 0 || ItemInfo.SharedName(slot.Item) != sharedName)
            {
                continue;
            }
            removed += slot.Drawer.RequestRemove(slot.Slot, amount - removed, Delivery.Discard);
        }
        return removed;
    }

    /// <summary>Totals by item and preparation within range, ordered alphabetically.</summary>
    internal static List<StockEntry> Stock(Vector3 center, float range, out int drawers, out int freeSlots)
    {
        var map = new Dictionary<string, StockEntry>();
        var slots = Slots(center, range, accessible: true);
        drawers = slots.Select(s => s.Drawer).Distinct().Count();
        freeSlots = 0;

        foreach (var slot in slots)
        {
            if (slot.IsFree)
            {
                freeSlots++;
                continue;
            }
            int count = slot.Count;
            if (count <= 0)
            {
                continue;
            }

            string item = slot.Item,
                data = slot.Data;
            string key = item + "\n" + data;
            if (!map.TryGetValue(key, out var entry))
            {
                var prefab = ItemInfo.Get(item);
                if (prefab == null)
                {
                    continue;
                }
                entry = new StockEntry
                {
                    Prefab = item,
                    Data = data,
                    Drop = prefab,
                    LocalName = ItemInfo.Localize(prefab.m_itemData.m_shared.m_name),
                };
                map[key] = entry;
            }
            entry.Count += count;
            entry.Compartments++;
        }

        return map.Values.OrderBy(e => e.LocalName, System.StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Takes out up to <paramref name="amount"/> of a storage key, smallest compartments first, so
    /// partly filled compartments are emptied before full ones are touched.
    /// </summary>
    internal static int Withdraw(string prefab, string data, int amount, Vector3 center, float range)
    {
        int taken = 0;
        foreach (var slot in Slots(center, range, accessible: true)
            .Where(s => s.Holds(prefab, data) && s.Count > 0)
            .OrderBy(s => s.Count))
        {
            if (taken >= amount)
            {
                break;
            }
            taken += slot.Drawer.RequestRemove(slot.Slot, amount - taken, Delivery.Inventory);
        }
        return taken;
    }

    /// <summary>
    /// Places items into drawers already holding them, then optionally into free compartments.
    /// Returns the amount stored. Anything left is down to <paramref name="overflow"/>.
    /// </summary>
    internal static int Deposit(string prefab, string data, int amount, Vector3 center, float range,
        bool useFree, Delivery overflow)
    {
        var slots = Slots(center, range, accessible: true);
        int placed = 0;

        foreach (var slot in slots.Where(s => s.Holds(prefab, data)).OrderByDescending(s => s.Count))
        {
            if (placed >= amount)
            {
                return placed;
            }
            placed += slot.Drawer.RequestAdd(slot.Slot, prefab, data, amount - placed, overflow);
        }

        if (useFree)
        {
            foreach (var slot in slots.Where(s => s.IsFree))
            {
                if (placed >= amount)
                {
                    break;
                }
                placed += slot.Drawer.RequestAdd(slot.Slot, prefab, data, amount - placed, overflow);
            }
        }
        return placed;
    }
}
