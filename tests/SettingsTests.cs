/*
 * Boots the game against config files on disk and checks what it writes or reads back: the
 * descriptions and ranges in the settings file, which edited values survive a restart, the
 * language switch, custom quest files merged with the defaults, and diagnostic outputs. Cfg and
 * Edit locate the settings file and rewrite single keys in it between runs.
 */
using System.IO;
using System.Text.RegularExpressions;
using VikingsVillage;
using Xunit;

namespace Tests
{
    [Collection("Engine")]
    public class SettingsTests
    {
        private static string Cfg(string root) => Path.Combine(TestGame.Config(root), Plugin.PluginGUID + ".cfg");

        private static void Edit(string root, string key, string value)
        {
            string text = File.ReadAllText(Cfg(root));
            // (?m) makes ^ and $ match at each line, so only a line beginning with "key = " is
            // replaced whole. The key is used as a regex pattern as given, and a key that is
            // absent leaves the text unchanged.
            File.WriteAllText(Cfg(root), Regex.Replace(text, "(?m)^" + key + " = .*$", key + " = " + value));
        }

        [Fact]
        public void SavedSettingsAreKept_AndTheOldValuesAreMigrated()
        {
            string root = TestGame.NewRoot();
            TestGame.Run(root, false);
            string cfg = File.ReadAllText(Cfg(root));
            Assert.Contains("## Real minutes a caravan stays in the village before leaving.", cfg);
            Assert.Contains("# Acceptable value range: From 0 to 1200", cfg);

            Edit(root, "JournalKey", "F5");
            Edit(root, "ArchitectKey", "F5 + LeftControl");
            Edit(root, "HuntsmanArrowDamage", "4");
            Edit(root, "ReputationTiers", "100, 300, 700, 1500");
            Edit(root, "BarkIntervalSeconds", "77");
            TestGame.Run(root, false);

            cfg = File.ReadAllText(Cfg(root));
            // JournalKey, ArchitectKey, HuntsmanArrowDamage and ReputationTiers come back with the
            // values shown rather than as edited, while BarkIntervalSeconds keeps 77. The trailing
            // \n makes the JournalKey check match the whole value.
            Assert.Contains("JournalKey = F4\n", cfg);
            Assert.Contains("ArchitectKey = F4 + LeftControl", cfg);
            Assert.Contains("HuntsmanArrowDamage = 15", cfg);
            Assert.Contains("ReputationTiers = 300,1000,2500,5000", cfg);
            Assert.Contains("BarkIntervalSeconds = 77", cfg);
        }

        [Fact]
        public void LanguageSwitch_RebuildsTheOpenJournal_AndAutoFollowsTheGame()
        {
            // Polish is forced while the journal is open, then Auto is set and the game language
            // switched to Vietnamese; both journal titles must appear in the log.
            string log = TestGame.Run(TestGame.NewRoot(), false,
                "/key F4", "/set LanguageMode Polish", "/screen", "/set LanguageMode Auto", "/lang Vietnamese", "/wait 3", "/screen");
            Assert.Contains("Dziennik sagi", log);
            Assert.Contains("Nhật ký Saga", log);
        }

        [Fact]
        public void CustomContentOverridesTheDefaults_AndABrokenFileIsReported()
        {
            string root = TestGame.NewRoot();
            TestGame.Run(root, false);
            string custom = Path.Combine(TestGame.Config(root), "VikingsVillage", "custom");
            Assert.True(File.Exists(Path.Combine(custom, "README.txt")));
            Assert.True(File.Exists(Path.Combine(TestGame.Config(root), "VikingsVillage", "defaults", "quests.yml")));
            int defaults = Content.Parse(Content.EmbeddedFiles()).Quests.Count;

            // mine.yml adds one quest to the defaults and bad.yml is malformed YAML. The reload
            // must name the broken file and still count the defaults plus one.
            File.WriteAllText(Path.Combine(custom, "mine.yml"),
                "quests:\n  my_wood:\n    title: Wood for the hall\n    giver: jarl\n    objectives:\n      - type: fetch\n        target: Wood\n        amount: 5\n    reward: { coins: 5 }\n");
            File.WriteAllText(Path.Combine(custom, "bad.yml"), "quests: [ broken");
            string log = TestGame.Run(root, false, "vv reload", "/wait 1");

            Assert.Contains("custom/bad.yml", log);
            Assert.Contains($"reloaded: {defaults + 1} quests", log);
        }

        [Fact]
        public void DiagnosticsWriteTheirFiles_AndMoveThePlayer()
        {
            string root = TestGame.NewRoot();
            string log = TestGame.Run(root, false,
                "vv diag pieces", "vv diag place Viking house", "/wait 3", "vv diag check", "vv diag npcs", "vv diag shot s1", "vv diag tp 10 50 10 90 10", "pos",
                "spawn Wood 10", "vv diag look 0 15", "/wait 1", "/build piece_chest_wood");
            string diag = Path.Combine(TestGame.Config(root), "VikingsVillage", "diag");
            foreach (string f in new[] { "pieces.txt", "check.txt", "npcs.txt", "s1.png" })
                Assert.True(File.Exists(Path.Combine(diag, f)), f);
            // The backreference \1 requires the alive count to equal the placed count.
            Assert.Matches(@"check: placed (\d+), alive \1, lost 0", File.ReadAllText(Path.Combine(diag, "check.txt")));
            Assert.Matches(@"\(10\.0, [0-9.]+, 10\.0\)", log);
            Assert.Matches(@"Chest Wood at \(10\.0, [0-9.]+, 12\.5\)", log);   // the body turned to the look yaw
        }
    }
}
