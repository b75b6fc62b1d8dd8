/*
 * Checks that loose items near a drawer holding the same item are pulled into it over a few
 * seconds of frames. Each test resets the world, places one wooden x1 drawer filled with wood at
 * (10, 0, 10), drops stacks near it and runs the frame loop.
 */
using System.Linq;
using ItemDrawers.Example;
using UnityEngine;
using Xunit;

namespace ItemDrawers.Tests
{
    public class PickupTests
    {
        private static readonly Vector3 At = new Vector3(10f, 0f, 10f);

        private static ItemDrop Drop(string prefab, int amount, Vector3 position) =>
            ItemDrop.DropItem(World.Stack(prefab, amount), amount, position, Quaternion.identity);

        private static Drawer Holding(int wood)
        {
            Game.Reset();
            Drawer drawer = Game.Place("velsavik_drawer_wood_x1", At);
            Game.Fill(drawer, "Wood", wood);
            return drawer;
        }

        [Fact]
        public void J15_loose_wood_near_a_drawer_holding_wood_goes_into_it()
        {
            Drawer drawer = Holding(10);
            ItemDrop drop = Drop("Wood", 30, At + new Vector3(2f, 0f, 0f));
            FrameLoop.Run(1.6f);
            // A destroyed Unity object compares equal to null, so the whole drop was taken.
            Assert.True(drop == null);
            Assert.Equal(40, drawer.GetCount(0));
        }

        [Fact]
        public void J15_what_stays_on_the_ground()
        {
            Drawer drawer = Holding(1190);
            ItemDrop tooMany = Drop("Wood", 30, At + new Vector3(0f, 0f, 2f));
            ItemDrop stone = Drop("Stone", 20, At + new Vector3(0f, 0f, -2f));
            ItemDrop far = Drop("Wood", 5, At + new Vector3(6f, 0f, 0f));
            FrameLoop.Run(2.5f);
            Assert.Equal(1200, drawer.GetCount(0));
            // Only 10 of the 30 fit before the drawer reaches 1200, leaving 20 on the ground;
            // after Load the stack still reads 20.
            Assert.Equal(20, tooMany.m_itemData.m_stack);
            tooMany.Load();
            Assert.Equal(20, tooMany.m_itemData.m_stack);
            // Stone has no drawer holding it, and wood 6 m away is not taken while wood 2 m away
            // is.
            Assert.True(stone != null && far != null);
            Assert.Equal(5, far.m_itemData.m_stack);

            // Discarding 100 makes room, but with pickup off nothing moves in 2.5 s.
            drawer.RequestRemove(0, 100, Delivery.Discard);
            ModConfig.PickupEnabled.Value = false;
            try
            {
                FrameLoop.Run(2.5f);
                Assert.Equal(1100, drawer.GetCount(0));
                Assert.Equal(20, tooMany.m_itemData.m_stack);
            }
            finally { ModConfig.PickupEnabled.Value = true; }
            // Once pickup is back on, the 20 waiting go in, 1100 + 20 = 1120, and the drop is
            // removed.
            FrameLoop.Run(1.2f);
            Assert.Equal(1120, drawer.GetCount(0));
            Assert.True(tooMany == null);
        }
    }
}
