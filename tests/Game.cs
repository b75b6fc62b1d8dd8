/*
 * Starts the example world once for the whole test run and records everything printed to the
 * console. The assembly attribute turns off parallel tests because every test shares that single
 * world. Tests call Reset first, then use the helpers: Place and Fill step a frame after acting so
 * the effects are visible, Give and Count work on the player's inventory, and Mark with Since cuts
 * out the output one action produced.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ItemDrawers.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ItemDrawers.Tests
{
    /// <summary>The world of the example, started once for the whole run, and the console it prints to.</summary>
    public static class Game
    {
        /// <summary>
        /// Every read and write of the captured output locks on this builder.
        /// </summary>
        private static readonly StringBuilder Output = new StringBuilder();
        /// <summary>
        /// The process id keeps the config folders of separate test runs apart.
        /// </summary>
        internal static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "itemdrawers-tests-" + Environment.ProcessId);

        static Game()
        {
            // The tee is installed before World.Start so that start-up lines, up to and including
            // "World started.", are in Log.
            Console.SetOut(new Tee(Console.Out, Output));
            World.Start(ConfigDir);
        }

        internal static Player Player => World.Player;
        internal static Inventory Inventory => World.Player.GetInventory();
        internal static string ConfigFile => ModConfig.File.ConfigFilePath;

        /// <summary>Everything printed since the start of the world.</summary>
        internal static string Log { get { lock (Output) return Output.ToString(); } }

        /// <summary>
        /// Mark returns the current length. Since(mark) returns only the text appended after it;
        /// for example, Mark is 100 and 30 more characters are printed, so Since returns those 30.
        /// </summary>
        internal static int Mark() { lock (Output) return Output.Length; }

        internal static string Since(int mark) { lock (Output) return Output.ToString(mark, Output.Length - mark); }

        /// <summary>A clean world: no placed pieces, drops or wards, an empty inventory, keys released.</summary>
        internal static void Reset()
        {
            // Closes the UI, then destroys the whole game objects of active drawers, ledgers,
            // drops, wards and containers, including cargo crates. Distinct prevents destroying
            // one object twice when it carries several of these components, and ToList finishes
            // the search before anything is destroyed.
            LedgerPanel.Close();
            InventoryGui.instance.Hide();
            foreach (var o in Resources.FindObjectsOfTypeAll<Component>()
                .Where(c => c.gameObject.activeInHierarchy && (c is Drawer || c is Ledger || c is ItemDrop || c is PrivateArea || c is Container))
                .Select(c => c.gameObject).Distinct().ToList())
                UnityEngine.Object.Destroy(o);
            // Clears the inventory, held keys, buttons and sent RPCs, puts the player back at the
            // origin, and brings back the device that some tests set to Null. The final Step lets
            // the deferred Destroy calls take effect.
            Inventory.GetAllItems().Clear();
            Input.HeldKeys.Clear();
            ZInput.HeldButtons.Clear();
            ZRoutedRpc.instance.Sent.Clear();
            Player.transform.position = Vector3.zero;
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
            FrameLoop.Step();
        }

        internal static Drawer Place(string prefab, Vector3 position)
        {
            // The frame lets the placed drawer finish setting up before the test uses it.
            var drawer = World.Place(prefab, position).GetComponent<Drawer>();
            FrameLoop.Step();
            return drawer;
        }

        /// <summary>
        /// Finds the slot by its m_slot index; Single fails unless exactly one slot has that index.
        /// </summary>
        internal static DrawerSlot Slot(Drawer drawer, int index = 0) =>
            drawer.GetComponentsInChildren<DrawerSlot>().Single(s => s.m_slot == index);

        internal static ItemDrop.ItemData Give(string prefab, int amount)
        {
            // The add must succeed. The last stack of that prefab in the inventory is returned.
            Assert.True(Inventory.AddItem(World.Stack(prefab, amount)));
            return Inventory.GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
        }

        internal static int Count(string prefab) => Inventory.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>Fills a compartment as its owner does.</summary>
        internal static void Fill(Drawer drawer, string prefab, int amount, int slot = 0, string data = "")
        {
            // RequestAdd with Return must accept the whole amount, or the assertion fails. The
            // following frame applies the change.
            Assert.Equal(amount, drawer.RequestAdd(slot, prefab, data, amount, Delivery.Return));
            FrameLoop.Step();
        }

        /// <summary>Runs frames, letting real time pass, until the condition holds.</summary>
        internal static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            // Steps a frame, checks, then sleeps 20 ms. It returns false once the time limit has
            // passed.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds)
            {
                FrameLoop.Step();
                if (condition()) return true;
                System.Threading.Thread.Sleep(20);
            }
            return false;
        }

        /// <summary>Sets one setting in the .cfg file, as a player editing it.</summary>
        internal static string WithSetting(string text, string section, string key, string value)
        {
            // Finds the section header, then the first "key = " line after it, and replaces that
            // line up to its newline. For example, "a = 1" under the section becomes "a = 2".
            int start = text.IndexOf("[" + section + "]", StringComparison.Ordinal);
            int line = text.IndexOf("\n" + key + " = ", start, StringComparison.Ordinal) + 1;
            int end = text.IndexOf('\n', line);
            return text.Substring(0, line) + key + " = " + value + text.Substring(end);
        }

        /// <summary>
        /// Each write is appended to the shared copy under its lock and then passed on to the real
        /// console. WriteLine goes through Write(string) with a newline added.
        /// </summary>
        private sealed class Tee : TextWriter
        {
            private readonly TextWriter _console;
            private readonly StringBuilder _copy;
            internal Tee(TextWriter console, StringBuilder copy) { _console = console; _copy = copy; }
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char value) { lock (_copy) _copy.Append(value); _console.Write(value); }
            public override void Write(string value) { lock (_copy) _copy.Append(value); _console.Write(value); }
            public override void WriteLine(string value) => Write(value + Environment.NewLine);
        }
    }
}
