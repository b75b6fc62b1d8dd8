/*
 * Builds and drives one overlay window on the inventory screen. It lists the combined stock of the
 * drawers within a configured range of a ledger, and moves items between those drawers and the
 * local player's inventory. The window is built once from the container window's placement, sprite
 * and button, kept in a static instance, and reused by Open, which assigns the ledger and
 * refreshes. Update closes the window when the player walks away, the inventory hides or a
 * container opens. Otherwise it refreshes every half second, or on the next frame after a click, a
 * store or a search edit sets the dirty flag. Refresh filters the stock by the search text and
 * fills a pool of tiles that are reused and hidden, never destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ItemDrawers;

/// <summary>
/// Overlay window on the <see cref="InventoryGui"/>: everything the network of drawers
/// holds, one tile per item. Left click withdraws a stack into the player inventory,
/// shift + left click as many as fit, right click a single item.
/// The window borrows the look of the container window.
/// </summary>
internal sealed class LedgerPanel : MonoBehaviour
{
  /// <summary>
  /// Inset in pixels between the panel edges and its title, status, button, search field, footer
  /// and scroll area.
  /// </summary>
  private const float Margin = 12f;
  /// <summary>
  /// Height kept free at the top for the title, the status line, the button and the search field;
  /// the scroll area and the empty message start below it.
  /// </summary>
  private const float HeaderHeight = 58f;
  private const float FooterHeight = 20f;
  /// <summary>
  /// Seconds between automatic refreshes while nothing marks the panel dirty.
  /// </summary>
  private const float RefreshInterval = 0.5f;
  /// <summary>
  /// Metres between player and ledger beyond which Update closes the window; this is separate from
  /// LedgerRange, which decides which drawers are counted.
  /// </summary>
  private const float CloseDistance = 5f;

  /// <summary>
  /// Shared window, created by the first Open; Unity's overloaded null test also reports a
  /// destroyed panel as missing, so a later Open builds a new one.
  /// </summary>
  private static LedgerPanel _instance;

  /// <summary>
  /// Null means closed: Close clears it, and Update, Refresh and the click and store handlers
  /// return early while it is null.
  /// </summary>
  private Ledger _ledger;
  private TMPro.TMP_Text _title;
  private TMPro.TMP_Text _status;
  private TMPro.TMP_Text _empty;
  private TMPro.TMP_InputField _search;
  private RectTransform _content;
  private GameObject _elementPrefab;

  /// <summary>
  /// Tile i shows the i-th entry of the filtered list; the pool only grows, and tiles past the list
  /// are hidden.
  /// </summary>
  private readonly List<Tile> _tiles = [];
  /// <summary>
  /// Counts down in Update; Refresh resets it to RefreshInterval.
  /// </summary>
  private float _refreshTimer;
  /// <summary>
  /// Set by withdrawals, stores and search edits so the next Update refreshes at once instead of
  /// waiting for the timer.
  /// </summary>
  private bool _dirty;

  /// <summary>
  /// A pooled grid cell; Entry is null while the tile is hidden, which makes clicks on it do
  /// nothing.
  /// </summary>
  private sealed class Tile
  {
    internal GameObject Go;
    internal InventoryElement Element;
    internal StockEntry Entry;
  }

  /// <summary>True while the window is shown for a ledger.</summary>
  internal static bool IsOpen => _instance != null && _instance._ledger != null && _instance.gameObject.activeSelf;

  /// <summary>
  /// Mirrors whether the search field has keyboard focus; set in Update and cleared by Close and
  /// OnDisable.
  /// </summary>
  internal static bool SearchFocused { get; private set; }

  /// <summary>Opens the window for the ledger, building it the first time.</summary>
  internal static void Open(Ledger ledger)
  {
    // Without an inventory GUI there is nothing to attach to, so the window is not opened.
    InventoryGui gui = InventoryGui.instance;
    if (gui == null)
    {
      return;
    }
    if (!_instance)
    {
      // A failed build is logged and leaves _instance unset, so the next Open tries again.
      try { _instance = Create(gui); }
      catch (Exception e)
      {
        ItemDrawersPlugin.Log.LogError($"Could not build the ledger panel: {e}");
        return;
      }
    }

    _instance._ledger = ledger;
    _instance.gameObject.SetActive(true);
    // Moves the panel to the end of its parent's children so it draws over its siblings.
    _instance.transform.SetAsLastSibling();
    // Each opening starts with an empty search; the onValueChanged listener also marks the panel
    // dirty.
    _instance._search.text = string.Empty;
    if (!InventoryGui.IsVisible())
    {
      // The player inventory shows up underneath.
      gui.Show(null);
    }
    // Fills the tiles at once so the first shown frame already has content.
    _instance.Refresh();
  }

  /// <summary>
  /// Hides the window and forgets the ledger but keeps the built panel for the next Open; the
  /// search field is deactivated first so it gives up keyboard focus.
  /// </summary>
  internal static void Close()
  {
    if (_instance == null)
    {
      return;
    }
    SearchFocused = false;
    _instance._ledger = null;
    if (_instance._search != null)
    {
      _instance._search.DeactivateInputField();
    }
    _instance.gameObject.SetActive(false);
  }

  /// <summary>
  /// Point the drawer range is measured from; zero only when no ledger is set, which every caller
  /// checks before using it.
  /// </summary>
  private Vector3 Center => _ledger ? _ledger.transform.position : Vector3.zero;

  private void OnDisable()
  {
    // Covers every way the object gets disabled, not only Close, so SearchFocused cannot stay set
    // while hidden.
    SearchFocused = false;
  }

  private void Update()
  {
    Player player = Player.m_localPlayer;
    // Closes when the ledger is gone, the inventory is hidden, a container window opens in the
    // place this panel copies, or the player is more than CloseDistance away.
    if (_ledger == null || player == null || !InventoryGui.IsVisible() || InventoryGui.instance.IsContainerOpen() ||
        Vector3.Distance(player.transform.position, _ledger.transform.position) > CloseDistance)
    {
      Close();
      return;
    }

    SearchFocused = _search != null && _search.isFocused;
    _refreshTimer -= Time.deltaTime;
    // With nothing dirty, the timer drops from 0.5 to zero in about 30 frames at 60 fps, and then
    // Refresh runs.
    if (_dirty || _refreshTimer <= 0f)
    {
      Refresh();
    }
  }

  private void Refresh()
  {
    // Flag and timer are reset before the ledger check, so even the early return waits a full
    // interval.
    _dirty = false;
    _refreshTimer = RefreshInterval;
    if (_ledger == null)
    {
      return;
    }

    float range = ModConfig.LedgerRange.Value;
    // Besides the entries, Stock reports how many drawers and empty compartments lie within range
    // of the ledger.
    List<StockEntry> entries = DrawerNetwork.Stock(Center, range, out int drawerCount, out int emptySlots);
    // An empty filter shows every entry; otherwise an entry is kept if its localized name contains
    // the text case-insensitively in the current culture, or its prefab name does ordinally
    // ignoring case.
    string filter = (_search.text ?? string.Empty).Trim();
    List<StockEntry> shown = filter.Length == 0
      ? entries
      : entries.Where(e => e.LocalName.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                           e.Prefab.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

    _title.text = _ledger.DisplayName;
    // The item total sums all entries, not just the shown ones, so the status line ignores the
    // search.
    _status.text = $"{drawerCount} drawers · {ItemInfo.ShortCount(entries.Sum(e => e.Count))} items · {emptySlots} empty compartments";
    // Picks the first matching case: no drawers, then drawers with no stock, then a search that
    // matches nothing, else no message. Example: two drawers with stock and a filter matching
    // nothing gives the third text.
    _empty.text = drawerCount == 0
      ? $"No drawers within {range:0} m"
      : entries.Count == 0
        ? "The drawers are empty"
        : shown.Count == 0
          ? "Nothing matches the search"
          : string.Empty;

    // Grows the pool to the filtered count. With 10 tiles and 4 entries, tiles 0 to 3 show entries
    // and tiles 4 to 9 are hidden with their Entry cleared.
    while (_tiles.Count < shown.Count)
    {
      _tiles.Add(CreateTile());
    }
    for (int i = 0; i < _tiles.Count; i++)
    {
      Tile tile = _tiles[i];
      if (i >= shown.Count)
      {
        tile.Entry = null;
        tile.Go.SetActive(false);
        continue;
      }
      tile.Go.SetActive(true);
      Show(tile, shown[i]);
    }
  }

  private static void Show(Tile tile, StockEntry entry)
  {
    tile.Entry = entry;
    InventoryElement element = tile.Element;
    ItemDrop.ItemData.SharedData shared = entry.Drop.m_itemData.m_shared;
    element.m_icon.enabled = true;
    element.m_icon.sprite = entry.Drop.m_itemData.GetIcon();
    element.m_icon.color = Color.white;
    element.m_amount.enabled = true;
    element.m_amount.text = ItemInfo.ShortCount(entry.Count);
    // The no-teleport mark shows for items that are not teleportable unless the TeleportAll global
    // key is set; with no ZoneSystem, the key is not checked.
    element.m_noteleport.enabled = !shared.m_teleportable &&
                                   (!ZoneSystem.instance || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll));
    // Example: 37 items in one compartment reads "37 in 1 compartment"; with 3 compartments the
    // word takes an "s".
    element.m_tooltip.Set(shared.m_name,
      $"<color=orange>{entry.Count}</color> in {entry.Compartments} compartment{(entry.Compartments == 1 ? "" : "s")}\n\n" +
      "<color=yellow>Click</color>: take a stack\n<color=yellow>Shift + click</color>: take as many as you can carry\n" +
      "<color=yellow>Right click</color>: take one");
  }

  private void OnTileClicked(Tile tile, bool right)
  {
    Player player = Player.m_localPlayer;
    if (tile.Entry == null || player == null || _ledger == null)
    {
      return;
    }

    ItemDrop drop = tile.Entry.Drop;
    Inventory inventory = player.GetInventory();
    // Shift counts only for left clicks, so a right click always asks for one item.
    bool all = !right && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
    // Example with a max stack of 50 and room for 120: click asks 50, shift + click 120, right
    // click 1; no room gives zero and the inventory-full message.
    int maxStack = right ? 1 : (all ? int.MaxValue : drop.m_itemData.m_shared.m_maxStackSize);
    int take = Mathf.Min(maxStack, ItemInfo.Room(inventory, drop));
    if (take <= 0)
    {
      player.Message(MessageHud.MessageType.Center, "$inventory_full");
      return;
    }
    // The move effect plays only when Withdraw reports more than zero moved.
    if (DrawerNetwork.Withdraw(tile.Entry.Prefab, tile.Entry.Data, take, Center, ModConfig.LedgerRange.Value) > 0)
    {
      PlayMoveEffect();
    }
    // Marked dirty even when nothing moved, so the list catches up with what the drawers now hold.
    _dirty = true;
  }

  /// <summary>
  /// Deposits every eligible inventory stack with useFree: false, unlike StoreStack, which passes
  /// true. The tooltip and the failure message describe this as filling only drawers that already
  /// hold the item.
  /// </summary>
  private void StoreAll()
  {
    Player player = Player.m_localPlayer;
    if (player == null || _ledger == null)
    {
      return;
    }
    Inventory inventory = player.GetInventory();
    int stored = 0;
    // Iterates a copy because RemoveItem inside the loop changes the inventory's item list.
    foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
    {
      // Skips items that ItemInfo.CanStore rejects, and items in grid row 0 when
      // StoreAllSkipsHotbar is on.
      if (!ItemInfo.CanStore(item) || (ModConfig.StoreAllSkipsHotbar.Value && item.m_gridPos.y == 0))
      {
        continue;
      }
      int put = DrawerNetwork.Deposit(item.m_dropPrefab.name, ItemInfo.DataKey(item), item.m_stack, Center,
        ModConfig.LedgerRange.Value, useFree: false, Delivery.Return);
      if (put > 0)
      {
        // Removes only what was deposited: a stack of 30 with 20 put leaves 10 in the inventory.
        inventory.RemoveItem(item, put);
        stored += put;
      }
    }
    if (stored > 0)
    {
      player.Message(MessageHud.MessageType.Center, $"Stored {stored} items");
      PlayMoveEffect();
    }
    else
    {
      player.Message(MessageHud.MessageType.Center, "No drawer holds any of your items yet: Ctrl + click an item to start a new compartment");
    }
    _dirty = true;
  }

  /// <summary>Puts one inventory stack into the drawers around the open ledger.</summary>
  internal static void StoreStack(ItemDrop.ItemData item)
  {
    Player player = Player.m_localPlayer;
    // Does nothing unless the panel is open for a ledger.
    if (_instance == null || _instance._ledger == null || player == null || item == null)
    {
      return;
    }
    if (!ItemInfo.CanStore(item))
    {
      player.Message(MessageHud.MessageType.Center, item.m_equipped ? "Unequip it first" : "Drawers only take stackable items");
      return;
    }
    // Passes useFree: true, unlike StoreAll, and removes from the inventory only the amount
    // Deposit reports.
    int put = DrawerNetwork.Deposit(item.m_dropPrefab.name, ItemInfo.DataKey(item), item.m_stack, _instance.Center,
      ModConfig.LedgerRange.Value, useFree: true, Delivery.Return);
    if (put <= 0)
    {
      player.Message(MessageHud.MessageType.Center, "No room for it in the drawers");
      return;
    }
    player.GetInventory().RemoveItem(item, put);
    _instance.PlayMoveEffect();
    _instance._dirty = true;
  }

  /// <summary>
  /// Plays the inventory's move-item effect at the GUI's position, if it has one.
  /// </summary>
  private void PlayMoveEffect()
  {
    InventoryGui gui = InventoryGui.instance;
    if (gui != null && gui.m_moveItemEffects != null)
    {
      gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
    }
  }

  /// <summary>Borrows the look of the container window: same frame, same title font, same button.</summary>
  private static LedgerPanel Create(InventoryGui gui)
  {
    // The panel gets the same parent, anchors, pivot, position, size and scale as the container
    // window, so it covers the same spot.
    RectTransform source = gui.m_container;
    GameObject root = new("ItemDrawers_LedgerPanel", typeof(RectTransform));
    // Stays inactive until Open activates it.
    root.SetActive(false);
    RectTransform rt = (RectTransform)root.transform;
    rt.SetParent(source.parent, false);
    rt.anchorMin = source.anchorMin;
    rt.anchorMax = source.anchorMax;
    rt.pivot = source.pivot;
    rt.anchoredPosition = source.anchoredPosition;
    rt.sizeDelta = source.sizeDelta;
    rt.localScale = source.localScale;

    // The container background, with a dark overlay as fallback.
    Image bg = root.AddComponent<Image>();
    Image sourceImage = source.GetComponent<Image>();
    if (sourceImage != null && sourceImage.sprite != null)
    {
      bg.sprite = sourceImage.sprite;
      bg.type = sourceImage.type;
      bg.color = sourceImage.color;
      bg.material = sourceImage.material;
      bg.pixelsPerUnitMultiplier = sourceImage.pixelsPerUnitMultiplier;
    }
    else
    {
      bg.color = new Color(0f, 0f, 0f, 0.75f);
    }

    LedgerPanel panel = root.AddComponent<LedgerPanel>();
    TMPro.TMP_Text template = gui.m_containerName;
    // Uses the container title's font, size and color, with Fonts.Numbers, 24 and orange as
    // fallback.
    TMPro.TMP_FontAsset font = template != null ? template.font : Fonts.Numbers;
    Rect rect = source.rect;
    // The container's size is used only if it is at least 200 by 150; otherwise the layout uses
    // 570 by 340.
    Vector2 size = rect.size.x >= 200f && rect.size.y >= 150f ? rect.size : new Vector2(570f, 340f);

    panel._title = Text(rt, "title", font, template != null ? template.fontSize : 24f,
      template != null ? template.color : new Color(1f, 0.8f, 0.4f), TMPro.TextAlignmentOptions.TopLeft);
    Place(panel._title.rectTransform, new Vector2(0f, 1f), new Vector2(Margin, -12f), new Vector2(size.x * 0.5f, 30f));
    panel._status = Text(rt, "status", font, 15f, new Color(0.75f, 0.75f, 0.75f), TMPro.TextAlignmentOptions.TopLeft);
    Place(panel._status.rectTransform, new Vector2(0f, 1f), new Vector2(Margin, -42f), new Vector2(size.x - 24f, 22f));

    TMPro.TextMeshProUGUI footer = Text(rt, "hint", font, 13f, new Color(0.65f, 0.65f, 0.65f), TMPro.TextAlignmentOptions.BottomLeft);
    footer.text = "Ctrl + click an item of your inventory to put it in the drawers";
    Place(footer.rectTransform, new Vector2(0f, 0f), new Vector2(Margin, 6f), new Vector2(size.x - 24f, FooterHeight));
    // Place gives a top-left pivot; switching to a bottom-left pivot keeps the footer 6 px above
    // the bottom edge.
    footer.rectTransform.pivot = new Vector2(0f, 0f);

    // Store all: the container window's own button, cloned.
    float buttonWidth = 0f;
    // The button is optional: without it buttonWidth stays zero and the search field moves to the
    // right edge.
    if (gui.m_stackAllButton != null)
    {
      GameObject button = Instantiate(gui.m_stackAllButton.gameObject, rt);
      button.name = "store_all";
      // Components whose type is named Localize are removed from the clone before its label is
      // rewritten.
      foreach (MonoBehaviour localize in button.GetComponentsInChildren<MonoBehaviour>(true)
        .Where(c => c.GetType().Name == "Localize").ToList())
      {
        DestroyImmediate(localize);
      }
      Button b = button.GetComponent<Button>();
      // A fresh event drops the listeners cloned from the container's stack-all button.
      b.onClick = new Button.ButtonClickedEvent();
      b.onClick.AddListener(() => panel.StoreAll());
      b.interactable = true;
      TMPro.TMP_Text label = button.GetComponentInChildren<TMPro.TMP_Text>(true);
      if (label != null)
      {
        label.text = "Store all";
      }
      UITooltip tooltip = button.GetComponent<UITooltip>();
      if (tooltip != null)
      {
        tooltip.m_topic = "Store all";
        tooltip.m_text = "Puts every item of your inventory that a drawer already holds into that drawer.";
      }
      RectTransform brt = (RectTransform)button.transform;
      // A width of 10 px or less falls back to 120 by 32.
      Vector2 bsize = brt.rect.size.x > 10f ? brt.rect.size : new Vector2(120f, 32f);
      buttonWidth = bsize.x;
      Place(brt, new Vector2(1f, 1f), new Vector2(-Margin, -12f), bsize);
      // Place set a top-left pivot; a top-right pivot with the same offset puts the button's right
      // edge Margin from the panel's right edge.
      brt.pivot = new Vector2(1f, 1f);
      brt.anchoredPosition = new Vector2(-Margin, -12f);
    }

    panel._search = SearchField(rt, font);
    RectTransform search = (RectTransform)panel._search.transform;
    // Example: a 570 px panel with a 120 px button gives min(200, 570 - 120 - 199.5) = 200; a 400
    // px panel gives min(200, 140) = 140.
    float searchWidth = Mathf.Min(200f, size.x - buttonWidth - size.x * 0.35f);
    search.anchorMax = search.anchorMin = new Vector2(1f, 1f);
    search.pivot = new Vector2(1f, 1f);
    search.sizeDelta = new Vector2(searchWidth, 30f);
    // The field's right edge sits left of the button with an 8 px gap: a 120 px button gives x =
    // -12 - 120 - 8 = -140.
    search.anchoredPosition = new Vector2(-Margin - buttonWidth - (buttonWidth > 0f ? 8f : 0f), -12f);
    panel._search.onValueChanged.AddListener(_ => panel._dirty = true);

    // Element size and spacing follow the player grid of the game.
    InventoryGrid grid = gui.m_playerGrid;
    // Tiles are copies of the player grid's element prefab, so they match the player inventory
    // cells.
    panel._elementPrefab = grid.m_elementPrefab;
    Vector2 element = ((RectTransform)panel._elementPrefab.transform).sizeDelta;
    if (element.x < 10f)
    {
      element = new Vector2(64f, 64f);
    }
    // Step from one cell to the next, at least the cell width plus 2; a 64 px cell with
    // m_elementSpace 70 gives a step of 70 and a 6 px gap.
    float space = Mathf.Max(grid.m_elementSpace, element.x + 2f);

    GameObject scroll = new("scroll", typeof(RectTransform), typeof(ScrollRect));
    RectTransform scrollRt = (RectTransform)scroll.transform;
    scrollRt.SetParent(rt, false);
    scrollRt.anchorMin = Vector2.zero;
    scrollRt.anchorMax = Vector2.one;
    // The scroll area fills the panel between the footer and the header, each side inset by 12 px
    // more.
    scrollRt.offsetMin = new Vector2(Margin, FooterHeight + 12f);
    scrollRt.offsetMax = new Vector2(-Margin, -HeaderHeight - 12f);

    GameObject viewport = new("viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
    RectTransform viewportRt = (RectTransform)viewport.transform;
    viewportRt.SetParent(scrollRt, false);
    viewportRt.anchorMin = Vector2.zero;
    viewportRt.anchorMax = Vector2.one;
    viewportRt.offsetMin = Vector2.zero;
    viewportRt.offsetMax = Vector2.zero;
    // A nearly transparent image makes the viewport a raycast target for scroll input while
    // staying invisible.
    viewport.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);

    GameObject content = new("content", typeof(RectTransform), typeof(GridLayoutGroup), typeof(ContentSizeFitter));
    RectTransform contentRt = (RectTransform)content.transform;
    contentRt.SetParent(viewportRt, false);
    // Content is pinned to the top and stretched across; the ContentSizeFitter grows its height
    // with the rows.
    contentRt.anchorMin = new Vector2(0f, 1f);
    contentRt.anchorMax = new Vector2(1f, 1f);
    contentRt.pivot = new Vector2(0.5f, 1f);
    contentRt.anchoredPosition = Vector2.zero;
    contentRt.sizeDelta = Vector2.zero;
    float contentWidth = size.x - 2 * Margin;
    // Columns that fit the width: 546 px with 64 px cells and a step of 70 gives floor(482 / 70) +
    // 1 = 7, that is 7 × 64 + 6 × 6 = 484 px.
    int columns = Mathf.Max(1, Mathf.FloorToInt((contentWidth - element.x) / space) + 1);
    GridLayoutGroup layout = content.GetComponent<GridLayoutGroup>();
    layout.cellSize = element;
    layout.spacing = new Vector2(space - element.x, space - element.y);
    layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
    layout.constraintCount = columns;
    layout.childAlignment = TextAnchor.UpperCenter;
    layout.padding = new RectOffset(0, 0, 2, 2);
    content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
    ScrollRect scrollRect = scroll.GetComponent<ScrollRect>();
    scrollRect.viewport = viewportRt;
    scrollRect.content = contentRt;
    scrollRect.horizontal = false;
    scrollRect.vertical = true;
    scrollRect.movementType = ScrollRect.MovementType.Clamped;
    scrollRect.scrollSensitivity = 40f;
    scrollRect.inertia = false;
    panel._content = contentRt;

    panel._empty = Text(rt, "empty", font, 18f, new Color(0.7f, 0.7f, 0.7f), TMPro.TextAlignmentOptions.Center);
    // Covers the same area as the scroll view and ignores raycasts, so it never blocks clicks on
    // tiles.
    Stretch(panel._empty.rectTransform, new Vector2(Margin, FooterHeight + 12f), new Vector2(-Margin, -HeaderHeight - 12f));
    panel._empty.raycastTarget = false;

    ItemDrawersPlugin.Log.LogInfo($"Ledger panel built: {size.x:0}x{size.y:0}, {columns} columns of {element.x:0} px slots.");
    return panel;
  }

  private Tile CreateTile()
  {
    // The vanilla inventory element, minus everything that belongs to a player inventory.
    GameObject go = Instantiate(_elementPrefab, _content);
    go.name = "ledger_item";
    InventoryElement element = go.GetComponent<InventoryElement>();
    Tile tile = new() { Go = go, Element = element };
    // Hides every part of the cloned element that concerns a player's own items; only the icon,
    // the amount and the tooltip stay.
    element.Initialize(0, 0);
    element.m_durability.gameObject.SetActive(false);
    element.m_equiped.enabled = false;
    element.m_queued.enabled = false;
    element.m_noteleport.enabled = false;
    element.m_food.enabled = false;
    element.m_quality.enabled = false;
    element.m_selected.SetActive(false);
    // The binding label is looked up by name and may be absent, so it is null-checked.
    TMPro.TMP_Text binding = go.transform.Find("binding")?.GetComponent<TMPro.TMP_Text>();
    if (binding != null)
    {
      binding.enabled = false;
    }

    // The handlers capture the tile, not its entry, so a click acts on whatever entry the tile
    // shows at that moment.
    UIInputHandler input = go.GetComponentInChildren<UIInputHandler>();
    if (input != null)
    {
      input.m_onLeftDown += _ => OnTileClicked(tile, right: false);
      input.m_onRightDown += _ => OnTileClicked(tile, right: true);
    }
    return tile;
  }

  /// <summary>
  /// Builds a single-line search box by hand: a dark background, a masked text area inset 8 by 3
  /// px, an italic placeholder, a white caret and at most 40 characters.
  /// </summary>
  private static TMPro.TMP_InputField SearchField(RectTransform parent, TMPro.TMP_FontAsset font)
  {
    GameObject go = new("search", typeof(RectTransform), typeof(Image));
    go.transform.SetParent(parent, false);
    go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);

    RectTransform viewport = (RectTransform)new GameObject("text_area", typeof(RectTransform), typeof(RectMask2D)).transform;
    viewport.SetParent(go.transform, false);
    Stretch(viewport, new Vector2(8f, 3f), new Vector2(-8f, -3f));

    TMPro.TextMeshProUGUI placeholder = Text(viewport, "placeholder", font, 16f, new Color(0.6f, 0.6f, 0.6f), TMPro.TextAlignmentOptions.MidlineLeft);
    placeholder.text = "Search...";
    placeholder.fontStyle = TMPro.FontStyles.Italic;
    Stretch(placeholder.rectTransform, Vector2.zero, Vector2.zero);
    TMPro.TextMeshProUGUI text = Text(viewport, "text", font, 16f, Color.white, TMPro.TextAlignmentOptions.MidlineLeft);
    Stretch(text.rectTransform, Vector2.zero, Vector2.zero);

    TMPro.TMP_InputField field = go.AddComponent<TMPro.TMP_InputField>();
    field.textViewport = viewport;
    field.textComponent = text;
    field.placeholder = placeholder;
    field.fontAsset = font;
    field.pointSize = 16f;
    field.lineType = TMPro.TMP_InputField.LineType.SingleLine;
    field.characterLimit = 40;
    field.caretColor = Color.white;
    field.customCaretColor = true;
    field.selectionColor = new Color(1f, 0.8f, 0.4f, 0.35f);
    return field;
  }

  /// <summary>
  /// Creates a label that never wraps, cuts overflow with an ellipsis and ignores raycasts; a null
  /// font keeps the TMP default.
  /// </summary>
  private static TMPro.TextMeshProUGUI Text(Transform parent, string name, TMPro.TMP_FontAsset font, float size,
    Color color, TMPro.TextAlignmentOptions alignment)
  {
    GameObject go = new(name, typeof(RectTransform));
    go.transform.SetParent(parent, false);
    TMPro.TextMeshProUGUI text = go.AddComponent<TMPro.TextMeshProUGUI>();
    if (font != null)
    {
      text.font = font;
    }
    text.fontSize = size;
    text.color = color;
    text.alignment = alignment;
    text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
    text.overflowMode = TMPro.TextOverflowModes.Ellipsis;
    text.raycastTarget = false;
    return text;
  }

  /// <summary>
  /// Anchors to one point with a top-left pivot; callers that need another pivot set it afterwards.
  /// </summary>
  private static void Place(RectTransform rt, Vector2 anchor, Vector2 position, Vector2 size)
  {
    rt.anchorMin = rt.anchorMax = anchor;
    rt.pivot = new Vector2(0f, 1f);
    rt.sizeDelta = size;
    rt.anchoredPosition = position;
  }

  /// <summary>
  /// Stretches to the parent's edges; offsetMin insets from the bottom-left and offsetMax, usually
  /// negative, from the top-right.
  /// </summary>
  private static void Stretch(RectTransform rt, Vector2 offsetMin, Vector2 offsetMax)
  {
    rt.anchorMin = Vector2.zero;
    rt.anchorMax = Vector2.one;
    rt.offsetMin = offsetMin;
    rt.offsetMax = offsetMax;
  }
}
