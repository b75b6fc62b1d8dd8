using System;
using System.Collections.Generic;
using System.Linq;

namespace ItemDrawers;

internal static class ItemInfo
{
    /// <summary>ObjectDB hands out one ItemDrop per prefab — it is the stable identity for
    /// "the same kind of item" that survives clones and loot context.</summary>
    private static readonly Dictionary<string, ItemDrop> Cache = new Dictionary<string, ItemDrop>();

    /// <summary>The cache is keyed by prefab name, so it never outlives the ObjectDB instance.</summary>
    private static ObjectDB _cachedFor;

    internal static ItemDrop Get(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName) || ObjectDB.instance == null)
        {
            return null;
        }

        // A new ObjectDB may hold different prefabs, so entries from the previous one are dropped.
        if (_cachedFor != ObjectDB.instance)
        {
            Cache.Clear();
            _cachedFor = ObjectDB.instance;
        }

        if (!Cache.TryGetValue(prefabName, out ItemDrop drop))
        {
            drop = ObjectDB.instance.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>();
            // Misses are cached as null too, so a name with no prefab or no ItemDrop is not looked
            // up again.
            Cache[prefabName] = drop;
        }

        return drop;
    }

    /// <summary>The name Valheim would also build the item's stacks under.</summary>
    internal static string SharedName(string prefabName)
    {
        return Get(prefabName)?.m_itemData?.m_shared?.m_name;
    }

    /// <summary>Anything an inventory can hold several of that is neither quality-graded, a quest
    /// item, equipped, nor blacklisted.</summary>
    internal static bool CanStore(ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || item.m_shared == null)
        {
            return false;
        }

        if (item.m_shared.m_maxStackSize <= 1 || item.m_quality > 1 || item.m_shared.m_questItem || item.m_equipped)
        {
            return false;
        }

        if (ModConfig.IsBlacklisted(item.m_dropPrefab.name))
        {
            return false;
        }

        // A prefab with no ItemDrop cannot leave the drawer as a normal item.
        return Get(item.m_dropPrefab.name) != null;
    }

    /// <summary>Items only stack when their custom data matches, so a drawer handling data has to
    /// remember it.</summary>
    internal static string DataKey(ItemDrop.ItemData item)
    {
        // Empty values are skipped and keys sorted ordinally so equal data always yields the same
        // string, which Matching compares with ==.
        var pairs = item?.m_customData?
            .Where(p => !String.IsNullOrEmpty(p.Value))
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .ToList();
        if (pairs == null || pairs.Count == 0)
        {
            // Items without data share the empty key.
            return string.Empty;
        }

        var package = new ZPackage();
        package.Write(pairs.Count);
        foreach (var pair in pairs)
        {
            package.Write(pair.Key);
            package.Write(pair.Value);
        }

        return package.GetBase64();
    }

    internal static Dictionary<string, string> ReadData(string key)
    {
        var data = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(key))
        {
            return data;
        }

        // Bad data yields whatever pairs were read before the failure instead of throwing.
        try
        {
            var package = new ZPackage(key);
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string dataKey = package.ReadString();
                // A repeated key keeps its last value.
                data[dataKey] = package.ReadString();
            }
        }
        catch (Exception ex)
        {
            ItemDrawersPlugin.Log.LogWarning($"Unreadable custom data in a drawer: {ex.Message}");
        }

        return data;
    }

    /// <summary>A full-quality copy of the prefab's item, ready to sit in an inventory.</summary>
    internal static ItemDrop.ItemData NewStack(ItemDrop drop, int amount, string data)
    {
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = drop.gameObject;
        item.m_stack = amount;
        // Quality is forced to 1, matching CanStore, which only accepts quality 1 or less.
        item.m_quality = 1;
        // Stacks are matched by world level, so the clone has to carry it.
        item.m_worldLevel = (byte)Game.m_worldLevel;
        item.m_customData = ReadData(data);
        return item;
    }

    /// <summary>How many more of <paramref name="drop"/> the inventory could still take.</summary>
    internal static int Room(Inventory inventory, ItemDrop drop)
    {
        var shared = drop.m_itemData.m_shared;
        // For example, 30 free in partial stacks plus 2 empty slots at stack size 50 gives 130.
        return inventory.FindFreeStackSpace(shared.m_name, Game.m_worldLevel)
               + inventory.GetEmptySlots() * shared.m_maxStackSize;
    }

    /// <summary>Hands <paramref name="amount"/> back as full stacks.</summary>
    /// <returns>The amount the inventory did not take.</returns>
    internal static int Give(Inventory inventory, ItemDrop drop, int amount, string data)
    {
        int stackSize = drop.m_itemData.m_shared.m_maxStackSize;
        while (amount > 0)
        {
            // For example, 250 with a stack size of 100 is added as 100, 100 and 50.
            int take = Math.Min(amount, stackSize);
            if (!inventory.AddItem(NewStack(drop, take, data)))
            {
                ItemDrawersPlugin.Log.LogWarning($"Could not add {take} {drop.name} to the inventory.");
                // Stacks added before the failure stay in the inventory; only the rest, including
                // the rejected stack, is returned.
                return amount;
            }

            amount -= take;
        }
        return 0;
    }

    /// <summary>Everything the player carries that would stack into the same drawer.</summary>
    internal static List<ItemDrop.ItemData> Matching(Inventory inventory, string prefabName, string data)
    {
        return inventory.GetAllItems()
            .Where(i => CanStore(i) && i.m_dropPrefab.name == prefabName && DataKey(i) == data)
            .ToList();
    }

    internal static string Localize(string text)
    {
        // Before localization exists the raw text is returned.
        return Localization.instance == null ? text : Localization.instance.Localize(text);
    }

    /// <summary>10k, 12.5k, 1M — enough to read a stock from across the build.</summary>
    internal static string ShortCount(int count)
    {
        if (count < 10000)
        {
            return count.ToString();
        }

        if (count < 1000000)
        {
            float k = count / 1000f;
            // Below 100k one decimal shows, e.g. 12500 gives "12.5k"; above it, 123456 gives
            // "123k".
            return k.ToString(count >= 100000 ? "0" : "0.#") + "k";
        }

        float m = count / 1000000f;
        // For example, 2500000 gives "2.5M".
        return m.ToString("0.#") + "M";
    }
}
