/*
 * Checks the mod's network behaviour against recording doubles of the routed RPC, ZDO ownership
 * and the peer list. Deliver feeds in an incoming call as if it came from a given peer id, and
 * Sent reads back what went to whom. A drawer change is routed by RPC to an owner that announced
 * the mod with a hello; otherwise the local player takes ownership. Config values go from server
 * to clients in a count-prefixed package. The last tests rewrite the config file on disk and wait
 * with Game.Until until the running plugin has applied it, and server role, peers and settings are
 * put back in finally blocks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ItemDrawers.Tests
{
    public class NetworkTests
    {
        private static readonly Vector3 Front = new Vector3(0f, 0f, 2f);

        /// <summary>
        /// Ownership is read from and set on the drawer's ZDO.
        /// </summary>
        private static ZDO Zdo(Drawer drawer) => drawer.GetComponent<ZNetView>().GetZDO();

        private static List<object[]> Sent(long target, string method) =>
            ZRoutedRpc.instance.Sent.Where(s => s.Target == target && s.Method == method).Select(s => s.Parameters).ToList();

        /// <summary>
        /// Writes ints and strings in the given order, which must match the order the receiving
        /// handler reads them; any value that is not an int is cast to string, so other types
        /// throw.
        /// </summary>
        private static ZPackage Package(params object[] values)
        {
            var package = new ZPackage();
            foreach (object value in values)
            {
                if (value is int i) package.Write(i);
                else package.Write((string)value);
            }
            return package;
        }

        [Fact]
        public void J11_a_change_goes_to_an_owner_with_the_mod_else_the_player_claims_the_drawer()
        {
            Game.Reset();
            // A hello from peer 77 with version 0.5.0 marks that peer as running the mod.
            ZRoutedRpc.instance.Deliver(77, null, "velsavik_itemdrawers_hello", "0.5.0");
            Drawer remote = Game.Place("velsavik_drawer_wood_x1", Front);
            Zdo(remote).SetOwner(77);
            // Because the owner has the mod, the store turns into a change RPC to peer 77 carrying
            // two zero ints, the item, an empty string, amount 40 and Return. The local drawer
            // stays free and ownership is unchanged.
            Assert.True(Game.Slot(remote).UseItem(Game.Player, Game.Give("Wood", 40)));
            var change = (ZPackage)Assert.Single(Sent(77, "velsavik_drawer_change"))[0];
            Assert.Equal(new object[] { 0, 0, "Wood", "", 40, (int)Delivery.Return },
                new object[] { change.ReadInt(), change.ReadInt(), change.ReadString(), change.ReadString(), change.ReadInt(), change.ReadInt() });
            Assert.True(remote.IsFree(0));
            Assert.Equal(77, Zdo(remote).GetOwner());

            Drawer silent = Game.Place("velsavik_drawer_wood_x1", Front + Vector3.right);
            // Peer 88 never sent a hello, so the player takes ownership and stores the 40 wood
            // locally.
            Zdo(silent).SetOwner(88);
            Assert.True(Game.Slot(silent).UseItem(Game.Player, Game.Give("Wood", 40)));
            Assert.Equal(40, silent.GetCount(0));
            Assert.Equal(ZDOMan.GetSessionID(), Zdo(silent).GetOwner());
        }

        [Fact]
        public void J11_the_owner_applies_a_peers_change_and_sends_back_what_did_not_fit()
        {
            Game.Reset();
            Drawer drawer = Game.Place("velsavik_drawer_wood_x1", Front);
            // 1190 + 30 exceeds what the drawer takes: it fills to 1200, and the 20 left over go
            // back to the sender, 99, as a give RPC with Return.
            Game.Fill(drawer, "Wood", 1190);
            ZRoutedRpc.instance.Deliver(99, Zdo(drawer), "velsavik_drawer_change", Package(0, 0, "Wood", "", 30, (int)Delivery.Return));
            Assert.Equal(1200, drawer.GetCount(0));
            var back = (ZPackage)Assert.Single(Sent(99, "velsavik_drawer_give"))[0];
            Assert.Equal(new object[] { "Wood", "", 20, (int)Delivery.Return }, new object[] { back.ReadString(), back.ReadString(), back.ReadInt(), back.ReadInt() });

            // The same reply arriving from the owner puts the rest back into the inventory.
            ZRoutedRpc.instance.Deliver(99, Zdo(drawer), "velsavik_drawer_give", Package("Wood", "", 20, (int)Delivery.Return));
            Assert.Equal(20, Game.Count("Wood"));
        }

        [Fact]
        public void J11_removing_a_drawer_owned_by_a_peer_without_the_mod_claims_it_first()
        {
            Game.Reset();
            Drawer drawer = Game.Place("velsavik_drawer_wood_x1", Front);
            Game.Fill(drawer, "Wood", 100);
            // Peer 88 has not announced the mod, so removal claims the drawer first; its 100 wood
            // then end up in an active crate named CargoCrate(Clone).
            Zdo(drawer).SetOwner(88);
            drawer.GetComponent<WearNTear>().Remove();
            Container crate = Resources.FindObjectsOfTypeAll<Container>().Single(c => c.gameObject.activeInHierarchy && c.name == "CargoCrate(Clone)");
            Assert.Equal(100, crate.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void J11_hello_and_the_warnings_about_other_peers()
        {
            Game.Reset();
            ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = "Astrid", m_characterID = new ZDOID(301) });
            ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = "Bjorn", m_characterID = new ZDOID(302) });
            try
            {
                // Game.Mark and Game.Since limit the log checks to lines written after this point.
                int mark = Game.Mark();
                // Within 2.1 s of frames, a hello carrying this build's version goes to every
                // peer.
                FrameLoop.Run(2.1f, 0.1f);
                Assert.Contains(Sent(ZRoutedRpc.Everybody, "velsavik_itemdrawers_hello"), p => (string)p[0] == "0.5.0");
                // A reply with 0.4.0 from the id that matches the first player's character id
                // gives a chat warning about the version, and so far none about the silent second
                // player.
                ZRoutedRpc.instance.Deliver(301, null, "velsavik_itemdrawers_hello", "0.4.0");
                FrameLoop.Run(2.1f, 0.1f);
                Assert.Contains("[Chat] [ItemDrawers] Astrid has ItemDrawers-Velsavik 0.4.0 instead of 0.5.0", Game.Since(mark));
                Assert.DoesNotContain("Bjorn", Game.Since(mark));
                // After 22 more seconds without a hello, the second player is reported as lacking
                // the mod.
                FrameLoop.Run(22f, 0.1f);
                Assert.Contains("[Chat] [ItemDrawers] Bjorn does not have ItemDrawers-Velsavik: they cannot see the drawers.", Game.Since(mark));
            }
            finally { ZNet.instance.m_players.Clear(); }
        }

        [Fact]
        public void J16_the_server_sends_every_synced_setting_on_request()
        {
            Game.Reset();
            ZRoutedRpc.instance.Deliver(55, null, "velsavik_itemdrawers_config_request");
            var values = (ZPackage)Assert.Single(Sent(55, "velsavik_itemdrawers_config"))[0];
            var sent = new Dictionary<string, string>();
            // The reply is an int count followed by that many section, key and value strings, read
            // here into "section/key" entries.
            for (int i = values.ReadInt(); i > 0; i--) sent[values.ReadString() + "/" + values.ReadString()] = values.ReadString();
            // Every setting not marked local-only is sent, so the sent key set must equal that
            // filtered set; the Drawer Front section and the listed per-player keys stay out.
            Assert.Equal(ModConfig.File.Keys.Where(d => !ModConfig.IsLocalOnly(d)).Select(d => d.Section + "/" + d.Key).OrderBy(k => k), sent.Keys.OrderBy(k => k));
            // Values travel as strings, here the ones in effect on the server.
            Assert.Equal("24", sent["3 - Wooden Drawers/Stacks"]);
            Assert.Equal("0.5", sent["0 - General/DrawerSize"]);
            Assert.DoesNotContain(sent.Keys, k => k.StartsWith("6 - Drawer Front/"));
            foreach (string local in new[] { "0 - General/TakeOneKey", "0 - General/HammerTab", "1 - Crafting/ShowStock", "7 - Pickup/Interval" })
                Assert.DoesNotContain(local, sent.Keys);
        }

        [Fact]
        public void J16_a_client_applies_the_servers_settings_in_memory_until_it_leaves()
        {
            Game.Reset();
            GameObject game = Resources.FindObjectsOfTypeAll<ConfigSync>().Single().gameObject;
            // Acting as a client with peer 1 as server makes the plugin request the config within
            // 3.5 s of frames.
            ZNet.instance.m_isServer = false;
            ZNet.instance.m_serverPeer = new ZNetPeer(1);
            try
            {
                FrameLoop.Run(3.5f, 0.1f);
                Assert.NotEmpty(Sent(1, "velsavik_itemdrawers_config_request"));
                // The file is read first so the test can show later that the synced values were
                // never saved to it.
                string file = File.ReadAllText(Game.ConfigFile);
                // Three entries: a synced stack count, a Drawer Front opacity and a blacklist
                // entry.
                ZRoutedRpc.instance.Deliver(1, null, "velsavik_itemdrawers_config", Package(3,
                    "3 - Wooden Drawers", "Stacks", "48", "6 - Drawer Front", "LabelOpacity", "0.1", "0 - General", "Blacklist", "Coins"));
                Assert.Equal(48, ModConfig.Tier(TierDef.Wood).Stacks.Value);
                Assert.True(ModConfig.IsBlacklisted("Coins"));
                // The server's opacity is ignored because that section is local-only, so the local
                // 0.88 stays.
                Assert.Equal(0.88f, ModConfig.LabelOpacity.Value);
                Assert.True(ConfigSync.Synced);
                FrameLoop.Step();
                Assert.Equal(file, File.ReadAllText(Game.ConfigFile));

                // Editing the local file still applies local-only values, while the synced stack
                // count keeps the server's 48.
                File.WriteAllText(Game.ConfigFile, Game.WithSetting(file, "6 - Drawer Front", "LabelOpacity", "0.5"));
                Assert.True(Game.Until(() => ModConfig.LabelOpacity.Value == 0.5f));
                Assert.Equal(48, ModConfig.Tier(TierDef.Wood).Stacks.Value);

                // Removing the ConfigSync component ends the synced state: values fall back to the
                // file's, 24 stacks and no blacklist, and the local 0.5 opacity stays.
                Object.DestroyImmediate(game.GetComponent<ConfigSync>());
                Assert.False(ConfigSync.Synced);
                Assert.Equal(24, ModConfig.Tier(TierDef.Wood).Stacks.Value);
                Assert.False(ModConfig.IsBlacklisted("Coins"));
                Assert.Equal(0.5f, ModConfig.LabelOpacity.Value);
            }
            finally
            {
                ZNet.instance.m_isServer = true;
                // Puts back the server role, the component and file saving, so later tests run as
                // a server with a saving config.
                if (game.GetComponent<ConfigSync>() == null) game.AddComponent<ConfigSync>();
                ModConfig.File.SaveOnConfigSet = true;
                ModConfig.LabelOpacity.Value = 0.88f;
            }
        }

        [Fact]
        public void J17_an_edited_or_replaced_config_file_is_applied_within_frames()
        {
            Game.Reset();
            Drawer placed = Game.Place("velsavik_drawer_wood_x1", Front);
            Piece piece = ZNetScene.instance.GetPrefab("velsavik_drawer_wood_x1").GetComponent<Piece>();
            string file = File.ReadAllText(Game.ConfigFile);
            try
            {
                // Rewriting the file in place changes the drawer's cost within some frames, and
                // the new values are broadcast to every peer.
                File.WriteAllText(Game.ConfigFile, Game.WithSetting(file, "3 - Wooden Drawers", "Requirements", "Wood:7,Resin:1"));
                Assert.True(Game.Until(() => piece.m_resources.Length == 2));
                Assert.Equal(new[] { "Wood:7", "Resin:1" }, piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
                Assert.NotEmpty(Sent(ZRoutedRpc.Everybody, "velsavik_itemdrawers_config"));

                string replacement = Game.ConfigFile + ".new";
                // Writing a new file and moving it over the old one checks that a replaced file is
                // picked up as well as an edited one; the new size then shows in the placed
                // drawer's model scale.
                File.WriteAllText(replacement, Game.WithSetting(File.ReadAllText(Game.ConfigFile), "0 - General", "DrawerSize", "0.7"));
                File.Move(replacement, Game.ConfigFile, true);
                Assert.True(Game.Until(() => placed.transform.Find("model").localScale == Vector3.one * 0.7f));
                Assert.Equal(0.7f, ModConfig.DrawerSize.Value);
            }
            finally
            {
                // Settings are put back by value and TryFinalize rebuilds the pieces, so later
                // tests see the default cost and size.
                ModConfig.DrawerSize.Value = 0.5f;
                ModConfig.Tier(TierDef.Wood).Requirements.Value = "Wood:10";
                DrawerPrefabs.TryFinalize();
            }
        }
    }
}
