/*
 * Drives the drawer ledger end to end through test doubles of the game. Each test resets the
 * world, stocks drawers, places a ledger and steps frames, then reads the panel the ledger adds
 * under the inventory window. The helpers find that panel and its parts by child path, so the
 * tests depend on the names "search", "status", "empty", "title", "store_all" and
 * "scroll/viewport/content". Tiles() counts only active children, which is how filtered or emptied
 * entries drop out of the asserts. Settings a test changes are put back in finally blocks, because
 * the config is shared by every test.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ItemDrawers.Tests
{
    public class LedgerTests
    {
        private static readonly Vector3 At = new Vector3(0f, 0f, 3f);

        private static Ledger PlaceLedger()
        {
            // One frame is stepped after placing so the new ledger gets a frame before it is
            // hovered or used.
            Ledger ledger = ItemDrawers.Example.World.Place(DrawerPrefabs.LedgerPrefabName, At).GetComponent<Ledger>();
            FrameLoop.Step();
            return ledger;
        }

        private static Transform Panel => InventoryGui.instance.transform.Find("ItemDrawers_LedgerPanel");

        private static string Text(string name) => Panel.Find(name).GetComponent<TMP_Text>().text;

        /// <summary>
        /// Hidden tiles stay under the content transform; filtering on activeSelf keeps only the
        /// tiles the panel shows, in sibling order.
        /// </summary>
        private static List<InventoryElement> Tiles() => Panel.Find("scroll/viewport/content").Cast<Transform>()
            .Where(t => t.gameObject.activeSelf).Select(t => t.GetComponent<InventoryElement>()).ToList();

        /// <summary>
        /// Single throws if no tile or more than one tile has this name, so the lookup also checks
        /// that each item has exactly one entry.
        /// </summary>
        private static UIInputHandler Tile(string sharedName) =>
            Tiles().Single(t => t.m_tooltip.m_topic == sharedName).GetComponent<UIInputHandler>();

        private static void Search(string text)
        {
            Panel.Find("search").GetComponent<TMP_InputField>().text = text;
            // The step lets the panel apply the new filter before the tiles are read.
            FrameLoop.Step();
        }

        /// <summary>Wood, Stone and Resin in three drawers, one compartment free.</summary>
        private static (Drawer Wood, Drawer Stone, Drawer Resin) Stock()
        {
            Game.Reset();
            Drawer wood = Game.Place("velsavik_drawer_wood_x1", new Vector3(1f, 0f, 3f));
            // Stone goes into a two-compartment drawer, so that drawer's second compartment is the
            // free one counted by the status line and used by the move click.
            Drawer stone = Game.Place("velsavik_drawer_wood_x2", new Vector3(2f, 0f, 3f));
            Drawer resin = Game.Place("velsavik_drawer_iron_x1", new Vector3(3f, 0f, 3f));
            Game.Fill(wood, "Wood", 120);
            Game.Fill(stone, "Stone", 30);
            Game.Fill(resin, "Resin", 250);
            return (wood, stone, resin);
        }

        [Fact]
        public void J13_the_ledger_counts_the_drawers_in_range_and_opens_its_panel()
        {
            Stock();
            // This fourth drawer is 50 m from the ledger at (0, 0, 3), outside the 40 m range, so
            // the hover text counts only 3.
            Game.Place("velsavik_drawer_wood_x1", new Vector3(50f, 0f, 3f));
            Ledger ledger = PlaceLedger();
            Assert.Equal("Drawer Ledger\n<color=#a0a0a0>3 drawers within 40 m</color>\n[<color=yellow><b>E</b></color>] Open", ledger.GetHoverText());
            Assert.True(ledger.Interact(Game.Player, false, false));
            Assert.True(LedgerPanel.IsOpen);
            Assert.True(InventoryGui.IsVisible());
            LedgerPanel.Close();

            // With a PrivateArea at the ledger's spot, Interact still returns true but the panel
            // stays shut.
            new GameObject("ward", typeof(PrivateArea)).transform.position = At;
            Assert.True(ledger.Interact(Game.Player, false, false));
            Assert.False(LedgerPanel.IsOpen);
        }

        [Fact]
        public void J14_the_panel_lists_filters_and_gives_out_the_stock()
        {
            var (wood, stone, _) = Stock();
            Assert.True(PlaceLedger().Interact(Game.Player, false, false));
            // Tiles are ordered by shared name (resin, stone, wood), not by placement order, and
            // the amounts follow the same order.
            Assert.Equal(new[] { "$item_resin", "$item_stone", "$item_wood" }, Tiles().Select(t => t.m_tooltip.m_topic));
            Assert.Equal(new[] { "250", "30", "120" }, Tiles().Select(t => t.m_amount.text));
            // 400 is 120 + 30 + 250; the one empty compartment is the stone drawer's second.
            Assert.Equal("3 drawers · 400 items · 1 empty compartments", Text("status"));
            Assert.Equal("Drawer Ledger", Text("title"));
            Assert.Equal(string.Empty, Text("empty"));
            // Matching takes part of a name and ignores case, as "sto" and "RESIN" show; a miss
            // hides every tile and fills the empty label.
            Search("sto");
            Assert.Equal(new[] { "$item_stone" }, Tiles().Select(t => t.m_tooltip.m_topic));
            Search("RESIN");
            Assert.Equal(new[] { "$item_resin" }, Tiles().Select(t => t.m_tooltip.m_topic));
            Search("zzz");
            Assert.Empty(Tiles());
            Assert.Equal("Nothing matches the search", Text("empty"));
            // Clearing the search brings all three tiles back before the clicks below.
            Search("");

            UIInputHandler woodTile = Tile("$item_wood");
            // A plain left click hands over 50 of the 120 wood, leaving 70 in compartment 0.
            woodTile.m_onLeftDown(woodTile);
            Assert.Equal(50, Game.Count("Wood"));
            Assert.Equal(70, wood.GetCount(0));
            // With left shift held, the same click takes the other 70, so the player ends with all
            // 120.
            Input.HeldKeys.Add(KeyCode.LeftShift);
            woodTile.m_onLeftDown(woodTile);
            Assert.Equal(120, Game.Count("Wood"));
            Input.HeldKeys.Clear();
            UIInputHandler stoneTile = Tile("$item_stone");
            // A right click takes a single item, leaving 29.
            stoneTile.m_onRightDown(stoneTile);
            Assert.Equal(1, Game.Count("Stone"));
            Assert.Equal(29, stone.GetCount(0));
            // After a frame the panel refreshes and drops the wood tile, whose drawer is now
            // empty, leaving 2.
            FrameLoop.Step();
            Assert.Equal(2, Tiles().Count);
        }

        [Fact]
        public void J14_empty_states()
        {
            Game.Reset();
            Assert.True(PlaceLedger().Interact(Game.Player, false, false));
            Assert.Equal("No drawers within 40 m", Text("empty"));
            Game.Place("velsavik_drawer_wood_x1", new Vector3(1f, 0f, 3f));
            // 0.6 s of frames pass so the open panel picks up the drawer placed after it opened;
            // an empty x1 drawer counts as one empty compartment.
            FrameLoop.Run(0.6f);
            Assert.Equal("The drawers are empty", Text("empty"));
            Assert.Equal("1 drawers · 0 items · 1 empty compartments", Text("status"));
        }

        [Fact]
        public void J14_store_all_and_move_click_put_inventory_stacks_away()
        {
            var (wood, stone, _) = Stock();
            Game.Give("Wood", 50);
            for (int i = 0; i < 7; i++) Game.Give("SwordIron", 1);
            ItemDrop.ItemData lower = Game.Give("Wood", 30);
            // The first 50 wood and the seven swords fill row 0, so this 30 wood stack lands in
            // row 1, as the assert checks.
            Assert.Equal(1, lower.m_gridPos.y);
            Game.Give("Stone", 5);
            ItemDrop.ItemData copper = Game.Give("Copper", 12);
            Assert.True(PlaceLedger().Interact(Game.Player, false, false));
            Button storeAll = Panel.Find("store_all").GetComponent<Button>();
            Assert.Equal("Store all", storeAll.GetComponentInChildren<TMP_Text>().text);

            // With hotbar skipping on, only the row 1 stacks move: 30 wood joins the 120 and 5
            // stone joins the 30, while the 50 wood in row 0 stays. Copper stays as well, since no
            // drawer holds copper, even though a compartment is free.
            storeAll.onClick.Invoke();
            Assert.Equal(150, wood.GetCount(0));
            Assert.Equal(50, Game.Count("Wood"));
            Assert.Equal(35, stone.GetCount(0));
            Assert.Equal(12, Game.Count("Copper"));
            // Turning the skip off moves the hotbar wood too (150 + 50 = 200). The swords stay
            // because no drawer holds them, and finally restores the setting even if the click
            // throws.
            ModConfig.StoreAllSkipsHotbar.Value = false;
            try { storeAll.onClick.Invoke(); }
            finally { ModConfig.StoreAllSkipsHotbar.Value = true; }
            Assert.Equal(200, wood.GetCount(0));
            Assert.Equal(0, Game.Count("Wood"));
            Assert.Equal(7, Game.Count("SwordIron"));

            // A move click on copper, which no drawer holds, puts it into the free second
            // compartment of the stone drawer.
            InventoryGui.instance.m_playerGrid.Click(copper, InventoryGrid.Modifier.Move);
            Assert.Equal("Copper", stone.GetItem(1));
            Assert.Equal(12, stone.GetCount(1));
            Assert.Equal(0, Game.Count("Copper"));
        }

        [Fact]
        public void J14_the_panel_closes_with_the_inventory_a_container_or_distance()
        {
            Game.Reset();
            Ledger ledger = PlaceLedger();
            ledger.Interact(Game.Player, false, false);
            // Hiding the inventory closes the panel with it.
            InventoryGui.instance.Hide();
            Assert.False(LedgerPanel.IsOpen);

            ledger.Interact(Game.Player, false, false);
            // Showing a container in the inventory window also closes the panel.
            InventoryGui.instance.Show(new GameObject("chest", typeof(Container)).GetComponent<Container>());
            Assert.False(LedgerPanel.IsOpen);
            InventoryGui.instance.Hide();

            ledger.Interact(Game.Player, false, false);
            // The ledger is at z 3, so the player stands 4.9 m from it here and 5.1 m after the
            // next move; the panel must close somewhere between the two.
            Game.Player.transform.position = new Vector3(0f, 0f, 7.9f);
            FrameLoop.Step();
            Assert.True(LedgerPanel.IsOpen);
            Game.Player.transform.position = new Vector3(0f, 0f, 8.1f);
            FrameLoop.Step();
            Assert.False(LedgerPanel.IsOpen);
        }

        [Fact]
        public void J14_a_focused_search_field_keeps_the_game_keys_but_escape()
        {
            Game.Reset();
            PlaceLedger().Interact(Game.Player, false, false);
            // Input.HeldKeys and ZInput.HeldButtons are test doubles for held input; the first
            // assert shows both reach ZInput before the field has focus.
            Input.HeldKeys.UnionWith(new[] { KeyCode.E, KeyCode.Escape });
            ZInput.HeldButtons.Add("Use");
            Assert.True(ZInput.GetKey(KeyCode.E) && ZInput.GetButtonDown("Use"));
            // A frame has to pass after focusing the field before SearchFocused reports it.
            Panel.Find("search").GetComponent<TMP_InputField>().ActivateInputField();
            FrameLoop.Step();
            Assert.True(LedgerPanel.SearchFocused);
            // While the field has focus, ZInput reports E and Use as not pressed in every form
            // checked, so typing does not also trigger game actions; Escape still gets through.
            Assert.False(ZInput.GetKey(KeyCode.E));
            Assert.False(ZInput.GetKeyDown(KeyCode.E));
            Assert.False(ZInput.GetButtonDown("Use"));
            Assert.False(ZInput.GetButton("Use"));
            Assert.True(ZInput.GetKey(KeyCode.Escape));
            LedgerPanel.Close();
            // Closing the panel ends the masking while the keys are still held.
            Assert.True(ZInput.GetKey(KeyCode.E) && ZInput.GetButtonDown("Use"));
        }
    }
}
