using System;
using System.IO;
using System.Linq;
using VikingsVillage;
using Xunit;

namespace Tests
{
    // The stand-in game is one per process: tests that boot it share this collection so they never run at once.
    [Collection("Engine")]
    public class HostTests
    {
        // A fresh root laid out as BepInEx has it, with the plug-in copied from the test's output folder.
        private static string NewRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "vv-host-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(root, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "VikingsVillage.dll"), Path.Combine(plugins, "VikingsVillage.dll"));
            return root;
        }

        // Boots, feeds the lines, quits; returns everything printed.
        private static string Run(string root, bool guest, params string[] lines)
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

        [Fact]
        public void GuestBoot_LoadsThePlugin_RunsItsPatches_AndAnswersFromTheContent()
        {
            string root = NewRoot();
            Content content = Content.Parse(Content.EmbeddedFiles());
            string log = Run(root, true, "vv roles", "spawn Wood 20", "/build VV_Mark_home");

            Assert.Contains($"Vikings Village {Plugin.PluginVersion} loaded ({content.Quests.Count} quests, {content.Tales.Count} tales).", log);
            Assert.DoesNotContain("[Error", log);
            Assert.DoesNotContain("[Exception", log);
            foreach (RoleDef r in content.RoleList)
                Assert.Contains($"{r.Id} — {r.Title}{(r.Shop.Length > 0 ? " (shop)" : "")}{(r.Guard ? " (guard)" : "")}", log);
            // Patches.PlacePiece refused the admin piece with the admin message.
            Assert.Contains("[Center] " + Loc.T("admin_only_id", Rpc.LocalId()), log);
            Assert.Contains("You cannot build", log);
            Assert.Contains("LanguageMode = Auto", File.ReadAllText(Path.Combine(root, "BepInEx", "config", Plugin.PluginGUID + ".cfg")));
        }

        [Fact]
        public void AdminBuildsAMarker_AndTheNextRunOnTheSameRootStillHasIt()
        {
            string root = NewRoot();
            string first = Run(root, false, "spawn Wood 20", "/build VV_Mark_home", "/quit");
            Assert.Contains("You build", first);
            Assert.True(File.Exists(Path.Combine(root, "worlds", "Village.db")));

            string second = Run(root, false, "/look VV_Mark_home");
            Assert.Contains("You look at", second);
            Assert.DoesNotContain("[Error", first + second);
            Assert.DoesNotContain("[Exception", first + second);
        }
    }
}
