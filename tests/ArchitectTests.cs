/*
 * Runs scripted game sessions through TestGame.Run and asserts on the text log it returns. Each
 * step is a console command or a '/'-prefixed input such as a key, a click, a wait, a look or a
 * screen dump. Some tests also edit or read the blueprint files in the run's config folder between
 * runs, so a second Run on the same root sees what the first one left. The class is in the
 * "Engine" collection with the other engine tests, so xUnit does not run them in parallel with
 * each other.
 */
using System.IO;
using System.Text.RegularExpressions;
using VikingsVillage;
using Xunit;

namespace Tests
{
    // The architect: opening, the starter set, placing, construction sites, capture and terrain.
    [Collection("Engine")]
    public class ArchitectTests
    {
        /// <summary>
        /// Gives the folder &lt;config&gt;/VikingsVillage/blueprints for a root; tests write
        /// foreign blueprint files there before a run and read captured .vvb files back after one.
        /// </summary>
        private static string Blueprints(string root) => Path.Combine(TestGame.Config(root), "VikingsVillage", "blueprints");

        /// <summary>
        /// Regex.Escape turns part into a literal pattern, so "(", "[" or "·" match only
        /// themselves; matches do not overlap, so "aa" counts once in "aaa".
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void Open_FromTheCommandTheKeyAndThePiece_ListsTheStarterSet_AndRefusesGuests()
        {
            string root = TestGame.NewRoot();
            // The window is opened three ways, each followed by a screen dump: the command, the
            // Ctrl+F4 key after closing it with Escape, and the VV_Architect piece built with 20
            // spawned Wood, where a blueprint and Open folder are then clicked.
            string log = TestGame.Run(root, false, "vv architect", "/screen", "/key Escape", "/key Ctrl+F4", "/screen", "/key Escape",
                "spawn Wood 20", "/build VV_Architect", "/click Viking house", "/click Open folder", "/screen");
            // One "-- VV_Architect" header per screen dump, so three means each of the three ways
            // opened the window.
            Assert.Equal(3, Count(log, "-- VV_Architect"));
            Assert.Contains("[Village - Viking house 72 pieces · 7×5 m, 3 m high]", log);
            Assert.Contains("A small family house with a bed, a chest and a fire pit. Spawns a villager. (generated, v9)", log);
            Assert.Contains("[Place] [Open folder]", log);
            // The hamlet template is not in the asserted text; its file on disk shows it is part
            // of the starter set written out.
            Assert.True(File.Exists(Path.Combine(Blueprints(root), "Village - Template - Hamlet.vvb")));

            // A guest run tries the same three ways; each gets the admin-only message and the
            // window never appears.
            string guest = TestGame.Run(TestGame.NewRoot(), true, "vv architect", "/key Ctrl+F4", "spawn Wood 20", "/build VV_Architect", "/screen");
            Assert.Equal(3, Count(guest, "Message: [Center] Only server admins can do that."));
            Assert.DoesNotContain("-- VV_Architect", guest);
        }

        [Fact]
        public void TheStarterSet_IsRewrittenOnlyWhenAnotherVersionMadeIt()
        {
            string root = TestGame.NewRoot();
            TestGame.Run(root, false, "vv architect");
            string dir = Blueprints(root);
            string tower = Path.Combine(dir, "Village - Watchtower.vvb"), pier = Path.Combine(dir, "Village - Pier.vvb");
            // The watchtower's stamp becomes v8, as if another version made it; the pier's stamp
            // is replaced by "mine", so it no longer looks generated. Both get an extra junk piece
            // line.
            File.WriteAllText(tower, File.ReadAllText(tower).Replace("(generated, v9)", "(generated, v8)") + "junk;0;0;0;0;0;0;1\n");
            File.WriteAllText(pier, File.ReadAllText(pier).Replace("(generated, v9)", "mine") + "junk;0;0;0;0;0;0;1\n");

            TestGame.NewRoot();
            // The second run on the same root rewrites the v8 watchtower, which loses the junk,
            // and leaves the pier as the user edited it.
            TestGame.Run(root, false, "vv architect");
            Assert.Contains("(generated, v9)", File.ReadAllText(tower));
            Assert.DoesNotContain("junk", File.ReadAllText(tower));
            Assert.Contains("junk", File.ReadAllText(pier));
        }

        [Fact]
        public void Place_PutsTheBuildingWhereTheAimIs_WithItsVillager_SignAndNoFreeMaterials()
        {
            // A Beech1 tree is spawned where the building goes so there is something to clear. L
            // toggles levelling and Mouse0 places. The two gotos then look at the home marker from
            // x = 6 and from x = -6.
            string log = TestGame.Run(TestGame.NewRoot(), false,
                "vv diag tp 0 35 0 90 15", "spawn Beech1", "vv place Village - Viking house", "/key L", "/key Mouse0", "/wait 16",
                "goto 6 0", "/look VV_Mark_home", "goto -6 0", "/look VV_Mark_home", "/look VV_Villager",
                "spawn Hammer", "/key 1", "/look sign", "/key Mouse1", "/wait 1", "/look Coal", "vv place Nowhere hall");

            Assert.Contains("Cleared 1 trees, rocks and bushes under the blueprint.", log);
            Assert.Contains("Built: 72 pieces.", log);
            // One viewpoint must be under 6 m from the marker and show its owner, the other 7 to 9
            // m away; the patterns fix only the first digit, so "5.8 m" passes the first and "8.1
            // m" the second.
            Assert.Matches(@"You look at Villager's home \([0-5]\.\d m\): Villager's home \| .+ · Villager", log);
            Assert.Matches(@"You look at Villager's home \([7-9]\.\d m\)", log);
            Assert.Matches(@"You look at .+ \(\d+\.\d m\): .+  Villager \| \[E\] Talk", log);
            Assert.Contains("Sign \"Viking House\"", log);
            // After a hammer is spawned and 1 pressed, Mouse1 at the sign is followed by a look
            // for Coal that must find nothing. This is how the test checks that the placed
            // building gives no materials back.
            Assert.Contains("Nothing called \"Coal\" in sight.", log);
            // An unknown blueprint name gives a pointer to the architect command instead of a
            // placement.
            Assert.Contains("No blueprint named Nowhere hall. See vv architect.", log);
        }

        [Fact]
        public void PlacingControls_ToggleCancelAndPlace_AndPiecesComeFortyAFrameUpToTheCap()
        {
            string root = TestGame.NewRoot();
            // The watchtower is chosen from the window, and B pressed twice shows ON and then OFF
            // before Escape cancels. The tavern is then placed with Enter and checked once right
            // after and once after "/wait 1". Last, it is placed again with MaxBlueprintPieces at
            // 10.
            string log = TestGame.Run(root, false,
                "vv architect", "/click Watchtower", "/click Place", "/key L", "/key B", "/key B", "/key Escape", "/screen",
                "vv place Village - Village well", "/key Mouse1", "vv place Village - Tavern", "/key Enter", "vv diag check first", "/wait 1",
                "vv diag check second", "/set MaxBlueprintPieces 10", "vv place Village - Tavern", "/key Enter", "/wait 1");

            Assert.Contains("Placing \"Village - Watchtower\"", log);
            Assert.Contains("Level the ground under the building: ON (L)", log);
            Assert.Contains("Construction site: ON (B) — players will deliver:", log);
            Assert.Contains("Construction site: OFF (B) — the building is placed ready", log);
            Assert.Contains("[Center] Placing cancelled.", log);
            // The Escape that cancelled placing must not also open the game menu.
            Assert.DoesNotContain("-- Menu", log);
            string diag = Path.Combine(TestGame.Config(root), "VikingsVillage", "diag");
            // Each diag file records the pieces placed and still alive at its check: 80 at the
            // first and 140 at the second, 60 more across the one wait.
            Assert.StartsWith("first: placed 80, alive 80", File.ReadAllText(Path.Combine(diag, "first.txt")));
            Assert.StartsWith("second: placed 140, alive 140", File.ReadAllText(Path.Combine(diag, "second.txt")));
            // With the cap at 10, the tavern build reports 10 pieces.
            Assert.Contains("Building \"Village - Tavern\": 10 pieces…", log);
        }

        [Fact]
        public void AConstructionSite_CostsThePiecesRecipes_AndRisesWhenFilled()
        {
            string root = TestGame.NewRoot();
            // Each material is spawned in more than the site needs, so the leftovers can be
            // checked: 80 Stone, 60 Wood and 2 Coal against a need of 72, 50 and 2 at multiplier
            // 2.
            string log = TestGame.Run(root, false, "/set ConstructionSiteCostMultiplier 2", "spawn Stone 80", "spawn Wood 60", "spawn Coal 2",
                "vv place Village - Village well", "/key B", "/key Mouse0", "/wait 3", "vv capture site 8", "/look VV_Plot", "/key E", "/wait 5",
                "/inv", "vv capture risen 8");

            Assert.Contains("Construction site for \"Village well\" placed. Needed: 72× Stone, 50× Wood, 2× Coal", log);
            // The hover text shows delivered/needed for each material, with the player's stock in
            // parentheses, e.g. "Stone 0/72 (80)".
            Assert.Contains("Construction site: Village well   | Materials: 0% | Stone 0/72 (80) | Wood 0/50 (60) | Coal 0/2 (2)", log);
            string site = File.ReadAllText(Path.Combine(Blueprints(root), "site.vvb"));
            // The capture of the waiting site holds four poles, a wood stack and a stone pile; the
            // capture after it rose holds 12 stone walls and no pile.
            Assert.Equal(4, Count(site, "\nwood_pole2;"));
            Assert.Contains("\nwood_stack;", site);
            Assert.Contains("\nstone_pile;", site);
            Assert.Contains("Northarun: all materials for the Village well are in — the building rises!", log);
            // E at the plot fills the site and it rises. The inventory keeps 80−72 = 8 Stone and
            // 60−50 = 10 Wood, and the Coal (2−2) is gone.
            Assert.Contains("Inventory: Stone x8, Wood x10", log);
            string risen = File.ReadAllText(Path.Combine(Blueprints(root), "risen.vvb"));
            Assert.Equal(12, Count(risen, "\nstone_wall_1x1;"));
            Assert.DoesNotContain("stone_pile;", risen);
        }

        [Fact]
        public void Capture_KeepsTheMarkers_AndCapturedAndPlanBuildFilesArePlaced()
        {
            string root = TestGame.NewRoot();
            Directory.CreateDirectory(Blueprints(root));
            // A blueprint in another mod's format: three pieces whose positions differ only at 0,
            // 1 and 3 along one axis; the last piece names a prefab the game does not have.
            File.WriteAllText(Path.Combine(Blueprints(root), "plan.blueprint"),
                "#Name:Plan hut\n#Description:\"A hut from PlanBuild\"\n#SnapPoints\n0;0;0\n#Pieces\nwood_floor;Misc;0;0;0;0;0;0;1;\"\";1;1;1\n"
                + "woodwall;Misc;0;0;1;0;0;0;1;\"\";1;1;1\nnot_a_prefab;Misc;0;0;3;0;0;0;1;\"\";1;1;1\n");
            // A second foreign format, one piece per line with space-separated fields.
            File.WriteAllText(Path.Combine(Blueprints(root), "Old shed.vbuild"), "wood_floor 0 0 0 1 0 0 0\nwoodwall 0 0 0 1 0 0 1\n");
            // A placed smithy is captured as Mysmithy and placed again 40 m away; then both
            // foreign files are listed and placed.
            string log = TestGame.Run(root, false, "vv place Village - Smithy", "/key Mouse0", "/wait 2", "vv capture Mysmithy 8",
                "goto 40 40", "vv place Mysmithy", "/key Mouse0", "/wait 2", "vv architect", "/click Plan hut", "/screen", "/key Escape",
                "vv place Plan hut", "/key Mouse0", "/wait 1", "vv place Old shed", "/key Mouse0", "/wait 1");

            string captured = File.ReadAllText(Path.Combine(Blueprints(root), "Mysmithy.vvb"));
            // The forge marker survives capture with its trailing "smith" field.
            Assert.Matches(@"\nVV_Mark_forge;[-\d.;]+;smith\r?\n", captured);
            Assert.Contains("Saved 67 pieces to", log);
            Assert.Contains("Building \"Mysmithy\": 67 pieces…", log);
            // The listing counts all three pieces and gives the spread of their positions as 0×3 m
            // and 0 m high. It also flags the unknown prefab as missing, and placing then builds
            // only the 2 known pieces.
            Assert.Contains("[Plan hut 3 pieces · 0×3 m, 0 m high  1 missing pieces (mod not installed?)]", log);
            Assert.Contains("A hut from PlanBuild", log);
            Assert.Contains("Building \"Plan hut\": 2 pieces…", log);
            Assert.Contains("Building \"Old shed\": 2 pieces…", log);
        }

        [Fact]
        public void ATemplateLevelsItsLots_GivesTheStoneItsRadius_AndTerrainResetPutsTheGroundBack()
        {
            // The two points are visited before the hamlet template is placed, after it, and after
            // the terrain reset.
            string[] spots = { "goto -25 -25", "goto 5 -11" };
            string log = TestGame.Run(TestGame.NewRoot(), false, spots[0], spots[1], "goto 0 0", "vv place Village - Template - Hamlet", "/key Mouse0",
                "/wait 10", "/look VV_Mark_stone", spots[0], spots[1], "vv terrainreset 100", spots[0], spots[1]);
            // There are seven teleports in order: spots[0], spots[1], "goto 0 0", both spots after
            // placing (3, 4) and both after the reset (5, 6). The heights at 0/1 must differ from
            // 3/4 because the lots were levelled, and equal 5/6 because the reset restored the
            // ground.
            var heights = Regex.Matches(log, @"Teleported to \((\S+), (\S+), (\S+)\)");
            Assert.Equal(7, heights.Count);
            Assert.NotEqual(heights[0].Value, heights[3].Value);
            Assert.NotEqual(heights[1].Value, heights[4].Value);
            Assert.Equal(heights[0].Value, heights[5].Value);
            Assert.Equal(heights[1].Value, heights[6].Value);
            Assert.Contains("Terrain within 100 m restored to its original shape.", log);
            // The stone's hover text shows its radius, 40 m.
            Assert.Contains("Village stone | Northarun · radius 40 m", log);
        }
    }
}
