/*
 * Tests that crafting and building draw Wood from a drawer near the local player, covering the
 * requirement checks, the amount text in a recipe's requirement box, and how resources are
 * consumed. Each test starts with Setup, which resets the shared world, puts 10 Wood in the
 * inventory and 30 in a drawer, and then varies the distance, a ward, a setting or the player.
 * Settings a test changes are put back in a finally block, because the world and its config stay
 * alive for the whole run.
 */
using ItemDrawers.Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace ItemDrawers.Tests
{
    public class CraftTests
    {
        /// <summary>
        /// Builds a fresh one-entry requirement list on each call: the Wood item prefab in the
        /// given amount.
        /// </summary>
        private static Piece.Requirement[] Cost(int wood) =>
            new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = wood } };

        /// <summary>
        /// HaveRequirements in CanBuild mode checks a Piece, not a requirement list, so the cost is
        /// wrapped in a bare Piece.
        /// </summary>
        private static Piece PieceCosting(int wood)
        {
            Piece piece = new GameObject("piece", typeof(Piece)).GetComponent<Piece>();
            piece.m_resources = Cost(wood);
            return piece;
        }

        /// <summary>The amount box of a requirement, as the game sets it up.</summary>
        private static string Box(Player player, Piece.Requirement requirement)
        {
            // SetupRequirement writes the amount into a child named res_amount, so this builds
            // just that hierarchy. The text is read after Destroy because Unity destroys objects
            // only at the end of the frame.
            var element = new GameObject("requirement", typeof(RectTransform));
            var amount = new GameObject("res_amount", typeof(RectTransform));
            amount.transform.SetParent(element.transform, false);
            TextMeshProUGUI text = amount.AddComponent<TextMeshProUGUI>();
            Assert.True(InventoryGui.SetupRequirement(element.transform, requirement, player, true, 1));
            Object.Destroy(element);
            return text.text;
        }

        /// <summary>10 Wood in the inventory, 30 in a drawer at the given place.</summary>
        private static Drawer Setup(Vector3 drawerAt)
        {
            // Reset comes first so that drawers or Wood left by earlier tests do not change the
            // counts.
            Game.Reset();
            Game.Give("Wood", 10);
            Drawer drawer = Game.Place("velsavik_drawer_wood_x1", drawerAt);
            Game.Fill(drawer, "Wood", 30);
            return drawer;
        }

        [Fact]
        public void J12_drawers_in_range_pay_what_the_inventory_lacks()
        {
            // Needing 25 against 10 + 30 = 40 passes, and 41 fails. Consuming 25 takes all 10 from
            // the inventory first and the other 15 from the drawer, which leaves 15 in it.
            Drawer drawer = Setup(new Vector3(3f, 0f, 3f));
            Assert.True(Game.Player.HaveRequirements(PieceCosting(25), Player.RequirementMode.CanBuild));
            Assert.True(Game.Player.HaveRequirementItems(Cost(25), false, 1));
            Assert.False(Game.Player.HaveRequirementItems(Cost(41), false, 1));
            Assert.Equal("25/10+30", Box(Game.Player, Cost(25)[0]));
            Game.Player.ConsumeResources(Cost(25), 1);
            Assert.Equal(0, Game.Count("Wood"));
            Assert.Equal(15, drawer.GetCount(0));
        }

        [Fact]
        public void J12_the_requirement_box_follows_ShowStock()
        {
            Setup(new Vector3(3f, 0f, 3f));
            try
            {
                // Total shows the sum, 10 + 30 = 40. Off shows only the needed amount. Split is
                // restored afterwards because the other tests expect the "25/10+30" form.
                ModConfig.ShowStock.Value = StockDisplay.Total;
                Assert.Equal("25/40", Box(Game.Player, Cost(25)[0]));
                ModConfig.ShowStock.Value = StockDisplay.Off;
                Assert.Equal("25", Box(Game.Player, Cost(25)[0]));
            }
            finally { ModConfig.ShowStock.Value = StockDisplay.Split; }
        }

        [Fact]
        public void J12_drawers_that_do_not_count()
        {
            // Beyond CraftRange.
            Drawer far = Setup(new Vector3(26f, 0f, 0f));
            // At 26 units away only the 10 Wood in the inventory count. So 25 fails, the box has
            // no "+" part, and consuming 10 leaves the drawer at 30.
            Assert.False(Game.Player.HaveRequirements(PieceCosting(25), Player.RequirementMode.CanBuild));
            Assert.Equal("25/10", Box(Game.Player, Cost(25)[0]));
            Game.Player.ConsumeResources(Cost(10), 1);
            Assert.Equal(30, far.GetCount(0));

            // Inside a ward without access.
            Setup(new Vector3(3f, 0f, 3f));
            // The ward is placed 3 units from the drawer, and a frame is stepped so it is in place
            // before the check.
            new GameObject("ward", typeof(PrivateArea)).transform.position = new Vector3(3f, 0f, 6f);
            FrameLoop.Step();
            Assert.False(Game.Player.HaveRequirementItems(Cost(25), false, 1));

            // CraftFromDrawers off.
            Drawer near = Setup(new Vector3(3f, 0f, 3f));
            // With the setting off, the nearby drawer counts for nothing, just like the far one.
            ModConfig.CraftFromDrawers.Value = false;
            try
            {
                Assert.False(Game.Player.HaveRequirements(PieceCosting(25), Player.RequirementMode.CanBuild));
                Assert.Equal("25/10", Box(Game.Player, Cost(25)[0]));
                Game.Player.ConsumeResources(Cost(10), 1);
                Assert.Equal(30, near.GetCount(0));
            }
            finally { ModConfig.CraftFromDrawers.Value = true; }

            // Another player than the local one.
            Player other = new GameObject("Other", typeof(Player)).GetComponent<Player>();
            // For a player other than World.Player the box shows a bare "25", so drawers are
            // neither counted nor shown. Its 10 Wood come only from its own inventory.
            other.GetInventory().AddItem(World.Stack("Wood", 10));
            Assert.False(other.HaveRequirements(PieceCosting(25), Player.RequirementMode.CanBuild));
            Assert.Equal("25", Box(other, Cost(25)[0]));
            other.ConsumeResources(Cost(10), 1);
            Assert.Equal(30, near.GetCount(0));
            Object.Destroy(other.gameObject);
        }
    }
}
