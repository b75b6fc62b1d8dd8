/*
 * Builds a small game world once per process and starts it in the game's order. Every prefab and
 * template is parented under an inactive holder, so its behaviours never wake. The scene
 * singletons are filled while inactive and only then switched on, so their Awake already sees
 * their prefab and item lists. Program calls Start first; Place and Stack then look prefabs up
 * through ZNetScene.instance and ObjectDB.instance. A second Start returns at once, keeping the
 * first world and its config path.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ItemDrawers.Example
{
    /// <summary>
    /// The host's part: Valheim's own content, built once through the stand-ins, then the game's start as the
    /// game runs it: BepInEx loads the plug-in, ZNetScene, ObjectDB and Game wake, the local player spawns.
    /// </summary>
    public static class World
    {
        /// <summary>
        /// Inactive root for every prefab and template. Awake only reaches behaviours whose
        /// hierarchy is active, so nothing under it wakes. Instantiate copies of its active
        /// children have no parent, so they do wake.
        /// </summary>
        private static GameObject _prefabs;

        public static Player Player { get; private set; }
        public static GameObject Crate { get; private set; }

        public static void Start(string configPath)
        {
            if (Player != null) return;
            // Must be set before LoadPlugins, because each plug-in's BaseUnityPlugin constructor
            // reads it to place and create its GUID.cfg file.
            Paths.ConfigPath = configPath;
            _prefabs = new GameObject("Prefabs");
            // Deactivated before any prefab is parented to it, so SetParent's wake and
            // AddComponent's Awake meet an inactive hierarchy and skip every prefab.
            _prefabs.SetActive(false);

            var woodMaterial = new Material(Shader.Find("Standard")) { name = "wood_chest" };
            var font = new TMP_FontAsset { name = "Norse SDF", material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
            var hammer = new GameObject("HammerPieces").AddComponent<PieceTable>();
            hammer.transform.SetParent(_prefabs.transform, false);
            var items = new List<GameObject>
            {
                Item("Wood", "$item_wood", 50), Item("FineWood", "$item_finewood", 50), Item("Iron", "$item_iron", 30),
                Item("BlackMarble", "$item_blackmarble", 50), Item("YggdrasilWood", "$item_yggdrasilwood", 50),
                Item("Copper", "$item_copper", 30), Item("LeatherScraps", "$item_leatherscraps", 50),
                Item("Resin", "$item_resin", 100), Item("Stone", "$item_stone", 50), Item("SwordIron", "$item_sword_iron", 1),
                Item("Hammer", "$item_hammer", 1),
            };
            // items[^1] is the Hammer, the last entry; giving it the piece table makes it the item
            // whose build pieces are filled in below.
            items[^1].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer;

            Crate = Prefab("CargoCrate", typeof(ZNetView), typeof(Container));
            Crate.GetComponent<Container>().m_width = 4;
            Crate.GetComponent<Container>().m_height = 2;
            // Crate goes into the scene prefabs but not into the hammer's pieces.
            var scenePrefabs = new List<GameObject> { Crate };
            foreach (string chest in new[] { "piece_chest_wood", "piece_chest", "piece_chest_blackmetal" })
            {
                GameObject prefab = Prefab(chest, typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Container), typeof(BoxCollider));
                var model = new GameObject("New");
                model.transform.SetParent(prefab.transform, false);
                model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = chest };
                model.AddComponent<MeshRenderer>().sharedMaterial = woodMaterial;
                scenePrefabs.Add(prefab);
            }
            foreach (string station in new[] { "piece_workbench", "forge", "blackforge" })
            {
                GameObject prefab = Prefab(station, typeof(ZNetView), typeof(Piece), typeof(CraftingStation));
                prefab.GetComponent<CraftingStation>().m_name = "$piece_" + station;
                scenePrefabs.Add(prefab);
            }
            // Find matches by name and gives null for a missing one; all six names are created
            // above, so the hammer gets six pieces in this order.
            foreach (string piece in new[] { "piece_workbench", "piece_chest_wood", "piece_chest", "piece_chest_blackmetal", "forge", "blackforge" })
                hammer.m_pieces.Add(scenePrefabs.Find(p => p.name == piece));
            // Items join the scene prefabs after the Find above, so only pieces are searched
            // there; the same list is also handed to ObjectDB below.
            scenePrefabs.AddRange(items);

            Localization.instance = new Localization();
            // Keys carry no leading $, unlike item names such as $item_wood. Only these six keys
            // are set, so a name such as $item_iron gets no entry here.
            foreach (var (key, word) in new[] { ("KEY_Use", "E"), ("KEY_AltPlace", "Left Shift"), ("item_wood", "Wood"), ("item_stone", "Stone"), ("item_resin", "Resin"), ("inventory_full", "Inventory full") })
                Localization.instance.m_translations[key] = word;
            BuildInventoryGui(font);

            // BepInEx_Manager is active, so each plug-in's Awake runs inside this call, before the
            // network objects, ZNetScene, ObjectDB, Game and the player exist.
            Chainloader.LoadPlugins(typeof(ItemDrawersPlugin).Assembly);

            new GameObject("_NetScene", typeof(ZNet), typeof(ZoneSystem), typeof(Chat));
            // Created inactive so that ZNetScene's Awake waits until m_prefabs holds every prefab;
            // adding the component to an active object would run Awake on an empty list. ObjectDB
            // below follows the same pattern with its items.
            var scene = new GameObject("_ZNetScene");
            scene.SetActive(false);
            scene.AddComponent<ZNetScene>().m_prefabs.AddRange(scenePrefabs);
            scene.SetActive(true);
            var database = new GameObject("_ObjectDB");
            database.SetActive(false);
            database.AddComponent<ObjectDB>().m_items.AddRange(items);
            database.SetActive(true);
            new GameObject("_Game", typeof(Game));

            // The new object is active, so Player's Awake runs inside this constructor, before
            // m_localPlayer points at it.
            Player = new GameObject("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
            Player.m_localPlayer = Player;
            // One frame: Start, then Update, reaches every awoken and enabled behaviour, the
            // plug-in included, before Start returns.
            FrameLoop.Step();
        }

        /// <summary>The player's inventory GUI: container window with title and Stack-all button, the player grid and its element.</summary>
        private static void BuildInventoryGui(TMP_FontAsset font)
        {
            // Kept inactive while it is assembled, so InventoryGui and its children wake only at
            // the final SetActive(true), when every field is already assigned.
            var gui = new GameObject("InventoryGui", typeof(RectTransform));
            gui.SetActive(false);
            InventoryGui inventoryGui = gui.AddComponent<InventoryGui>();
            var container = new GameObject("Container", typeof(RectTransform), typeof(Image));
            container.transform.SetParent(gui.transform, false);
            inventoryGui.m_container = (RectTransform)container.transform;
            inventoryGui.m_container.sizeDelta = new Vector2(570f, 340f);
            // A blank 4x4 sprite gives the container image something to draw.
            container.GetComponent<Image>().sprite = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0, 0, 4, 4), Vector2.zero);
            inventoryGui.m_containerName = Child<TextMeshProUGUI>(container.transform, "container_name");
            inventoryGui.m_containerName.font = font;
            var stackAll = new GameObject("TakeAll", typeof(RectTransform), typeof(Image), typeof(Button), typeof(UITooltip));
            stackAll.transform.SetParent(container.transform, false);
            ((RectTransform)stackAll.transform).sizeDelta = new Vector2(120f, 32f);
            Child<TextMeshProUGUI>(stackAll.transform, "Text").text = "Stack all";
            inventoryGui.m_stackAllButton = stackAll.GetComponent<Button>();

            var grid = new GameObject("PlayerGrid", typeof(RectTransform), typeof(InventoryGrid));
            grid.transform.SetParent(gui.transform, false);
            inventoryGui.m_playerGrid = grid.GetComponent<InventoryGrid>();
            // The element template sits under the inactive prefab holder rather than under the
            // GUI, so it never wakes and stays a pattern for the grid's m_elementPrefab.
            var element = new GameObject("InventoryElement", typeof(RectTransform), typeof(InventoryElement), typeof(UIInputHandler));
            element.transform.SetParent(_prefabs.transform, false);
            ((RectTransform)element.transform).sizeDelta = new Vector2(64f, 64f);
            InventoryElement fields = element.GetComponent<InventoryElement>();
            fields.m_icon = Child<Image>(element.transform, "icon");
            fields.m_amount = Child<TextMeshProUGUI>(element.transform, "amount");
            fields.m_quality = Child<TextMeshProUGUI>(element.transform, "quality");
            fields.m_durability = Child<Image>(element.transform, "durability");
            fields.m_equiped = Child<Image>(element.transform, "equiped");
            fields.m_queued = Child<Image>(element.transform, "queued");
            fields.m_noteleport = Child<Image>(element.transform, "noteleport");
            fields.m_food = Child<Image>(element.transform, "foodicon");
            fields.m_selected = Child<Image>(element.transform, "selected").gameObject;
            fields.m_tooltip = element.AddComponent<UITooltip>();
            // The binding child is created but kept in no field; it exists only as a child named
            // binding.
            Child<TextMeshProUGUI>(element.transform, "binding");
            inventoryGui.m_playerGrid.m_elementPrefab = element;
            gui.SetActive(true);
        }

        /// <summary>
        /// Creates a named child with a RectTransform and adds T to it; under an inactive parent
        /// the new component does not wake.
        /// </summary>
        private static T Child<T>(Transform parent, string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        private static GameObject Prefab(string name, params System.Type[] components)
        {
            // Under the inactive holder before any component is added: prefabs never wake.
            var prefab = new GameObject(name);
            prefab.transform.SetParent(_prefabs.transform, false);
            // Components are added in the order given, so GetComponent lookups and a later Wake
            // follow that order.
            foreach (System.Type type in components) prefab.AddComponent(type);
            return prefab;
        }

        private static GameObject Item(string name, string sharedName, int maxStack)
        {
            GameObject prefab = Prefab(name, typeof(ZNetView), typeof(ItemDrop));
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = sharedName;
            shared.m_maxStackSize = maxStack;
            // Each item gets a blank 64x64 icon with a centred pivot, and its drop prefab points
            // back at its own prefab.
            shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
            prefab.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = prefab;
            return prefab;
        }

        /// <summary>A new stack of an item, as the game makes one.</summary>
        public static ItemDrop.ItemData Stack(string prefab, int amount)
        {
            // The stack amount is stored as given; nothing here compares it with m_maxStackSize.
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            item.m_stack = amount;
            return item;
        }

        /// <summary>Places a piece as the hammer does.</summary>
        public static GameObject Place(string prefab, Vector3 position) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
    }
}
