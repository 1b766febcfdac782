/*
 * Plays caravan, raid and village-protection scenes through TestGame.Run and checks the returned
 * log. Text steps are mixed with Action steps that run C# inside the game between lines, for
 * example to add a network peer, forge a routed report or count raiders. Play seeds Unity's random
 * generator in its first step so every run rolls the same. Village is a shared opening of steps,
 * and Fight is a step that finds the raid and clears it. The protection test runs one root twice:
 * first as the admin who builds, then as a guest with a fresh character.
 */
using System;
using System.Linq;
using UnityEngine;
using VikingsVillage;
using Xunit;

namespace Tests
{
    // Caravans, raids and village protection as the host plays them.
    [Collection("Engine")]
    public class CaravanAndProtectionTests
    {
        // Plays the steps in the world in `root` (fresh when null), its random rolls seeded the same on every run.
        static string Play(string root, bool guest, params object[] steps) =>
            TestGame.Run(root ?? TestGame.NewRoot(), guest, steps.Prepend((Action)(() => UnityEngine.Random.InitState(12))).ToArray());

        // A village stone 2.5 m ahead, the village set to level 2.
        static readonly object[] Village = { "spawn Wood 40", "spawn Stone 40", "/build VV_Mark_stone", "vv level 2", "/wait 3" };

        // Goes to the raid's map pin and kills every raider there.
        static readonly Action Fight = () =>
        {
            Host.Line("/screen");
            // Single throws unless exactly one pin exists, so Fight cannot silently pick the wrong
            // place.
            Vector3 at = Minimap.instance.m_pins.Single().m_pos;
            // InvariantCulture keeps '.' as the decimal sign on any machine locale, giving "goto
            // 12.5 -3" and never "goto 12,5 -3".
            Host.Line(string.Format(System.Globalization.CultureInfo.InvariantCulture, "goto {0} {1}", at.x, at.z));
            // A raider is a character whose ZDO holds a non-zero Caravan.ZRaider value. ToList
            // takes them all before the first kill, and each is killed by its prefab name.
            foreach (var c in Character.GetAllCharacters().Where(c => c != null && c.GetComponent<ZNetView>().GetZDO().GetLong(Caravan.ZRaider, 0L) != 0L).ToList())
                Host.Line("/kill " + Utils.GetPrefabName(c.gameObject));
        };

        /// <summary>
        /// When nothing matches, the join gives "", and "".Split('\n') has one element, so a count
        /// taken this way never drops below 1.
        /// </summary>
        static string Lines(string log, string part) => string.Join("\n", log.Split('\n').Where(l => l.Contains(part)));

        [Fact]
        public void Caravan_ComesOnCommand_Trades_StaysItsTime_AndLeaves()
        {
            // The first "vv caravan" comes before the stone exists and is refused. After Village
            // it is called twice, and the second call finds one already under way. With
            // StayMinutes 1, the two 60 s waits after trading outlast the stay.
            string log = Play(null, false, new object[] { "vv caravan" }.Concat(Village).Concat(new object[] {
                "/set StayMinutes 1", "vv caravan", "vv caravan", "/wait 80", "vv list", "/look VV_Caravan", "/key Alt+E", "/screen", "/key Escape",
                "/wait 60", "/wait 60", "vv list" }).ToArray());

            Assert.Contains("No village stone near you.", log);
            Assert.Contains("[TopLeft] A trade caravan is on its way to Northarun.", log);
            Assert.Contains("A caravan is already in Northarun.", log);
            Assert.Contains("[TopLeft] The trade caravan has arrived in Northarun", log);
            Assert.Matches("Caravaneer, [0-9] m", log);
            // Exactly two log lines name a caravan guard.
            Assert.Equal(2, Lines(log, "— Caravan guard,").Split('\n').Length);
            Assert.Contains("-- Store", log);
            Assert.Contains("[Buy Amber x1", log);
            Assert.Contains("[TopLeft] The trade caravan is leaving Northarun.", log);
            // Only the output of the last "vv list", after the caravan left, is checked for an
            // empty village.
            Assert.Contains("No villagers loaded near you.", log.Split("vv list").Last());
        }

        [Fact]
        public void Caravans_VisitOnTheirOwn_OnlyLevelTwoVillagesWithAPlayerNear()
        {
            // Raids are off and visits are due every 5 minutes, so each 320 s wait outlasts one
            // interval. The first wait is at level 1, the second at level 2 but 300 m away, and
            // the last back at the stone.
            string log = Play(null, false, "spawn Wood 40", "spawn Stone 40", "/build VV_Mark_stone", "/set IntervalMinutes 5", "/set Raids false",
                "/wait 320", "vv list", "vv level 2", "goto 300 300", "/wait 320", "vv list", "goto 0 0", "/wait 10", "vv list");

            // Each lists[i] begins with the output of the i-th "vv list", so lists[1] is after the
            // level-1 wait, lists[2] after the wait far away, and lists[3] after the return; the
            // arrival notice must come after "goto 0 0" inside lists[2].
            string[] lists = log.Split("vv list");
            Assert.Contains("No villagers loaded near you.", lists[1]);
            Assert.Contains("No villagers loaded near you.", lists[2]);
            Assert.Contains("Caravaneer", lists[3]);
            Assert.Contains("[TopLeft] A trade caravan is on its way to Northarun.", lists[2].Split("goto 0 0")[1]);
        }

        [Fact]
        public void Raid_DrivenOff_PaysCoinsScaledByBossesAndCappedReputation_AndThePinGoes()
        {
            // a client that runs no village stone reports an ambush at the player, then that it was held: nothing comes of it
            Func<int, Action> report = kind => () =>
            {
                var pkg = new ZPackage();
                pkg.Write(kind); pkg.Write(5L); pkg.Write(Player.m_localPlayer.transform.position); pkg.Write("Northarun");
                // Calling Route with sender 77 and this session as target delivers the package
                // here as if peer 77 had sent it; InvokeRoutedRPC would put this session in as
                // sender instead.
                ZRoutedRpc.instance.Route(77, ZDOMan.GetSessionID(), ZDOID.None, Caravan.RaidRpc, new object[] { pkg });
            };
            string log = Play(null, false, Village.Concat(new object[] {
                (Action)(() => ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 77 })), report(0), "/wait 21", report(1),
                "/set DailyReputationLimit 50", "/set CoinsToBank false",
                "vv raid", "/screen", Fight, "/wait 25", "/screen", "/inv",
                "setkey defeated_eikthyr", "vv removeall 60", "goto 0 0", "/wait 1", "vv raid", Fight, "/wait 25", "/inv" }).ToArray());

            Assert.Contains("[Chat] Raiders have ambushed the trade caravan near Northarun!", log);
            Assert.Contains("Pins: Caravan ambush (Northarun) (EventArea)", log);
            Assert.Contains("You kill Greyling.", log);
            // Replace lets this pass whether the log names the shaman with a space or an
            // underscore.
            Assert.Contains("You kill Greydwarf_Shaman", log.Replace("Greydwarf Shaman", "Greydwarf_Shaman"));
            Assert.Contains("[Chat] The trade caravan near Northarun is saved! Thanks to: Viking.", log);
            // 60 coins, then 60 × 1.5 with one boss down; 40 reputation, then the 10 left of the day's 50
            Assert.Contains("Inventory: Wood x39, Stone x40, Coins x60", log);
            // 150 is the 60 already held plus 60 × 1.5 = 90 from the second raid.
            Assert.Contains("Coins x150", log);
            Assert.Contains("[TopLeft] +40 reputation in the village", log);
            Assert.Contains("[TopLeft] +10 reputation in the village", log);
            // The text from the first "/wait 25" to "setkey" covers the first raid's end,
            // including a screen dump; no pin line there means the pin was removed.
            Assert.DoesNotContain("Pins:", log.Split("/wait 25")[1].Split("setkey")[0]);
        }

        [Fact]
        public void Raid_NobodyComes_TheCaravanIsRobbedAndTurnsBack()
        {
            // -1 remains if an Action never ran, which fails both Equal checks below.
            int raiders = -1, ambush = -1;
            // Counts live characters carrying a raider mark, with the same filter as Fight.
            Func<int> count = () => Character.GetAllCharacters().Count(c => c != null && c.GetComponent<ZNetView>().GetZDO().GetLong(Caravan.ZRaider, 0L) != 0L);
            // Raids last 2 minutes, so the 130 s wait lets one time out with nobody fighting. The
            // second "vv raid" is refused because the caravan is still there.
            string log = Play(null, false, Village.Concat(new object[] {
                // a second player in the party: one raider more than the pack of three
                (Action)(() => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Player.m_localPlayer.transform.position, Quaternion.identity)),
                "/set RaidMinutes 2", "vv raid", (Action)(() => ambush = count()), "vv raid", "/wait 130", "/screen", "vv list",
                (Action)(() => raiders = count()),
                "/wait 200", "vv list" }).ToArray());

            Assert.Contains("A caravan is already in Northarun.", log);
            Assert.Contains("[Chat] Nobody came — the trade caravan near Northarun was robbed and turned back.", log);
            // After the raid timed out, no pin is left on the map.
            Assert.DoesNotContain("Pins:", log.Split("/wait 130")[1]);
            Assert.Equal(4, ambush);
            // No raiders remain once the caravan was robbed.
            Assert.Equal(0, raiders);
            Assert.Contains("No villagers loaded near you.", log.Split("vv list").Last());
        }

        [Fact]
        public void Protection_StopsAGuestInsideTheVillage_ButNotAtDoorsFiresOrStockpiles_NorOutside_NorWhenSwitchedOff()
        {
            string root = TestGame.NewRoot();
            // The refusal a guest gets inside the village.
            const string No = "[Center] Northarun is protected — ask the jarl (an admin).";
            // As admin, the stone and a row of pieces at z = -4 are built: a chest, door, bed,
            // sign, item stand, a lumber marker with a chest beside it, and a fire pit. Then the
            // first chest is opened.
            string admin = Play(root, false, "spawn Wood 80", "spawn Stone 40", "spawn Coal 5", "spawn DeerHide 5", "/build VV_Mark_stone",
                "goto 0 -4", "/build piece_chest_wood", "goto 4 -4", "/build wood_door", "goto 8 -4", "/build bed", "goto 12 -4", "/build sign",
                "goto 16 -4", "/build itemstand", "goto -14 -4", "/build VV_Mark_lumber", "goto -17 -4", "/build piece_chest_wood",
                "goto 20 -4", "/build fire_pit", "goto 0 -5", "/look Chest", "/key E", "/screen", "/key Escape");
            // The admin is never refused and the chest opens.
            Assert.DoesNotContain("cannot build", admin);
            Assert.Contains("-- Inventory", admin);

            float bed = 0f;
            bool bedStands = false;
            // each line that a guest is refused on, then what still works
            string[] tries =
            {
                "goto 0 5|/build piece_chest_wood", "goto 0 -5|/look Chest|/key E", "goto 8 -5|/look Bed|/key E", "goto 12 -5|/look Sign|/key E",
                "goto 16 -5|/look stand|/key E", "goto 16 -5|/look stand|/key 2", "goto 8 -3.3|/look Bed|/key 2|/key Mouse0", "goto 8 -3.3|/look Bed|/key 4|/key Mouse1",
                "goto 30 30|/key 3|/key Mouse0",
            };
            // Each try becomes "pos" followed by its '|'-separated steps, e.g. "goto 0 5|/build
            // piece_chest_wood" gives "pos", "goto 0 5", "/build piece_chest_wood"; splitting the
            // log on "Player position" below relies on these markers.
            var steps = new object[] { "spawn Wood 40", "spawn AxeBronze", "spawn PickaxeAntler", "spawn Hammer", "/wait 2" }
                .Concat(tries.SelectMany(t => new[] { "pos" }.Concat(t.Split('|'))).Cast<object>())
                .Concat(new object[] { (Action)(() =>
                {
                    // After all tries, the bed is found by its WearNTear, whose name starts with
                    // "bed", and its existence and health are recorded.
                    var w = UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).FirstOrDefault(x => x.name.StartsWith("bed"));
                    bedStands = w != null;
                    bed = w != null ? w.GetHealthPercentage() : 0f;
                }),
                "pos", "goto -17 -5", "/look Chest", "/key E", "/screen", "/key Escape", "goto 4 -5", "/look Door", "/key E", "/wait 1", "/look Door",
                "goto 20 -5", "/look Fire", "/key E", "/wait 1", "/look Fire", "goto 300 300", "/build piece_chest_wood",
                "pos", "/set ProtectChests false", "goto 0 -5", "/look Chest", "/key E", "/screen", "/key Escape",
                "/set ProtectVillages false", "goto 0 5", "/build piece_chest_wood" });
            // the guest comes with a character of their own, not the admin's inventory
            System.IO.File.Delete(System.IO.Path.Combine(root, "characters", "Viking.fch"));
            // The second run is on the same root, as a guest.
            string guest = Play(root, true, steps.ToArray());

            // parts[1] to parts[9] are the nine tries, parts[10] the free checks after the next
            // "pos", and parts[11] the checks after the settings are switched off.
            string[] parts = guest.Split("Player position");
            for (int i = 1; i <= tries.Length; i++) Assert.Contains(No, parts[i]);
            // parts[2] is the try on the village chest, which must stay shut.
            Assert.DoesNotContain("-- Inventory", parts[2]);
            Assert.True(bedStands);
            // The tries with tools at the bed left it standing at full health (1 means 100%).
            Assert.Equal(1f, bed);
            // the stockpile chest opens, the door opens, the fire takes wood, and outside the village the guest builds
            string free = parts[tries.Length + 1];
            Assert.Contains("Chest Wood: empty", free);
            Assert.Contains("Wood Door | [E] Close", free);
            Assert.Contains("Fire Pit (4/10)", free);
            Assert.Contains("You build Chest Wood", free);
            // The "\n" prefix makes only a refusal at the start of a log line count here.
            Assert.DoesNotContain("\n" + No, free);
            // the settings switch each part off
            Assert.Contains("-- Inventory", parts[tries.Length + 2]);
            // With ProtectChests off the village chest opens, and with ProtectVillages off
            // building inside the village works.
            Assert.Contains("You build Chest Wood", parts[tries.Length + 2]);
        }
    }
}
