using System;
using System.IO;

namespace Tests
{
    // Boots the stand-in game the way the example does, in a fresh root, and returns what it printed.
    // The game is one per process: every test class that uses this is in the "Engine" collection.
    internal static class TestGame
    {
        // A fresh root laid out as BepInEx has it, with the plug-in copied from the test's output folder.
        public static string NewRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "vv-test-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(root, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "VikingsVillage.dll"), Path.Combine(plugins, "VikingsVillage.dll"));
            return root;
        }

        public static string Config(string root) => Path.Combine(root, "BepInEx", "config");

        // Boots, feeds the lines, quits; returns everything printed.
        public static string Run(string root, bool guest, params string[] lines)
        {
            var output = new StringWriter();
            TextWriter old = System.Console.Out;
            System.Console.SetOut(output);
            try
            {
                Host.Boot(root, false, guest);
                foreach (string line in lines) if (!Host.Line(line)) break;
            }
            finally
            {
                Host.Quit();
                System.Console.SetOut(old);
            }
            return output.ToString();
        }
    }
}
