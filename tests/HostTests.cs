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
        [Fact]
        public void GuestBoot_LoadsThePlugin_RunsItsPatches_AndAnswersFromTheContent()
        {
            string root = TestGame.NewRoot();
            Content content = Content.Parse(Content.EmbeddedFiles());
            string log = TestGame.Run(root, true, "vv roles", "spawn Wood 20", "/build VV_Mark_home");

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
    }
}
