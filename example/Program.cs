using System;
using System.IO;
using UnityEngine;

namespace ItemDrawers.Example
{
    /// <summary>Starts the game with the mod, places a wooden drawer, stores Wood in it and prints its hover text.</summary>
    public static class Program
    {
        public static int Main()
        {
            string config = Path.Combine(Path.GetTempPath(), "itemdrawers-example", "config");
            if (Directory.Exists(config)) Directory.Delete(config, true);
            World.Start(config);

            GameObject drawer = World.Place("velsavik_drawer_wood_x1", new Vector3(0f, 0f, 2f));
            World.Player.GetInventory().AddItem(World.Stack("Wood", 120));
            ItemDrop.ItemData wood = World.Player.GetInventory().GetAllItems()[0];
            drawer.GetComponentInChildren<DrawerSlot>().UseItem(World.Player, wood);
            FrameLoop.Step();

            Console.WriteLine(drawer.GetComponentInChildren<DrawerSlot>().GetHoverText());
            return 0;
        }
    }
}
