/*
 * Runs villagers through their day in fresh worlds and checks both the printed log and live game
 * objects. Play seeds Unity's random generator before the first step, so the villagers' rolls come
 * out the same on each run; Worker puts a role's spawn in front of the Workplace lines with the
 * marker name filled in. Many steps are Actions that sample the scene (trees and rocks left, boar
 * health, door state, a villager's brain state) into locals that are asserted after the run;
 * others read chest and fire-pit hover lines back out of the log.
 */
using System;
using System.Linq;
using UnityEngine;
using VikingsVillage;
using Xunit;

namespace Tests
{
    // Villager life: routine by phase, workers, huntsman, guards, talk and barks, as the host plays them.
    [Collection("Engine")]
    public class VillagerLifeTests
    {
        // A fresh world as its admin, where the villagers' rolls (identity, trait, plans) come out the same on every run.
        static string Play(params object[] steps) =>
            TestGame.Run(TestGame.NewRoot(), false, steps.Prepend((Action)(() => UnityEngine.Random.InitState(6))).ToArray());

        /// <summary>
        /// Null when no loaded villager has the role; the guard test uses this to tell that the
        /// guard has fallen.
        /// </summary>
        static Villager One(string role) => Villager.All.FirstOrDefault(v => v != null && v.Id.Role == role);

        /// <summary>
        /// Counts live objects of a type, used before and after work to see whether anything was
        /// felled or broken.
        /// </summary>
        static int Count<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Count(o => o != null);

        // A home for the role here, its work marker 4 m ahead and a chest 3 m beside the marker.
        static readonly string[] Workplace = { "spawn Wood 60", "goto 0 4", "/build VV_Mark_{0}", "goto 3 4", "/build piece_chest_wood", "goto 0 0" };

        /// <summary>
        /// Worker("woodcutter", "lumber") spawns the woodcutter at the origin, builds
        /// VV_Mark_lumber at 0 4 and a chest at 3 4, then returns to 0 0.
        /// </summary>
        static string[] Worker(string role, string marker) =>
            new[] { "vv spawn " + role }.Concat(Workplace.Select(l => l.Replace("{0}", marker))).ToArray();

        /// <summary>
        /// The last chest line is the latest /screen of an opened chest; Trim drops a trailing
        /// carriage return.
        /// </summary>
        static string ChestLine(string log) => log.Split('\n').Last(l => l.Contains("Chest Wood:")).Trim();

        [Fact]
        public void Routine_WorksByDay_SitsAtTheGatheringInTheEvening_SleepsInABedAtNight_AndStaysHomeInTheRain()
        {
            string evening = "", night = "", rain = "";
            // tod 0.8 sets evening and tod 0.95 night, each followed by 40 s for the villager to
            // reach his spot; the bench by the gathering marker and the bed near home give him
            // places to use.
            Play(new object[] { "spawn Wood 80", "vv spawn villager", "goto 0 6", "/build VV_Mark_gather", "goto 3 6",
                "/build piece_bench01", "goto -4 -4", "/build bed", "goto 0 0", "/wait 14",
                "tod 0.8", "/wait 40", (Action)(() => evening = One("villager").Brain.DiagState() + " att=" + One("villager").Attached),
                "tod 0.95", "/wait 40", (Action)(() => night = One("villager").Brain.DiagState() + " sleep=" + One("villager").Sleeping + " trait=" + One("villager").Id.Trait),
                // back to the clock, then on to the rainy spell of the next morning
                "tod -1", "skiptime 1900", "/wait 30",
                (Action)(() => rain = One("villager").Brain.DiagState() + " home=" + Vector3.Distance(One("villager").HomeZdo().GetPosition(), One("villager").transform.position).ToString("0")) });

            Assert.StartsWith("Sit ", evening);
            Assert.Contains("point=gather/", evening);
            // Attached shows he is seated, not only standing at the point.
            Assert.EndsWith("att=True", evening);
            // a drunkard spends the night at the gathering spot, anyone else in the bed by home
            if (night.EndsWith("trait=drunkard")) Assert.StartsWith("Sit ", night);
            else { Assert.StartsWith("Sleep ", night); Assert.Contains("sleep=True", night); }
            Assert.Contains("phase=rain", rain);
            Assert.StartsWith("Idle ", rain);
            // ToString("0") rounds the distance, so one digit from 0 to 2 means he stayed within
            // 2.5 m of his home marker.
            Assert.Matches("home=[0-2]$", rain);
        }

        [Fact]
        public void Woodcutter_StocksHisChestUpToTheLimit_AndFellsTreesOnlyWhenHarvestingForReal()
        {
            int before = 0, after = 0;
            // Five beeches stand 14 m north; 200 s of work is hits for show only, and the chest is
            // read before WorkersHarvestForReal is switched on.
            string log = Play(Worker("woodcutter", "lumber").Concat(new object[] {
                "/set WorkerYield 3", "/set StockpileLimit 6", "goto 0 14", "spawn Beech1 5", "goto 0 0", "/wait 200",
                (Action)(() => before = Count<TreeBase>()),
                "goto 3 5", "/look chest", "/key E", "/screen", "/key Escape",
                "/set WorkersHarvestForReal true", "/wait 60", (Action)(() => after = Count<TreeBase>()) }).ToArray());

            // two yields of 3 reach the limit of 6; no tree fell while the hits were only for show
            Assert.Equal("Chest Wood: Wood x6", ChestLine(log));
            Assert.Equal(5, before);
            // After 60 s of real harvesting, at least one of the five trees is gone.
            Assert.True(after < 5, "trees left: " + after);
        }

        [Fact]
        public void Stonemason_BreaksAMineRockAndADestructibleRockOnlyWhenHarvestingForReal()
        {
            int before = 0, after = 0;
            // Both kinds are summed into after; the next Action copies the first count into
            // before, so the same Action serves both counts.
            Action count = () => after = Count<MineRock>() + Count<Destructible>();
            string log = Play(Worker("stonemason", "quarry").Concat(new object[] {
                "goto 0 14", "spawn rock4_forest", "spawn Rock_destructible", "goto 0 0", "/wait 200", count, (Action)(() => before = after),
                "/set WorkersHarvestForReal true", "/wait 300", count, "goto 3 5", "/look chest", "/key E", "/screen" }).ToArray());

            // A mine rock and a destructible rock both stand after 200 s of work for show.
            Assert.Equal(2, before);
            Assert.Equal(0, after);
            // The broken rocks' stone went into his chest.
            Assert.Contains("Chest Wood: Stone x", ChestLine(log));
        }

        [Fact]
        public void Huntsman_ShootsABoarWithHitsOfTheSetDamage_AndBringsItsDropsToHisChest()
        {
            var seen = new System.Collections.Generic.SortedSet<float>();
            // Stores each distinct health of any boar once a second; the sorted set keeps values
            // in rising order and drops repeats.
            Action sample = () =>
            {
                foreach (var c in Character.GetAllCharacters())
                    if (c != null && c.name.StartsWith("Boar")) seen.Add(c.GetHealth());
            };
            // 60 rounds of a one-second wait and a sample follow the setup, then a minute more for
            // him to bring the drops back.
            var steps = Worker("huntsman", "hunt").Cast<object>()
                .Concat(new object[] { "/set HuntsmanArrowDamage 4", "goto 0 30", "spawn Boar", "goto 0 0" })
                .Concat(Enumerable.Range(0, 60).SelectMany(_ => new object[] { "/wait 1", sample }))
                .Concat(new object[] { "/wait 60", "goto 3 5", "/look chest", "/key E", "/screen" });
            string log = Play(steps.ToArray());

            // 10 health, then 6 and 2 after hits of 4
            Assert.Equal(new[] { 2f, 6f, 10f }, seen);
            Assert.Contains("Raw Meat", ChestLine(log));
            Assert.Contains("Leather Scraps", ChestLine(log));
        }

        [Fact]
        public void Keepers_BringHoneyAndFish_AndAVillagerRefuelsTheFireFromTheLumberChest()
        {
            // Three workplaces 20 m apart: the beekeeper at 0 with a hive at -3 6, the fisher
            // moved to x 20 and the woodcutter to x -20 by rewriting the goto lines; skiptime 2500
            // burns the fire pit at -10 4 down before its first look.
            string log = Play(Worker("beekeeper", "apiary").Concat(new[] { "spawn QueenBee 1", "goto -3 6", "/build piece_beehive", "goto 0 0" })
                .Concat(new[] { "goto 20 0" }).Concat(Worker("fisher", "fish").Select(l => l.Replace("goto 0", "goto 20").Replace("goto 3", "goto 23")))
                .Concat(new[] { "goto -20 0" }).Concat(Worker("woodcutter", "lumber").Select(l => l.Replace("goto 0", "goto -20").Replace("goto 3", "goto -17")))
                .Concat(new[] { "goto -20 14", "spawn Beech1 3", "goto -10 0", "vv spawn villager", "goto -10 4", "spawn Stone 10", "/build fire_pit",
                    "skiptime 2500", "/wait 1", "/look fire_pit", "goto 0 0", "/wait 300",
                    "goto 3 5", "/look chest", "/key E", "/screen", "/key Escape", "goto 23 5", "/look chest", "/key E", "/screen", "/key Escape",
                    "goto -10 2", "/look fire_pit" }).Cast<object>().ToArray());

            // The beekeeper's chest is looked at first, then the fisher's, so the lines come in
            // that order.
            string[] chests = log.Split('\n').Where(l => l.Contains("Chest Wood:")).ToArray();
            Assert.Contains("Honey", chests[0]);
            Assert.Contains("Fish1", chests[1]);
            string[] fire = log.Split('\n').Where(l => l.StartsWith("You look at Fire Pit")).ToArray();
            // the fire was low before, and had more fuel after
            Func<string, int> fuel = l => int.Parse(System.Text.RegularExpressions.Regex.Match(l, @"\((\d+)/10\)").Groups[1].Value);
            // Low means under 5 of 10 at the first look; the second look after 300 s must show
            // more fuel.
            Assert.True(fuel(fire[0]) < 5 && fuel(fire[1]) > fuel(fire[0]), fire[0] + " / " + fire[1]);
        }

        [Fact]
        public void Guards_KillMonsters_AndFallOnlyToThem_OthersFlee_AndAFallenGuardReturns()
        {
            int villagerLevel = 0, greydwarfLevel = 0;
            float villagerHealth = 0f, guardHealth = 0f;
            bool fallen = false;
            int greydwarfs = -1;
            // The guard and a villager live by a patrol marker; GuardRespawnMinutes 1 lets a
            // fallen guard return within the final 80 s wait.
            string log = Play(new object[] { "spawn AxeBronze", "spawn Wood 40", "/set GuardRespawnMinutes 1", "vv spawn guard", "goto 0 6",
                "/build VV_Mark_patrol", "goto -3 0", "vv spawn villager", "goto 0 0", "/wait 14",
                (Action)(() =>
                {
                    // SetLevel on a villager leaves it at level 1, while the same call on a
                    // Greydwarf, made far off and destroyed at once, gives level 3.
                    One("villager").SetLevel(3); villagerLevel = One("villager").GetLevel();
                    var gd = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), new Vector3(50f, 0f, 50f), Quaternion.identity).GetComponent<Character>();
                    gd.SetLevel(3); greydwarfLevel = gd.GetLevel();
                    ZNetScene.instance.Destroy(gd.gameObject);
                }),
                // the player's axe: neither the villager nor the guard takes the blows
                "/key 1", "/look VV_Villager", "/key Mouse0", "/wait 1", "/key Mouse0",
                (Action)(() => { villagerHealth = One("villager").GetHealth() / One("villager").GetMaxHealth(); guardHealth = One("guard").GetHealth() / One("guard").GetMaxHealth(); }),
                "goto -3 10", "spawn Greydwarf", "goto 60 60", "/wait 20", "vv list", (Action)(() => { greydwarfs = Character.GetAllCharacters().Count(c => c != null && c.name.StartsWith("Greydwarf")); }),
                "goto 0 10", "spawn Troll 3", "goto 300 300", "/wait 15", (Action)(() => fallen = One("guard") == null),
                "goto 0 10", "/kill Troll", "/kill Troll", "/kill Troll", "/wait 80", "vv list" });

            Assert.Equal(1, villagerLevel);
            Assert.Equal(3, greydwarfLevel);
            Assert.Equal(1f, villagerHealth);
            Assert.Equal(1f, guardHealth);
            Assert.Contains("says] Enemies! Protect the village!", log);
            Assert.Contains("says] Run to the houses!", log);
            Assert.Equal(0, greydwarfs);
            // lists[1] holds the first list's output and lists[2] the second's, taken after the
            // guard returned.
            string[] lists = log.Split("vv list");
            Assert.Contains("Guard,", lists[1]);
            Assert.True(fallen);
            Assert.Contains("Guard,", lists[2]);
        }

        [Fact]
        public void Talk_HoldsTheSkaldFacingThePlayer_ThenBackToWork_AndHisBarksAndRecitalsComeInPartsInTheLanguage()
        {
            string talking = "", after = "", skald = "";
            Vector3 at = Vector3.zero;
            // Polish is chosen before anything is said, and a 20-second bark interval makes barks
            // come often during the 150 s wait at the end.
            string log = Play(new object[] { "/lang Polish", "/set BarkIntervalSeconds 20", "vv spawn skald", "spawn Wood 20", "goto 0 4",
                "/build VV_Mark_generic", "goto 0 0", "/wait 13", "/look VV_Villager", "/key E",
                (Action)(() => at = One("skald").transform.position), "/wait 10",
                (Action)(() =>
                {
                    var s = One("skald");
                    Vector3 to = Player.m_localPlayer.transform.position - s.transform.position;
                    // Only the horizontal direction counts, so a height difference does not add to
                    // the angle.
                    to.y = 0f;
                    // The angle is rounded in tens of degrees, so "angle=0" means about 5° or less
                    // from facing the player.
                    talking = s.Brain.DiagState() + " moved=" + Vector3.Distance(at, s.transform.position).ToString("0.0")
                              + " angle=" + Mathf.RoundToInt(Vector3.Angle(s.transform.forward, to) / 10f);
                }),
                "/key Escape", "/wait 2", (Action)(() => { after = One("skald").Brain.DiagState(); skald = One("skald").DisplayName; }),
                "goto 2 0", "vv spawn villager", "goto -2 0", "vv spawn villager", "goto 0 -2", "vv spawn villager", "goto 0 0", "/wait 150" });

            Assert.Contains("talk=True", talking);
            Assert.EndsWith("moved=0.0 angle=0", talking);
            Assert.Contains("talk=False", after);
            Assert.Matches("^(Walk next=Work|Work) ", after);
            // every part of a jest or recital shows, in order, as a Polish bubble over the skald, even with other villagers near
            var lines = log.Split('\n').Where(l => l.Contains(" says] ")).ToList();
            // The text after " says] ", whose 7 characters are skipped, is kept for each of the
            // skald's bubbles only.
            var said = lines.Where(l => l.Contains("[" + skald + " says] ")).Select(l => l.Substring(l.IndexOf(" says] ") + 7).Trim()).ToList();
            Content pl = Content.Parse(Content.EmbeddedFiles(), "pl");
            // Each jest or recital line of the skald is split on '|'; the first field is dropped
            // and the rest are its parts in order.
            var plays = pl.Barks.Where(b => (b.Kind == "jest" || b.Kind == "recital") && b.Roles.Contains("skald"))
                .SelectMany(b => b.Lines).Select(l => l.Split('|').Skip(1).Select(p => p.Trim()).ToList()).ToList();
            // No line by another speaker ends with a part of the skald's plays.
            Assert.DoesNotContain(lines.Where(l => !l.Contains("[" + skald + " says] ")), l => plays.Any(parts => parts.Any(l.TrimEnd().EndsWith)));
            // For at least one play, its last part is found exactly Count - 1 bubbles after its
            // first, so all parts came in a row.
            Assert.Contains(plays, parts => said.IndexOf(parts[0]) >= 0 && said.IndexOf(parts[parts.Count - 1]) == said.IndexOf(parts[0]) + parts.Count - 1);
        }

        [Fact]
        public void TwoVillagersSeatedAtTheGathering_ChatWithEachOther()
        {
            // Two villagers, two gathering markers with a bench 3 m beyond each, and evening set
            // after they come out, so both are seated at once.
            string log = Play("spawn Wood 80", "/set BarkIntervalSeconds 10", "vv spawn villager", "goto 2 0", "vv spawn villager",
                "goto 0 6", "/build VV_Mark_gather", "goto 3 6", "/build VV_Mark_gather", "goto 0 9", "/build piece_bench01",
                "goto 3 9", "/build piece_bench01", "goto 0 0", "/wait 14", "tod 0.8", "/wait 120");

            // {near} is replaced by "Viking" to match how the lines appear in the log.
            var chatter = Content.Current.Barks.Where(b => b.Kind == "chatter").SelectMany(b => b.Lines).Select(l => "says] " + l.Replace("{near}", "Viking"));
            // Passes when at least one chatter line appears anywhere in the log.
            Assert.Contains(chatter, log.Contains);
        }

        [Fact]
        public void AVillagerOpensTheClosedDoorInHisWay_AndClosesItBehindHim()
        {
            var states = new System.Collections.Generic.List<int>();
            float z = 0f;
            // The only door in the scene; its ZDO state is 0 while shut.
            Action sample = () => states.Add(UnityEngine.Object.FindObjectsByType<Door>(FindObjectsSortMode.None)[0].GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0));
            // At evening the villager at the origin heads for the gathering marker at 0 9, with
            // the door at 0 3 between; the player stands 20 m off, and the door is sampled once a
            // second for 40 s.
            var steps = new object[] { "tod 0.8", "spawn Wood 20", "vv spawn villager", "goto 0 3", "/build wood_door", "goto 0 9", "/build VV_Mark_gather", "goto 20 0" }
                .Concat(Enumerable.Range(0, 40).SelectMany(_ => new object[] { "/wait 1", sample }))
                .Concat(new object[] { (Action)(() => z = One("villager").transform.position.z) });
            Play(steps.ToArray());

            // shut, opened on his way to the gathering spot beyond it, shut again
            Assert.Equal(0, states[0]);
            Assert.Contains(states, st => st != 0);
            Assert.Equal(0, states[states.Count - 1]);
            // Past z 8 he reached the gathering spot beyond the door.
            Assert.True(z > 8f, "z " + z);
        }
    }
}
