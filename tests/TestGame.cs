using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VikingsVillage;

namespace Tests
{
    // Boots the stand-in game the way the example does, in a fresh root, and returns what it printed.
    // The game is one per process: every test class that uses this is in the "Engine" collection.
    internal static class TestGame
    {
        // A fresh root laid out as BepInEx has it, with the plug-in copied from the test's output folder. The game is one
        // process per test run: what the plug-in keeps for the whole session (the starter set written once, the content
        // read once, the clock of the last levelling) is put back as a fresh game process has it.
        public static string NewRoot()
        {
            Assembly vv = typeof(Plugin).Assembly;
            vv.GetType("VikingsVillage.Buildings").GetField("_done", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            vv.GetType("VikingsVillage.Architect").GetField("_levelDoneAt", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -10f);
            vv.GetType("VikingsVillage.VillageServer").GetField("_files", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new List<KeyValuePair<string, string>>());
            string root = Path.Combine(Path.GetTempPath(), "vv-test-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(root, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "VikingsVillage.dll"), Path.Combine(plugins, "VikingsVillage.dll"));
            return root;
        }

        public static string Config(string root) => Path.Combine(root, "BepInEx", "config");

        // Boots, plays the steps (as Game.Do), quits; returns everything printed.
        public static string Run(string root, bool guest, params object[] steps)
        {
            var g = new Game(root, guest);
            try { g.Do(steps); }
            finally { g.Dispose(); }
            return g.Log;
        }

        // One world kept open between steps, so a step can walk up to a villager wherever it wandered.
        public sealed class Game : IDisposable
        {
            private readonly StringWriter _out = new StringWriter();
            private readonly TextWriter _old = System.Console.Out;

            public Game(string root, bool guest = false)
            {
                System.Console.SetOut(_out);
                try { Host.Boot(root, false, guest); }
                catch { Dispose(); throw; }
            }

            // Everything printed so far.
            public string Log => _out.ToString();

            // Plays the steps and returns what they printed. A step is a host line, a line made when it is reached
            // (Func<string>) or a check that looks at the running game (Action); a line that ends the run (/quit) stops them.
            public string Do(params object[] steps)
            {
                int from = _out.GetStringBuilder().Length;
                foreach (object step in steps)
                    if (step is Action check) check();
                    else if (!Host.Line(step is Func<string> later ? later() : (string)step)) break;
                return _out.ToString().Substring(from);
            }

            // Closes what is open, steps next to the villager of that role and looks at it, then the given lines.
            public string At(string role, params string[] then)
            {
                Villager v = Villager.All.First(x => x != null && x.Ready && x.Id.Role == role);
                Vector3 p = v.transform.position;
                string close = DialogueUI.IsOpen || JournalUI.IsOpen || StoreGui.IsVisible() ? Do("/key Escape") : "";
                return close + Do(new[] { FormattableString.Invariant($"goto {p.x:0.00} {p.z - 1.5f:0.00}"), "/look " + v.DisplayName }.Concat(then).ToArray());
            }

            public void Dispose() { Host.Quit(); System.Console.SetOut(_old); }
        }
    }
}
