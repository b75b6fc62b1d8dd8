/*
 * Tests the front face of each compartment (icon, count text, label and fill bar), how it is
 * rebuilt on the next frame after a front setting or the drawer size changes, and that no front
 * exists without a graphics device. It also tests the piece icons rendered at game start. Parts of
 * a face are found by their child names. Every setting changed is restored in finally to the value
 * the other tests expect.
 */
using System.Linq;
using ItemDrawers.Example;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ItemDrawers.Tests
{
    public class FrontTests
    {
        private static readonly Vector3 Front = new Vector3(0f, 0f, 2f);

        /// <summary>
        /// Single requires exactly one child with the name, so this is used only on one-compartment
        /// drawers.
        /// </summary>
        private static T Part<T>(Drawer drawer, string name) where T : Component =>
            drawer.GetComponentsInChildren<Transform>().Single(t => t.name == name).GetComponent<T>();

        [Fact]
        public void J8_the_front_shows_icon_count_label_and_fill_bar()
        {
            Game.Reset();
            // With 250 stacks, Wood's capacity becomes 250 × 50 = 12500, so the fill below makes
            // the compartment exactly full.
            ModConfig.Tier(TierDef.Wood).Stacks.Value = 250;
            try
            {
                Drawer drawer = Game.Place("velsavik_drawer_wood_x1", Front);
                // A new, free compartment shows an empty count and a hidden icon.
                Assert.Equal(string.Empty, Part<TextMeshPro>(drawer, "count").text);
                Assert.False(Part<SpriteRenderer>(drawer, "icon").enabled);
                Game.Fill(drawer, "Wood", 12500);
                TextMeshPro count = Part<TextMeshPro>(drawer, "count");
                SpriteRenderer icon = Part<SpriteRenderer>(drawer, "icon"), fill = Part<SpriteRenderer>(drawer, "bar_fill");
                // 12500 shows as "12.5k". When full, the bar uses BarFull and is as wide as its
                // backing.
                Assert.Equal("12.5k", count.text);
                Assert.Equal("Norse SDF", count.font.name);
                Assert.Same(ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.GetIcon(), icon.sprite);
                Assert.True(icon.enabled && Part<SpriteRenderer>(drawer, "label").enabled && fill.enabled);
                Assert.Equal(Palette.BarFull, fill.color);
                float width = Part<SpriteRenderer>(drawer, "bar_back").transform.localScale.x;
                Assert.Equal(width, fill.transform.localScale.x, 4);

                // Removing 6250 with Discard returns the amount removed. The frame that follows
                // updates the face: "6250", BarFill, and half the width.
                Assert.Equal(6250, drawer.RequestRemove(0, 6250, Delivery.Discard));
                FrameLoop.Step();
                Assert.Equal("6250", count.text);
                Assert.Equal(Palette.BarFill, fill.color);
                Assert.Equal(width * 0.5f, fill.transform.localScale.x, 4);
                Assert.Equal(1f, icon.color.a);

                // At 0 the count shows "0", the icon fades to 0.35 alpha, and the bar is hidden,
                // while the compartment keeps its item.
                drawer.RequestRemove(0, 6250, Delivery.Discard);
                FrameLoop.Step();
                Assert.Equal("0", count.text);
                Assert.Equal(0.35f, icon.color.a);
                Assert.False(fill.enabled);
            }
            finally { ModConfig.Tier(TierDef.Wood).Stacks.Value = 24; }
        }

        [Fact]
        public void J8_a_front_setting_rebuilds_the_faces_on_the_next_frame()
        {
            Game.Reset();
            Drawer drawer = Game.Place("velsavik_drawer_wood_x2", Front);
            Game.Fill(drawer, "Stone", 300, slot: 1);
            try
            {
                // After one frame there are still exactly two fronts, so the faces are rebuilt
                // rather than added. Compartment 1's face shows the new label alpha, a hidden bar,
                // and its 300 Stone.
                ModConfig.LabelOpacity.Value = 0.4f;
                ModConfig.ShowBar.Value = false;
                FrameLoop.Step();
                Assert.Equal(2, drawer.GetComponentsInChildren<Transform>().Count(t => t.name == "front"));
                SpriteRenderer label = drawer.m_faces[1].GetComponentsInChildren<SpriteRenderer>().Single(r => r.name == "label");
                Assert.Equal(0.4f, label.color.a);
                Assert.False(drawer.m_faces[1].GetComponentsInChildren<SpriteRenderer>().Single(r => r.name == "bar_back").enabled);
                Assert.Equal("300", drawer.m_faces[1].GetComponentInChildren<TextMeshPro>().text);
            }
            finally
            {
                ModConfig.LabelOpacity.Value = 0.88f;
                ModConfig.ShowBar.Value = true;
            }
        }

        [Fact]
        public void J8_without_a_graphics_device_no_front_is_built_and_the_drawer_still_stores()
        {
            Game.Reset();
            // With a Null device no front is built, yet storing 40 Wood in compartment 3 still
            // works.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            Drawer drawer = Game.Place("velsavik_drawer_wood_x4", Front);
            Assert.True(Game.Slot(drawer, 3).UseItem(Game.Player, Game.Give("Wood", 40)));
            FrameLoop.Step();
            Assert.Equal(40, drawer.GetCount(3));
            Assert.DoesNotContain(drawer.GetComponentsInChildren<Transform>(), t => t.name == "front");
        }

        [Fact]
        public void J9_a_new_drawer_size_rescales_prefabs_and_placed_drawers()
        {
            Game.Reset();
            Drawer placed = Game.Place("velsavik_drawer_iron_x2", Front);
            GameObject prefab = ZNetScene.instance.GetPrefab("velsavik_drawer_marble_x1");
            try
            {
                // The size setting rescales both a placed iron drawer and a marble prefab. Their
                // eight snap points sit at ±0.4 in x, ±0.2 in z, and 0 or 0.8 in y.
                ModConfig.DrawerSize.Value = 0.8f;
                foreach (Transform root in new[] { placed.transform, prefab.transform })
                {
                    Assert.Equal(Vector3.one * 0.8f, root.Find("model").localScale);
                    Vector3[] snaps = root.Cast<Transform>().Where(c => c.name == "_snappoint").Select(c => c.localPosition).ToArray();
                    Assert.Equal(8, snaps.Length);
                    Assert.All(snaps, s => Assert.True(System.Math.Abs(s.x) == 0.4f && System.Math.Abs(s.z) == 0.2f && (s.y == 0f || s.y == 0.8f)));
                }
                // The placed drawer's m_scale follows the setting, and on the next frame its two
                // fronts are rebuilt. Restoring 0.5 scales the model back.
                Assert.Equal(0.8f, placed.m_scale);
                FrameLoop.Step();
                Assert.Equal(2, placed.GetComponentsInChildren<Transform>().Count(t => t.name == "front"));
            }
            finally { ModConfig.DrawerSize.Value = 0.5f; }
            Assert.Equal(Vector3.one * 0.5f, placed.transform.Find("model").localScale);
        }

        [Fact]
        public void J19_game_start_rendered_an_icon_per_piece_and_the_empty_ones_keep_the_previous()
        {
            Game.Reset();
            // No empty-icon message appears before the start line. Each velsavik_ prefab has the
            // message somewhere in the log after it.
            string start = Game.Log.Substring(0, Game.Log.IndexOf("World started."));
            Assert.DoesNotContain("came out empty", start);
            string afterStart = Game.Log.Substring(start.Length);
            foreach (string name in ZNetScene.instance.m_prefabs.Select(p => p.name).Where(n => n.StartsWith("velsavik_")))
                Assert.Contains($"Icon for '{name}' came out empty: keeping the previous icon.", afterStart);

            // A known sprite is set as the icon before rendering again, to show that an empty
            // render does not replace it. Each empty result prints one "came out empty" line, and
            // there are 10 of them here.
            Piece piece = ZNetScene.instance.GetPrefab("velsavik_drawer_wood_x1").GetComponent<Piece>();
            Sprite previous = Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0, 0, 8, 8), Vector2.zero);
            piece.m_icon = previous;
            int mark = Game.Mark();
            DrawerPrefabs.RenderIcons();
            Assert.Same(previous, piece.m_icon);
            Assert.Equal(10, Game.Since(mark).Split('\n').Count(l => l.Contains("came out empty")));

            // With a Null device, RenderIcons prints nothing and leaves the icon unchanged.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            mark = Game.Mark();
            DrawerPrefabs.RenderIcons();
            Assert.Equal(string.Empty, Game.Since(mark));
            Assert.Same(previous, piece.m_icon);
        }
    }
}
