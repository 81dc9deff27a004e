using System;
using System.IO;
using CriticalPath.Example;
using UnityEngine;
using Xunit;

// Each Awake patches again and the plug-in keeps static state, so one plug-in serves the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CriticalPath.Tests
{
    // Joins the plug-in as the example does: the world, the plug-in on a GameObject, a loaded player.
    public static class Host
    {
        public static readonly CriticalPathPlugin Plugin = Start();
        private static int players;

        // The config file sets 9 suggestions (kept to 6), and turns Notify and MaterialUses off.
        private static CriticalPathPlugin Start()
        {
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            File.WriteAllText(Path.Combine("BepInEx", "config", "com.seltavel.criticalpath.cfg"),
                "# set by the tests\n[General]\nSuggestions = 9\nNotify = false\nMaterialUses = false\n");
            return new GameObject("BepInEx_Manager").AddComponent<CriticalPathPlugin>();
        }

        // A new world, the last player gone as in the main menu.
        public static void NewWorld()
        {
            Player.m_localPlayer = null;
            Frame(0f);
            World.Build();
        }

        // A player far from all earlier ones, loaded with the inventory open.
        public static Player Join(params (string prefab, int amount)[] carried)
        {
            Player player = World.Join(new Vector3(1000f * ++players, 0f, 0f), carried);
            InventoryGui.instance.Show(null);
            return player;
        }

        // Runs a frame and returns what it wrote to the log and the messages.
        public static string Frame(float seconds = 2f) => Output(() => MonoBehaviour.Frame(seconds));

        public static string Output(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        public static void Setting(string key, bool value) => Plugin.Config.Bind("General", key, true, "").Value = value;
    }
}
