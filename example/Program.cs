using System;
using UnityEngine;

namespace CriticalPath.Example
{
    // The start, playing the host: it builds a small world, adds the plug-in to a GameObject as
    // BepInEx does, loads a player, opens the inventory and runs frames, then plays a few of the
    // game's events, printing the panel after each.
    public static class Program
    {
        public static void Main()
        {
            World.Build();
            new GameObject("BepInEx_Manager").AddComponent<CriticalPathPlugin>();
            Player player = World.Join(new Vector3(0f, 0f, 0f), ("Wood", 40), ("Stone", 10), ("Hammer", 1));
            Show("The inventory opens", () => InventoryGui.instance.Show(null));
            Show("The player picks up flint", () => player.GetInventory().AddItem(World.Prefab("Flint"), 10));
            Show("The player places a workbench", () => player.PlacePiece(World.Prefab("piece_workbench").GetComponent<Piece>()));
            Show("The player places a chopping block beside it",
                () => player.PlacePiece(World.Prefab("piece_workbench_ext1").GetComponent<Piece>()));
            Show("The player crafts a flint spear and a wood shield, and wears a leather tunic", () =>
            {
                player.GetInventory().AddItem(World.Prefab("SpearFlint"), 1);
                player.GetInventory().AddItem(World.Prefab("ShieldWood"), 1);
                player.GetInventory().AddItem(World.Prefab("ArmorLeatherChest"), 1).m_equipped = true;
            });
            Show("Eikthyr is defeated, and the player picks up an antler pickaxe", () =>
            {
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                player.GetInventory().AddItem(World.Prefab("PickaxeAntler"), 1);
            });
        }

        // Plays the event, runs a frame and prints the panel as shown.
        private static void Show(string what, Action happen)
        {
            Console.WriteLine("\n== " + what);
            happen();
            MonoBehaviour.Frame(0.1f);
            Console.WriteLine("-- panel --\n" + (World.Panel() ?? "(hidden)") + "\n-----------");
        }
    }
}
