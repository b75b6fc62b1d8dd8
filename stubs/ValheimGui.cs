// Stand-in for Valheim's inventory GUI (InventoryGui, InventoryGrid, InventoryElement, UITooltip, UIInputHandler,
// EffectList): shows and hides, writes requirement amounts, and hands a click on a grid item to OnSelectedItem.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_container;
    public TMP_Text m_containerName;
    public Button m_stackAllButton;
    public InventoryGrid m_playerGrid;
    public EffectList m_moveItemEffects = new EffectList();
    private GameObject m_dragGo;
    private Container m_currentContainer;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        if (m_playerGrid != null) m_playerGrid.m_onSelected = OnSelectedItem;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }

    /// <summary>A move-click sends the item to the open container.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        // Every modifier but Move is ignored here, and so is a move with no open container, while
        // the game's handler also picks up, splits and drops items.
        if (item == null || mod != InventoryGrid.Modifier.Move || m_currentContainer == null) return;
        Inventory inventory = Player.m_localPlayer.GetInventory();
        if (m_currentContainer.GetInventory().AddItem(item)) inventory.RemoveItem(item, item.m_stack);
    }

    /// <summary>Writes the needed amount into the element's "res_amount" text, red when the player lacks it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        TMP_Text amount = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
        if (req.m_resItem == null || amount == null) return false;
        int needed = req.GetAmount(quality) * craftMultiplier;
        amount.text = needed.ToString();
        amount.color = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) < needed ? new Color(1f, 0f, 0f) : Color.white;
        return true;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;

    /// <summary>The player clicks an item of this grid (the host's part).</summary>
    public void Click(ItemDrop.ItemData item, Modifier mod) => m_onSelected?.Invoke(this, item, item.m_gridPos, mod);
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon, m_noteleport, m_equiped, m_queued, m_food, m_durability;
    public TMP_Text m_amount, m_quality;
    public UITooltip m_tooltip;
    public GameObject m_selected;
    public Vector2i m_pos;

    public void Initialize(int x, int y) => m_pos = new Vector2i(x, y);
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = string.Empty, m_text = string.Empty;

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }
}

public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftDown, m_onRightDown;
}

[Serializable]
public class EffectList
{
    /// <summary>
    /// This creates nothing and returns an empty array, whereas the game's EffectList instantiates
    /// its effect prefabs at the given position.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) => Array.Empty<GameObject>();
}
