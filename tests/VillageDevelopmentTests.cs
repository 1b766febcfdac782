/*
 * Checks how a village grows, by playing whole game runs in fresh roots and reading what they
 * print: the jarl's Develop page that takes goods from the player's inventory, a building plot
 * that fills and rises, and the admin command that sets the level. Each test joins the shared
 * Village and Develop step arrays with Lines and passes them to TestGame.Run. Levels reads the
 * file the plug-in keeps under the config folder, so the saved village and plot state can be
 * matched as well as the log.
 */
using System.IO;
using Xunit;

namespace Tests
{
    // Village development: the jarl's Develop page, building plots and the server's village state.
    [Collection("Engine")]
    public class VillageDevelopmentTests
    {
        /// <summary>
        /// The wood pays for the village stone built next, which gives the jarl spawned after it a
        /// village (Northarun) for his Develop page to show; the wait lets the world run before a
        /// later step looks at him.
        /// </summary>
        private static readonly string[] Village = { "spawn Wood 10", "/build VV_Mark_stone", "vv spawn jarl", "/wait 13" };
        /// <summary>
        /// E opens the talk window of the villager being looked at; /screen prints the open page so
        /// its lines land in the log for the asserts.
        /// </summary>
        private static readonly string[] Develop = { "/look VV_Villager", "/key E", "/click Develop", "/wait 5", "/screen" };

        /// <summary>
        /// The flattened string[] is passed straight in as Run's params object[] array through
        /// array covariance, so each line becomes one step, in order.
        /// </summary>
        private static string[] Lines(params string[][] parts) => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(parts, p => p));

        /// <summary>
        /// Village lines are matched as "&lt;id&gt;|&lt;level&gt;|&lt;name&gt;|" and plot lines as
        /// "P|...|&lt;building&gt;|..." in the tests below.
        /// </summary>
        private static string Levels(string root) => File.ReadAllText(Path.Combine(TestGame.Config(root), "VikingsVillage", "Village.villages.txt"));

        [Fact]
        public void Develop_DeliversWhatIsNeeded_HandsBackTheRest_AndLevelsUp()
        {
            string root = TestGame.NewRoot();
            // Of the 235 items spawned, the hand-over takes 200; Leather Scraps and Wood remain,
            // as the inventory line shows.
            string log = TestGame.Run(root, false, Lines(Village,
                new[] { "spawn Wood 120", "spawn Stone 60", "spawn Resin 20", "spawn LeatherScraps 25" }, Develop,
                new[] { "/click Hand over", "/wait 1", "/inv", "vv level" }));

            Assert.Contains("Northarun — Hamlet", log);
            Assert.Contains("Next: Village.", log);
            // In "0/60 (60)" the bracketed number is the amount carried (60 Stone, 25 Leather
            // Scraps), so "(25)" against a need of 20 leaves 5 scraps behind.
            Assert.Contains("- Stone 0/60 (60)", log);
            Assert.Contains("- Leather Scraps 0/20 (25)", log);
            // 200 = 60 Stone + 20 Resin + 20 Leather Scraps + 100 Wood, since only 29 Wood and 5
            // scraps are left.
            Assert.Contains("You delivered 200 items to Northarun.", log);
            Assert.Contains("+10 reputation in the village", log);
            Assert.Contains("[Chat] Northarun has grown into a Village!", log);
            Assert.Contains("Inventory: Wood x29, Leather Scraps x5", log);
            // vv level with no number reports the current level together with its usage.
            Assert.Contains("Northarun: Village — vv level <1-3>", log);
        }

        [Fact]
        public void Develop_SaysWhenThereIsNoVillage_OrNoHigherLevel()
        {
            // A jarl with no village stone: the Develop page has no village to develop.
            string lone = TestGame.Run(TestGame.NewRoot(), false, Lines(new[] { "vv spawn jarl", "/wait 13" }, Develop));
            Assert.Contains("This village has no village stone yet", lone);

            // Level 3 is the top of the 1-3 range, so the page shows no next level and no
            // hand-over button.
            string top = TestGame.Run(TestGame.NewRoot(), false, Lines(Village, new[] { "vv level 3", "/wait 1" }, Develop));
            Assert.Contains("Northarun — Market town", top);
            Assert.Contains("The village has reached its highest level.", top);
            Assert.DoesNotContain("Hand over what I carry", top);
        }

        [Fact]
        public void APlotTakesItsGoods_RisesWhenFull_AndThenTheJarlProclaimsTheLevel()
        {
            string root = TestGame.NewRoot();
            string plots = Path.Combine(TestGame.Config(root), "VikingsVillage", "blueprints");
            // The template places a Hamlet with a Smithy plot at -19 -10; the first E carries
            // nothing, the second hands over 60 Wood and 10 Stone, the third finishes with Stone,
            // Flint and Copper; the plot is captured after it rises, then the jarl proclaims the
            // new level.
            string log = TestGame.Run(root, false,
                "vv diag place Template - Hamlet", "/wait 25", "goto -19 -10", "/look VV_Plot", "/key E",
                "spawn Wood 70", "spawn Stone 10", "/look VV_Plot", "/key E", "/wait 1", "/inv", "/look VV_Plot",
                "spawn Stone 30", "spawn Flint 10", "spawn Copper 5", "/key E", "/wait 5", "vv capture risen 9",
                "goto 30 20", "vv spawn jarl", "/wait 13", "/look VV_Villager", "/key E", "/click Develop", "/wait 5", "/screen",
                "/click Proclaim", "/wait 1", "vv level");

            Assert.Contains("Construction site: Smithy  Village | Materials: 0% | Wood 0/60 | Stone 0/40", log);
            Assert.Contains("You carry nothing the village still needs.", log);
            // 70 = 60 Wood + 10 Stone, which leaves the Wood x10 seen next.
            Assert.Contains("You handed over 70 items for: Smithy.", log);
            Assert.Contains("+7 reputation in the village", log);
            Assert.Contains("Inventory: Wood x10", log);
            // The plot needs 60 + 40 + 10 + 5 = 115 items; 70 of them is 60.9%, shown as 60%.
            Assert.Contains("Materials: 60% | Stone 10/40 | Flint 0/10 | Copper 0/5", log);
            Assert.Contains("[Chat] Northarun: all materials for the Smithy are in — the building rises!", log);
            Assert.Contains("Built smithy on its plot.", log);
            // The capture of the risen plot is written to the blueprints folder, one piece per
            // line, so a line starting "forge;" proves that piece stands there.
            string risen = File.ReadAllText(Path.Combine(plots, "risen.vvb"));
            Assert.Contains("\nforge;", risen);
            Assert.Contains("\nsmelter;", risen);
            Assert.DoesNotContain("stone_pile;", risen);
            Assert.DoesNotContain("wood_stack;", risen);

            Assert.Contains("+ Smithy — built", log);
            Assert.Contains("[Chat] Northarun has grown into a Village!", log);
            Assert.Contains("Northarun: Village — vv level <1-3>", log);
            // The plot record holds the building, the level it brings, a done flag of 1 and the
            // full list of materials delivered.
            Assert.Matches(@"\nP\|-?\d+\|smithy\|2\|-?\d+\|1\|Wood=60,Stone=40,Flint=10,Copper=5", Levels(root));
        }

        [Fact]
        public void TheLevelIsSetByAdmins_KeptInTheWorldFile_AndReadBackOnTheNextStart()
        {
            string root = TestGame.NewRoot();
            // The stone is built but the jarl is never spawned, so only the level and the name are
            // checked.
            string first = TestGame.Run(root, false, "spawn Wood 10", "/build VV_Mark_stone", "/wait 6", "vv level 2", "/wait 1");
            Assert.Contains("Northarun", first);
            Assert.Matches(@"\n-?\d+\|2\|Northarun\|", Levels(root));

            // The same root without NewRoot: the level printed here comes from the village file
            // written by the first run.
            string second = TestGame.Run(root, false, "/wait 1", "vv level");
            Assert.Contains("Northarun: Village — vv level <1-3>", second);

            // A guest is refused, and the file still holds level 2.
            string guest = TestGame.Run(root, true, "vv level 3", "/wait 1");
            Assert.Contains("Only server admins can do that.", guest);
            Assert.Matches(@"\n-?\d+\|2\|Northarun\|", Levels(root));
        }
    }
}
