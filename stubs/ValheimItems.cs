// Stand-in for Valheim's items (ItemDrop, ItemDrop.ItemData, Inventory, ObjectDB, Container): a grid inventory
// that really stacks, counts and removes, drops that live in the world, and the item database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

[Serializable]
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public int m_maxStackSize = 1;
            public bool m_questItem;
            public bool m_teleportable = true;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    private static readonly int StackKey = "stack".GetStableHashCode();
    private static readonly int DataKey = "data".GetStableHashCode();

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;
    private float m_spawnTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        m_itemData.m_dropPrefab ??= ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(gameObject.name.Replace("(Clone)", "")) : null;
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    public bool IsPiece() => GetComponent<Piece>() != null;

    /// <summary>A fresh drop can be picked up after a short delay.</summary>
    public bool CanPickup(bool autoPickupDelay = true) => !autoPickupDelay || Time.time - m_spawnTime > 0.5f;

    /// <summary>Reads the stack from the network object.</summary>
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(StackKey, m_itemData.m_stack);
        string data = zdo.GetString(DataKey);
        if (data.Length > 0)
        {
            var package = new ZPackage(data);
            m_itemData.m_customData = Enumerable.Range(0, package.ReadInt()).ToDictionary(_ => package.ReadString(), _ => package.ReadString());
        }
    }

    /// <summary>Writes the stack to the network object.</summary>
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        // Only the stack and the custom data go into the object here, while the game's drop also
        // stores fields such as quality, durability and world level.
        zdo.Set(StackKey, m_itemData.m_stack);
        var package = new ZPackage();
        package.Write(m_itemData.m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_itemData.m_customData)
        {
            package.Write(pair.Key);
            package.Write(pair.Value);
        }
        zdo.Set(DataKey, package.GetBase64());
    }

    /// <summary>Drops a stack into the world as a new item drop.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel
        && a.m_customData.Count == b.m_customData.Count && !a.m_customData.Except(b.m_customData).Any();

    /// <summary>Adds the whole stack, topping up matching stacks first; false, and nothing added, when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        List<ItemDrop.ItemData> stacks = m_inventory.Where(i => SameStack(i, item) && i.m_stack < max).ToList();
        int room = stacks.Sum(i => max - i.m_stack) + GetEmptySlots() * max;
        if (room < item.m_stack) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in stacks)
        {
            int moved = Math.Min(left, max - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Math.Min(left, max);
            copy.m_gridPos = FreeSlot();
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        return true;
    }

    private Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        throw new InvalidOperationException("No free slot in " + m_name);
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in Matching(name, itemQuality, worldLevelBased).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) return;
            int taken = Math.Min(amount, item.m_stack);
            RemoveItem(item, taken);
            amount -= taken;
        }
    }

    private IEnumerable<ItemDrop.ItemData> Matching(string name, int quality, bool matchWorldLevel) => m_inventory.Where(i =>
        i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality) && (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => Matching(name, quality, matchWorldLevel).Sum(i => i.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true) => Matching(name, -1, matchWorldLevel).Any();

    public int FindFreeStackSpace(string name, float worldLevel) =>
        m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel == (int)worldLevel).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateItemHashes();
    }

    /// <summary>Takes over the items of another database.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        // Only the item list is taken over here, while the game's CopyOtherDB also copies recipes
        // and status effects.
        m_items = other.m_items.ToList();
        UpdateItemHashes();
    }

    private void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    private Inventory m_inventory;

    /// <summary>
    /// Each Awake gives an empty inventory, and nothing is loaded from a network object, whereas
    /// the game's container reads its items back from its object.
    /// </summary>
    private void Awake() => m_inventory = new Inventory(m_name, null, m_width, m_height);

    public Inventory GetInventory() => m_inventory;
}
