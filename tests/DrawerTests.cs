/*
 * Tests a drawer's compartments through DrawerSlot: storing with UseItem, refusals and their
 * centred messages, and capacity per layout, tier and Stacks setting. They also cover taking a
 * stack or one item with Interact, storing every matching stack with alt use, hover text, where
 * contents go when a drawer is removed, and items carrying custom data. Messages are checked by
 * taking Game.Mark before an action and searching Game.Since afterwards. Every test begins with
 * Game.Reset, and settings it changes are restored in finally.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ItemDrawers.Example;
using UnityEngine;
using Xunit;

namespace ItemDrawers.Tests
{
    public class DrawerTests
    {
        /// <summary>
        /// Two units in front of the player, who stands at the origin after Reset.
        /// </summary>
        private static readonly Vector3 Front = new Vector3(0f, 0f, 2f);

        [Fact]
        public void J4_using_wood_on_a_compartment_stores_all_wood_up_to_capacity()
        {
            // 25 stacks of 50 give 1250 Wood. Using any one of them (here the fourth) stores Wood
            // from all the stacks up to the x1 wooden drawer's capacity of 1200, which leaves 50.
            // The Stone is not touched.
            Game.Reset();
            Drawer drawer = Game.Place("velsavik_drawer_wood_x1", Front);
            for (int i = 0; i < 25; i++) Game.Give("Wood", 50);
            Game.Give("Stone", 20);
            Assert.True(Game.Slot(drawer).UseItem(Game.Player, Game.Inventory.GetAllItems()[3]));
            Assert.Equal("Wood", drawer.GetItem(0));
            Assert.Equal(1200, drawer.GetCount(0));
            Assert.Equal(50, Game.Count("Wood"));
            Assert.Equal(20, Game.Count("Stone"));
        }

        [Fact]
        public void J4_what_a_compartment_refuses()
        {
            Game.Reset();
            // Compartment 0 holds Wood and compartment 1 stays free throughout. That way each
            // refusal is tried on a compartment that already holds something.
            Drawer drawer = Game.Place("velsavik_drawer_wood_x2", Front);
            Game.Fill(drawer, "Wood", 10);
            // A sword is not stackable, and Stone does not match the Wood already stored. Resin is
            // refused through the blacklist set below, which gives the same message as a
            // non-stackable item.
            var refusals = new List<(ItemDrop.ItemData Item, string Message)>
            {
                (Game.Give("SwordIron", 1), "Drawers only take stackable items"),
                (Game.Give("Stone", 5), "This drawer holds something else"),
                (Game.Give("Resin", 5), "Drawers only take stackable items"),
            };
            // An equipped item, a quality-2 stack and a quest item are also refused. The last two
            // are added straight to the inventory so the modified ItemData is what gets used.
            ItemDrop.ItemData equipped = Game.Give("Iron", 5);
            equipped.m_equipped = true;
            refusals.Add((equipped, "Unequip it first"));
            ItemDrop.ItemData fine = World.Stack("Copper", 5);
            fine.m_quality = 2;
            Game.Inventory.AddItem(fine);
            refusals.Add((Game.Inventory.GetAllItems().Last(), "Drawers only take stackable items"));
            ItemDrop.ItemData quest = World.Stack("LeatherScraps", 5);
            quest.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_leatherscraps", m_maxStackSize = 50, m_questItem = true };
            Game.Inventory.AddItem(quest);
            refusals.Add((Game.Inventory.GetAllItems().Last(), "Drawers only take stackable items"));
            // "resin" is lowercase while the prefab is Resin, yet it is refused, so blacklist
            // matching here does not depend on case.
            ModConfig.Blacklist.Value = "Coins, resin";
            try
            {
                foreach (var (item, message) in refusals)
                {
                    int mark = Game.Mark();
                    // A refusal still returns true, because the use is handled by showing the
                    // message.
                    Assert.True(Game.Slot(drawer).UseItem(Game.Player, item));
                    Assert.Contains("[Message:Center] " + message, Game.Since(mark));
                }
            }
            finally { ModConfig.Blacklist.Value = ""; }
            // After every refusal nothing moved: compartment 0 still has 10, compartment 1 is free
            // and the Stone is still in the inventory.
            Assert.Equal(10, drawer.GetCount(0));
            Assert.True(drawer.IsFree(1));
            Assert.Equal(5, Game.Count("Stone"));

            // Inside a ward without access nothing happens.
            new GameObject("ward", typeof(PrivateArea)).transform.position = Front;
            // Inventory item 1 is the Stone stack. Inside the ward both UseItem and Interact
            // return false, and neither compartment changes.
            Assert.False(Game.Slot(drawer, 1).UseItem(Game.Player, Game.Inventory.GetAllItems()[1]));
            Assert.False(Game.Slot(drawer).Interact(Game.Player, false, false));
            Assert.True(drawer.IsFree(1));
            Assert.Equal(10, drawer.GetCount(0));
        }

        [Fact]
        public void J4_capacity_follows_layout_tier_and_the_stacks_setting()
        {
            Game.Reset();
            ItemDrop wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
            // Wood stacks to 50, and the wooden tier holds 24 stacks: 1200 for one compartment,
            // 600 for each of two, and 300 for each of four. Each drawer gets its own offset so
            // they do not overlap.
            Assert.Equal(1200, Game.Place("velsavik_drawer_wood_x1", Front).CapacityFor(wood));
            Assert.Equal(600, Game.Place("velsavik_drawer_wood_x2", Front + Vector3.right).CapacityFor(wood));
            Assert.Equal(300, Game.Place("velsavik_drawer_wood_x4", Front - Vector3.right).CapacityFor(wood));
            Drawer iron = Game.Place("velsavik_drawer_iron_x4", Front + Vector3.up);
            // For iron, 16 × 50 per compartment of four fits the 64 stacks restored below. Marble
            // gives 40 stacks per compartment.
            Assert.Equal(16 * 50, iron.CapacityFor(wood));
            Assert.Equal(40 * 50, Game.Place("velsavik_drawer_marble_x4", Front - Vector3.up).CapacityFor(wood));
            // Iron with 2 Stacks across four compartments gives 50, a whole stack, not 25.
            ModConfig.Tier(TierDef.Iron).Stacks.Value = 2;
            try { Assert.Equal(50, iron.CapacityFor(wood)); }
            finally { ModConfig.Tier(TierDef.Iron).Stacks.Value = 64; }
        }

        [Fact]
        public void ShortCount_shortens_large_counts()
        {
            // Counts below 10000 stay in full. From 10000 they become k with one decimal where
            // needed, like 12.5k; 123456 drops the decimal to give 123k; and millions use M.
            Assert.Equal("9999", ItemInfo.ShortCount(9999));
            Assert.Equal("10k", ItemInfo.ShortCount(10000));
            Assert.Equal("12.5k", ItemInfo.ShortCount(12500));
            Assert.Equal("123k", ItemInfo.ShortCount(123456));
            Assert.Equal("1M", ItemInfo.ShortCount(1000000));
            Assert.Equal("2.5M", ItemInfo.ShortCount(2500000));
        }

        [Fact]
        public void J5_use_takes_a_stack_and_take_one_takes_one_then_frees_the_compartment()
        {
            Game.Reset();
            Drawer drawer = Game.Place("velsavik_drawer_wood_x1", Front);
            // 52 Wood: a plain use takes a stack of 50 and leaves 2.
            Game.Fill(drawer, "Wood", 52);
            DrawerSlot slot = Game.Slot(drawer);
            Assert.True(slot.Interact(Game.Player, false, false));
            Assert.Equal(50, Game.Count("Wood"));
            Assert.Equal(2, drawer.GetCount(0));
            // Holding LeftControl, the default TakeOneKey, takes one at a time. After two takes
            // the compartment is at 0 but still keeps Wood as its item.
            Input.HeldKeys.Add(KeyCode.LeftControl);
            Assert.True(slot.Interact(Game.Player, false, false));
            Assert.True(slot.Interact(Game.Player, false, false));
            Assert.Equal(52, Game.Count("Wood"));
            Assert.Equal(0, drawer.GetCount(0));
            Assert.Equal("Wood", drawer.GetItem(0));
            Input.HeldKeys.Clear();
            // A plain use on the empty compartment fails with "No Wood left". The take-one use on
            // it instead frees the compartment, which can then take Stone.
            int mark = Game.Mark();
            Assert.False(slot.Interact(Game.Player, false, false));
            Assert.Contains("[Message:Center] No Wood left", Game.Since(mark));
            Input.HeldKeys.Add(KeyCode.LeftControl);
            Assert.True(slot.Interact(Game.Player, false, false));
            Assert.True(drawer.IsFree(0));
            Assert.True(slot.UseItem(Game.Player, Game.Give("Stone", 5)));
            Assert.Equal("Stone", drawer.GetItem(0));
        }

        [Fact]
        public void J5_a_full_inventory_gets_nothing()
        {
            Game.Reset();
            Drawer drawer = Game.Place("velsavik_drawer_wood_x1", Front);
            Game.Fill(drawer, "Wood", 100);
            // 32 full Stone stacks leave no room, so taking fails with "Inventory full" and the
            // drawer keeps all 100.
            for (int i = 0; i < 32; i++) Game.Give("Stone", 50);
            int mark = Game.Mark();
            Assert.False(Game.Slot(drawer).Interact(Game.Player, false, false));
            Assert.Contains("[Message:Center] Inventory full", Game.Since(mark));
            Assert.Equal(100, drawer.GetCount(0));
        }

        [Fact]
        public void J6_alt_use_stores_every_matching_stack()
        {
            Game.Reset();
            Drawer drawer = Game.Place("velsavik_drawer_wood_x1", Front);
            Game.Fill(drawer, "Wood", 5);
            Game.Give("Wood", 50);
            Game.Give("Stone", 10);
            Game.Give("Wood", 30);
            // The two Wood stacks are separate inventory entries. Alt use stores both, so 5 + 50 +
            // 30 = 85, and the Stone stays.
            Assert.Equal(2, Game.Inventory.GetAllItems().Count(i => i.m_dropPrefab.name == "Wood"));
            Assert.True(Game.Slot(drawer).Interact(Game.Player, false, true));
            Assert.Equal(85, drawer.GetCount(0));
            Assert.Equal(0, Game.Count("Wood"));
            Assert.Equal(10, Game.Count("Stone"));
        }

        [Fact]
        public void J7_hover_text_of_a_free_and_a_filled_compartment()
        {
            Game.Reset();
            Drawer drawer = Game.Place("velsavik_drawer_wood_x2", Front);
            // Only compartment 1 is filled, so compartment 0's text shows the free case.
            Game.Fill(drawer, "Wood", 120, slot: 1);
            string free = Game.Slot(drawer, 0).GetHoverText();
            Assert.StartsWith("Wooden Drawer (2 compartments)\n", free);
            Assert.Contains("Empty", free);
            string filled = Game.Slot(drawer, 1).GetHoverText();
            // This shows the item name, the count against the x2 capacity of 600, and the key
            // hints. Changing TakeOneKey to LeftAlt changes the take-one hint to "Alt + E".
            Assert.Contains("<color=orange>Wood</color>  120 / 600", filled);
            Assert.Contains("[<color=yellow><b>E</b></color>] Take a stack", filled);
            Assert.Contains("Ctrl + E</b></color>] Take one", filled);
            ModConfig.TakeOneKey.Value = KeyCode.LeftAlt;
            try { Assert.Contains("Alt + E</b></color>] Take one", Game.Slot(drawer, 1).GetHoverText()); }
            finally { ModConfig.TakeOneKey.Value = KeyCode.LeftControl; }
        }

        /// <summary>
        /// Collects the inventories of active spawned cargo crates.
        /// </summary>
        private static List<Inventory> Crates() => Resources.FindObjectsOfTypeAll<Container>()
            .Where(c => c.gameObject.activeInHierarchy && c.name == "CargoCrate(Clone)").Select(c => c.GetInventory()).ToList();

        [Fact]
        public void J10_a_removed_drawer_puts_its_contents_into_cargo_crates()
        {
            Game.Reset();
            Drawer drawer = Game.Place("velsavik_drawer_wood_x2", Front);
            Game.Fill(drawer, "Wood", 500);
            Game.Fill(drawer, "Stone", 20, slot: 1);
            // After Remove the drawer compares equal to null, because Unity's equality treats
            // destroyed objects as null.
            drawer.GetComponent<WearNTear>().Remove();
            Assert.True(drawer == null);
            List<Inventory> crates = Crates();
            // The 500 Wood and 20 Stone come out split over two crates with nothing lost. A
            // minimum of 0 empty slots means at least one crate is completely full.
            Assert.Equal(2, crates.Count);
            Assert.Equal(500, crates.Sum(c => c.CountItems("$item_wood")));
            Assert.Equal(20, crates.Sum(c => c.CountItems("$item_stone")));
            Assert.Equal(0, crates.Min(c => c.GetEmptySlots()));
        }

        [Fact]
        public void J10_without_a_crate_prefab_the_contents_are_dropped()
        {
            Game.Reset();
            // Reflection removes the crate prefab from ZNetScene's private name table so it can no
            // longer be found. The finally block puts World.Crate back for later tests.
            var named = (Dictionary<int, GameObject>)typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ZNetScene.instance);
            named.Remove("CargoCrate".GetStableHashCode());
            try
            {
                Drawer drawer = Game.Place("velsavik_drawer_wood_x1", Front);
                Game.Fill(drawer, "Wood", 120);
                drawer.GetComponent<WearNTear>().Remove();
                List<ItemDrop> drops = Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.gameObject.activeInHierarchy).ToList();
                // With no crate, the 120 Wood is dropped as stacks of at most 50: 50, 50 and 20.
                Assert.Equal(new[] { 20, 50, 50 }, drops.Select(d => d.m_itemData.m_stack).OrderBy(n => n));
                Assert.All(drops, d => Assert.Equal("Wood", d.m_itemData.m_dropPrefab.name));
                Assert.Empty(Crates());
            }
            finally { named["CargoCrate".GetStableHashCode()] = World.Crate; }
        }

        [Fact]
        public void J18_custom_data_survives_the_drawer_and_keeps_compartments_apart()
        {
            Game.Reset();
            Drawer drawer = Game.Place("velsavik_drawer_wood_x2", Front);
            // Three Resin stacks: 30 with two custom entries, 10 with a different maker entry, and
            // 5 plain.
            ItemDrop.ItemData marked = Game.Give("Resin", 30);
            marked.m_customData["maker"] = "Velsa";
            marked.m_customData["batch"] = "7";
            ItemDrop.ItemData other = Game.Give("Resin", 10);
            other.m_customData["maker"] = "Other";
            Game.Give("Resin", 5);
            // Only the marked 30 go in, leaving 10 + 5. The stack with different data is then
            // refused, because a compartment's stored data must match.
            Assert.True(Game.Slot(drawer).UseItem(Game.Player, marked));
            Assert.Equal(30, drawer.GetCount(0));
            Assert.Equal(15, Game.Count("Resin"));
            int mark = Game.Mark();
            Assert.True(Game.Slot(drawer).UseItem(Game.Player, other));
            Assert.Contains("This drawer holds something else", Game.Since(mark));
            // ReadData turns the stored data string back into the same dictionary of entries.
            Assert.Equal(new Dictionary<string, string> { ["batch"] = "7", ["maker"] = "Velsa" }, ItemInfo.ReadData(drawer.GetData(0)));

            // With the inventory cleared, taking a stack returns all 30 as one stack that keeps
            // both entries. A plain 4 Resin added after it stays a separate stack, so there are
            // two items.
            Game.Inventory.GetAllItems().Clear();
            Assert.True(Game.Slot(drawer).Interact(Game.Player, false, false));
            ItemDrop.ItemData back = Assert.Single(Game.Inventory.GetAllItems());
            Assert.Equal(30, back.m_stack);
            Assert.Equal("Velsa", back.m_customData["maker"]);
            Assert.Equal("7", back.m_customData["batch"]);
            Game.Inventory.AddItem(World.Stack("Resin", 4));
            Assert.Equal(2, Game.Inventory.GetAllItems().Count);

            // No free slot, only a plain stack with room: the marked ones are dropped at the player, not lost.
            Assert.True(Game.Slot(drawer).UseItem(Game.Player, back));
            for (int i = 0; i < 31; i++) Game.Give("Stone", 50);
            Assert.True(Game.Slot(drawer).Interact(Game.Player, false, false));
            ItemDrop dropped = Assert.Single(Resources.FindObjectsOfTypeAll<ItemDrop>(), d => d.gameObject.activeInHierarchy);
            Assert.Equal(30, dropped.m_itemData.m_stack);
            Assert.Equal("Velsa", dropped.m_itemData.m_customData["maker"]);
        }
    }
}
