/*
 * Checks what the plugin sets up at start: the config file and its sections, the Harmony patches,
 * the drawer and ledger prefabs, and their entries and costs in the hammer's build menu.
 * MenuAfterChests reads the menu after the black metal chest, so each check also pins where the
 * added pieces sit among the vanilla ones. Tests that change settings or the prefab table rebuild
 * with DrawerPrefabs.Build or TryFinalize in finally blocks, so later tests start from the default
 * setup.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ItemDrawers.Example;
using UnityEngine;
using Xunit;

namespace ItemDrawers.Tests
{
    public class StartTests
    {
        private static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        private static List<string> MenuAfterChests()
        {
            List<string> names = Hammer.m_pieces.Select(p => p.name).ToList();
            // If the chest is not in the menu, IndexOf gives -1 and the whole list is returned.
            return names.Skip(names.IndexOf("piece_chest_blackmetal") + 1).ToList();
        }

        [Fact]
        public void J1_the_plugin_loads_writes_its_config_and_patches_every_target()
        {
            Game.Reset();
            string file = File.ReadAllText(Game.ConfigFile);
            Assert.Equal(Path.Combine(Game.ConfigDir, "velsavik.valheim.itemdrawers.cfg"), Game.ConfigFile);
            // There must be eight distinct sections, and each key must appear as "key = " at the
            // start of a line after its section header; a failure message names the definition.
            Assert.Equal(8, ModConfig.File.Keys.Select(d => d.Section).Distinct().Count());
            foreach (ConfigDefinition definition in ModConfig.File.Keys)
            {
                int section = file.IndexOf("[" + definition.Section + "]");
                Assert.True(section >= 0 && file.IndexOf("\n" + definition.Key + " = ", section) > section, definition.ToString());
            }
            // No patch may report a failure in the log, and the load message must carry the plugin
            // name and version.
            Assert.DoesNotMatch(@"Patch \S+ failed", Game.Log);
            Assert.Contains("[Info   :ItemDrawers-Velsavik] ItemDrawers-Velsavik 0.5.0 loaded.", Game.Log);
            // Only patches owned by the plugin's GUID count. They are listed as type and method
            // and sorted, so the comparison does not depend on the order patches were applied.
            var patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(ItemDrawersPlugin.PluginGuid))
                .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToList();
            Assert.Equal(new[]
            {
                "Game.Start", "Inventory.CountItems", "Inventory.HaveItem", "InventoryGui.Hide", "InventoryGui.OnSelectedItem",
                "InventoryGui.SetupRequirement", "InventoryGui.Show", "ObjectDB.Awake", "ObjectDB.CopyOtherDB",
                "Player.ConsumeResources", "Player.HaveRequirementItems", "Player.HaveRequirements", "WearNTear.Remove",
                "ZInput.GetButton", "ZInput.GetButtonDown", "ZInput.GetButtonUp", "ZInput.GetKey", "ZInput.GetKeyDown",
                "ZInput.GetKeyUp", "ZNetScene.Awake",
            }, patched);
        }

        [Fact]
        public void J2_the_scene_holds_nine_drawers_and_the_ledger_stripped_of_the_chest()
        {
            Game.Reset();
            Assert.Contains("9 drawers and the ledger created.", Game.Log);
            // Three tiers by three layouts give the nine drawers. Each layout's slot count must
            // match both its DrawerSlot children, inactive ones included, and its face array.
            foreach (string tier in new[] { "wood", "iron", "marble" })
            {
                foreach (var (layout, slots) in new[] { ("x1", 1), ("x2", 2), ("x4", 4) })
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab($"velsavik_drawer_{tier}_{layout}");
                    Assert.NotNull(prefab);
                    Assert.Equal(slots, prefab.GetComponentsInChildren<DrawerSlot>(true).Length);
                    Assert.Equal(slots, prefab.GetComponent<Drawer>().m_faces.Length);
                    // The Container must be gone from every drawer, as it must be from the ledger
                    // below.
                    Assert.Null(prefab.GetComponent<Container>());
                    Assert.True(prefab.GetComponentsInChildren<MeshFilter>(true).Count(m => m.sharedMesh != null) >= 4);
                    Assert.Equal(8, prefab.transform.Cast<Transform>().Count(c => c.name == "_snappoint"));
                    Assert.Contains(prefab.transform.Find("model").Cast<Transform>(), c => c.name == "collider" && c.GetComponent<BoxCollider>() != null);
                    Assert.DoesNotContain(prefab.transform.Cast<Transform>(), c => c.name == "New");
                }
            }
            GameObject ledger = ZNetScene.instance.GetPrefab(DrawerPrefabs.LedgerPrefabName);
            Assert.NotNull(ledger.GetComponent<Ledger>());
            Assert.Null(ledger.GetComponent<Container>());

            // A placed drawer registers in Drawer.All, each face sits two levels under the
            // drawer's root, and an x4 has four "front" transforms.
            Drawer placed = Game.Place("velsavik_drawer_iron_x4", new Vector3(0f, 0f, 2f));
            Assert.Contains(placed, Drawer.All);
            Assert.All(placed.m_faces, face => Assert.Same(placed.transform, face.parent.parent));
            Assert.Equal(4, placed.GetComponentsInChildren<Transform>().Count(t => t.name == "front"));
        }

        [Fact]
        public void J2_a_tier_without_its_chest_is_built_from_the_wooden_chest()
        {
            Game.Reset();
            // The prefab table is a private field keyed by the stable hash of the name, so
            // removing the black metal chest's entry hides it from the build.
            var named = (Dictionary<int, GameObject>)typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ZNetScene.instance);
            GameObject blackmetal = named["piece_chest_blackmetal".GetStableHashCode()];
            named.Remove("piece_chest_blackmetal".GetStableHashCode());
            try
            {
                DrawerPrefabs.Build(ZNetScene.instance);
                GameObject marble = ZNetScene.instance.GetPrefab("velsavik_drawer_marble_x1");
                // Without that chest, the marble drawer still gets 1500 health and stone material.
                Assert.Equal(1500f, marble.GetComponent<WearNTear>().m_health);
                Assert.Equal(WearNTear.MaterialType.Stone, marble.GetComponent<WearNTear>().m_materialType);
            }
            finally
            {
                named["piece_chest_blackmetal".GetStableHashCode()] = blackmetal;
                // Restoring and building again must not add menu entries twice: after the chest
                // come the ledger, the three single drawers and then the forge.
                DrawerPrefabs.Build(ZNetScene.instance);
            }
            Assert.Equal(new[] { DrawerPrefabs.LedgerPrefabName, "velsavik_drawer_wood_x1", "velsavik_drawer_iron_x1", "velsavik_drawer_marble_x1", "forge" },
                MenuAfterChests().Take(5));
        }

        [Fact]
        public void J3_the_hammer_lists_the_ledger_and_single_drawers_after_the_chests_once()
        {
            Game.Reset();
            // Only the ledger and the x1 drawers appear, right after the chests and before the
            // forges.
            var expected = new[] { DrawerPrefabs.LedgerPrefabName, "velsavik_drawer_wood_x1", "velsavik_drawer_iron_x1", "velsavik_drawer_marble_x1", "forge", "blackforge" };
            Assert.Equal(expected, MenuAfterChests());
            // Copying the database onto itself, and a second ObjectDB waking up, must both leave
            // the menu unchanged.
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
            var again = new GameObject("_ObjectDB2");
            // The object is inactive so m_items can be filled before Awake runs on activation.
            again.SetActive(false);
            again.AddComponent<ObjectDB>().m_items.AddRange(ObjectDB.instance.m_items);
            again.SetActive(true);
            Assert.Equal(expected, MenuAfterChests());

            Piece wood = ZNetScene.instance.GetPrefab("velsavik_drawer_wood_x1").GetComponent<Piece>();
            Assert.Equal("Wood", wood.m_resources.Single().m_resItem.name);
            Assert.Equal(10, wood.m_resources.Single().m_amount);
            Assert.Equal("piece_workbench", wood.m_craftingStation.name);
            Assert.Equal(Piece.PieceCategory.Furniture, wood.m_category);
            Piece ledger = ZNetScene.instance.GetPrefab(DrawerPrefabs.LedgerPrefabName).GetComponent<Piece>();
            Assert.Equal(new[] { "Wood:10", "LeatherScraps:4", "Resin:4" }, ledger.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
        }

        [Fact]
        public void J3_costs_stations_tiers_and_tabs_follow_the_settings()
        {
            Game.Reset();
            TierConfig wood = ModConfig.Tier(TierDef.Wood), iron = ModConfig.Tier(TierDef.Iron);
            Piece woodPiece = ZNetScene.instance.GetPrefab("velsavik_drawer_wood_x1").GetComponent<Piece>();
            Piece ironPiece = ZNetScene.instance.GetPrefab("velsavik_drawer_iron_x1").GetComponent<Piece>();
            try
            {
                int mark = Game.Mark();
                // A bogus item, a missing amount and a negative amount are each logged and
                // skipped, leaving Wood:3; a tier with no valid entry keeps its default cost.
                wood.Requirements.Value = "Wood:3,Bogus:2,Stone,Resin:-1";
                iron.Requirements.Value = "Nothing:5";
                // An unknown station is logged and, like an empty one, leaves the piece without a
                // crafting station.
                wood.Station.Value = "nowhere";
                iron.Station.Value = "";
                // A disabled tier is left out of the menu, and an empty tab keeps the pieces in
                // Furniture.
                ModConfig.Tier(TierDef.BlackMarble).Enabled.Value = false;
                ModConfig.HammerTab.Value = "";
                DrawerPrefabs.TryFinalize();
                string log = Game.Since(mark);
                Assert.Equal(new[] { "Wood:3" }, woodPiece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
                Assert.Contains("invalid requirement 'Stone'", log);
                Assert.Contains("invalid requirement 'Resin:-1'", log);
                Assert.Contains("item 'Bogus' not found", log);
                Assert.Equal(new[] { "FineWood:10", "Iron:2" }, ironPiece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
                Assert.Contains("Iron-bound Drawer: no valid requirements, using the default cost.", log);
                Assert.Null(woodPiece.m_craftingStation);
                Assert.Contains("crafting station 'nowhere' not found", log);
                Assert.Null(ironPiece.m_craftingStation);
                Assert.DoesNotContain("velsavik_drawer_marble_x1", MenuAfterChests());
                Assert.Equal(Piece.PieceCategory.Furniture, woodPiece.m_category);

                Assembly jotunn = typeof(Jotunn.Managers.PieceManager).Assembly;
                // A named tab makes a Jotunn piece category; its value here is PieceCategory.Max,
                // and the check against AddPieceCategory confirms it is the category for
                // "Storage".
                ModConfig.HammerTab.Value = "Storage";
                DrawerPrefabs.TryFinalize();
                Assert.Equal("Jotunn", jotunn.GetName().Name);
                Assert.Equal(Piece.PieceCategory.Max, woodPiece.m_category);
                Assert.Equal(Jotunn.Managers.PieceManager.Instance.AddPieceCategory("Storage"), woodPiece.m_category);
            }
            finally
            {
                // Every setting outside Drawer Front goes back to its default, so the marble
                // drawer returns to the menu.
                foreach (ConfigDefinition d in ModConfig.File.Keys.Where(d => d.Section != "6 - Drawer Front"))
                    ModConfig.File[d].BoxedValue = ModConfig.File[d].DefaultValue;
                DrawerPrefabs.TryFinalize();
            }
            Assert.Contains("velsavik_drawer_marble_x1", MenuAfterChests());
        }
    }
}
