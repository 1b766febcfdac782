/*
 * Runs scripted play sessions through TestGame.Run and checks the log and its "== Screen:" window
 * dumps for the saga journal, the pinned-task tracker, daily contracts, the skald's tales and the
 * newcomer quest. A script is a flat list of steps: console commands, slash commands for keys,
 * clicks, waits and dumps, and Func<string> or Action delegates that read or change game state in
 * the middle of a run. Steps splices reusable step arrays such as Village and Talk into one list,
 * Screen cuts the log back into numbered dumps, and Live adds the no-error check that every test
 * here relies on.
 */
using System;
using System.Linq;
using UnityEngine;
using VikingsVillage;
using Xunit;

namespace Tests
{
    // The journal, pinned tasks, contracts, tales and the newcomer's path.
    [Collection("Engine")]
    public class JournalTests
    {
        // TestGame.Run as the admin, and nothing printed an error or an exception.
        static string Live(string root, params object[] steps)
        {
            string log = TestGame.Run(root, false, steps);
            // Matching on these prefixes fails the test on any logged error, even one unrelated to
            // what the test asserts.
            Assert.DoesNotContain("[Error", log);
            Assert.DoesNotContain("[Exception", log);
            return log;
        }

        /// <summary>
        /// Picks the first villager whose identity role matches and skips null entries; First
        /// throws InvalidOperationException when nothing matches, so a Talk step for a role that
        /// was never spawned aborts the run.
        /// </summary>
        static Villager Of(string role) => Villager.All.First(v => v != null && v.Id.Role == role);

        // Walks up to the villager of that role and presses E on them.
        static object[] Talk(string role) => new object[]
        {
            (Func<string>)(() => "goto " + (Of(role).transform.position.x + 1.5f).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + Of(role).transform.position.z.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            (Func<string>)(() => "/look " + Of(role).DisplayName), "/key E", "/wait 1"
        };

        /// <summary>
        /// Flattens one level only: an object[] part such as Village or Talk(...) is spliced in,
        /// and anything else (a string, Func or Action) stays a single step. For example,
        /// Steps(Village, "/key F4") gives the ten Village steps followed by "/key F4".
        /// </summary>
        static object[] Steps(params object[] parts) => parts.SelectMany(p => p is object[] a ? a : new[] { p }).ToArray();

        /// <summary>
        /// Shared opening: wood and coal are spawned before the stone marker is built, the jarl is
        /// spawned at the start, the skald after moving to (0,-8), and the board at (4,0), then the
        /// player returns to the origin and waits 14 s. Later checks count on this setup, such as
        /// two villagers being near the player.
        /// </summary>
        static readonly string[] Village = { "spawn Wood 50", "spawn Coal 5", "/build VV_Mark_stone", "vv spawn jarl", "goto 0 -8", "vv spawn skald", "goto 4 0", "/build VV_Board", "goto 0 0", "/wait 14" };

        /// <summary>
        /// Element 0 of the split is the log before the first dump, so n counts dumps from 1. Each
        /// piece runs to the next header, so it also holds log lines printed after that dump. An n
        /// past the last dump throws IndexOutOfRangeException.
        /// </summary>
        static string Screen(string log, int n) => log.Split("== Screen:")[n];

        [Fact]
        public void Journal_F4OrCommandOpensIt_NotOverTheMenuOrMap_F4OrEscCloses_TabsShowTheirParts()
        {
            // Eight dumps: 1 after F4, 2 after F4 again, 3 after the command and then Esc, 4 with
            // Esc having opened the menu and F4 pressed over it, 5 with the map open and F4
            // pressed, and then 6 to 8 for the Contracts, Tales and Village tabs.
            string log = Live(TestGame.NewRoot(), Steps(Village, "/key F4", "/screen", "/key F4", "/screen", "vv journal", "/key Escape", "/screen",
                "/key Escape", "/key F4", "/screen", "/key Escape", "/key M", "/key F4", "/screen", "/key M",
                "vv journal", "/click Contracts", "/screen", "/click Tales", "/screen", "/click Village", "/screen"));
            Assert.Contains("-- VV_Journal", Screen(log, 1));
            Assert.Contains(Loc.T("j_no_quests"), Screen(log, 1));
            Assert.Contains("(no window open)", Screen(log, 2));
            Assert.Contains("(no window open)", Screen(log, 3));   // Esc closed it and the menu stayed shut
            Assert.Contains("-- Menu", Screen(log, 4));
            Assert.DoesNotContain("VV_Journal", Screen(log, 4));
            Assert.Contains("the large map is open", Screen(log, 5));
            Assert.DoesNotContain("VV_Journal", Screen(log, 5));
            Assert.Contains("[" + Loc.T("j_take") + "]", Screen(log, 6));
            Assert.Contains(Loc.T("j_tale_unknown", "Skald"), Screen(log, 7));
            Assert.Contains(Loc.T("j_tales_help", 0, 4), Screen(log, 7));
            Assert.Contains(Loc.T("j_rep", 0, Loc.T("tier_0")).Replace("<b>", "").Replace("</b>", ""), Screen(log, 8));
            // Range(0, Tiers.Length + 1) expects one perk line per tier starting at tier_perk_0,
            // which is one more line than Cond.Tiers has entries; four entries would expect perks
            // 0 to 4.
            foreach (int i in Enumerable.Range(0, Cond.Tiers.Length + 1)) Assert.Contains(Loc.T("tier_perk_" + i), Screen(log, 8));
            Assert.Contains(Loc.T("j_stats", 0, 0, 4), Screen(log, 8));
            Assert.Contains(Loc.T("j_villagers_near", 2), Screen(log, 8));
        }

        [Fact]
        public void Quests_DetailPinsAtMostThreeAbandonConfirms_TrackerShowsPinsUnlessAWindowOrTheMapIsOpen()
        {
            float top = 0f;
            // Four quests are given and smith_ore is finished. The pins are set in the order
            // Antlers, stag falls, One of us, Boars, so the fourth pin pushes out the first. The
            // first Abandon click arms the button (dump 2), five idle seconds disarm it (dump 3),
            // and two quick clicks then drop Antlers.
            string log = Live(TestGame.NewRoot(), "/set PinnedTasksTop 120", "/wait 7", "vv give Viking saga_1", "vv give Viking saga_2",
                "vv give Viking newcomer_5", "vv give Viking hunter_boars", "vv finish Viking smith_ore", "/key F4",
                "/click Antlers", "/click Pin", "/click stag falls", "/click Pin", "/click One of us", "/click Pin", "/click Boars", "/click Pin",
                "/wait 1", "/click Antlers", "/screen", "/click Abandon", "/screen", "/wait 5", "/screen", "/click Abandon", "/click Abandon", "/wait 1",
                "/key F4", "/wait 1", "/screen", (Action)(() => top = ((RectTransform)GameObject.Find("VV_Tracker").transform).anchoredPosition.y),
                "/key M", "/wait 1", "/screen");
            string detail = Screen(log, 1);
            Assert.Contains("[Antlers in the mist The Saga", detail);                  // the first pin was dropped for the fourth
            // Splitting on the pin marker yields one piece more than there are markers, so this
            // checks for exactly three pinned entries.
            Assert.Equal(3, detail.Split("[» ").Length - 1);
            Assert.Contains(Loc.T("j_completed", 1), detail);
            Assert.Contains("• Bring: Trophy Deer  0/2", detail);
            Assert.Contains("Reward: 30 coins", detail);
            Assert.Contains(Loc.T("j_turnin", "the Jarl"), detail);
            Assert.Contains("[" + Loc.T("j_pin") + "] [" + Loc.T("j_abandon") + "]", detail);
            Assert.Contains("[" + Loc.T("j_abandon_confirm") + "]", Screen(log, 2));
            Assert.Contains("[" + Loc.T("j_abandon") + "]", Screen(log, 3));           // 4 s passed: armed no longer
            Assert.Contains("[TopLeft] Task abandoned: Antlers in the mist", log);
            // Removing \r lets the expected \n-joined lines match whether the dump uses Windows or
            // Unix line endings.
            string tracker = Screen(log, 4).Replace("\r", "");
            Assert.Contains("-- VV_Tracker\n  The stag falls", tracker);
            Assert.Contains("One of us\n  • Speak with the Skald", tracker);
            Assert.Contains("Boars in the barley", tracker);
            // PinnedTasksTop was set to 120 at the start; the Action read the tracker's anchored y
            // while it was shown, and that y is the negated setting.
            Assert.Equal(-120f, top);
            Assert.DoesNotContain("VV_Tracker", Screen(log, 5));                    // the large map is open
        }

        /// <summary>
        /// Active quests that carry a contract, read from the client saga at the moment of the
        /// call. Inside an Action step this sees the state at that point in the run, not at the
        /// moment the script was built.
        /// </summary>
        static System.Collections.Generic.List<QuestState> Taken() =>
            VillageClient.Saga.Quests.Values.Where(q => q.Contract != null && q.Status == QuestState.Active).ToList();

        // Kills what each taken contract asks for.
        static readonly Action KillAll = () =>
        {
            // One /kill line per unit of Amount, sent through Host.Line while the Action runs. A
            // contract for 5 Greydwarf issues five kills; a contract with Amount 0 issues none.
            foreach (QuestState q in Taken())
                for (int i = 0; i < q.Contract.Amount; i++) Host.Line("/kill " + q.Contract.Target);
        };

        [Fact]
        public void YesterdaysOfferedContracts_AreDroppedOnTheNextDay()
        {
            string root = TestGame.NewRoot();
            // The save lives under the test root's config folder, and the first Live run creates
            // it.
            string dat = System.IO.Path.Combine(TestGame.Config(root), "VikingsVillage", "Village.dat");
            Live(root, "/wait 1");
            var pkg = new ZPackage(System.IO.File.ReadAllBytes(dat));
            // The leading int is read and dropped. The next int is the number of sagas that
            // follow, and Single throws unless there is exactly one.
            pkg.ReadInt();
            Saga saga = Enumerable.Range(0, pkg.ReadInt()).Select(_ => Saga.Read(pkg)).Single();
            // Backdating ContractDay by one day and renaming every offered contract makes
            // yesterday's offers recognisable after the reload.
            saga.ContractDay = Saga.Today - 1;
            foreach (ContractInst c in saga.Offered) c.Id = "c:yesterday";
            pkg = new ZPackage();
            // The rewritten file holds a leading 1 and a saga count of 1 ahead of the saga, the
            // same layout the read above walked.
            pkg.Write(1);
            pkg.Write(1);
            saga.Write(pkg);
            System.IO.File.WriteAllBytes(dat, pkg.GetArray());

            // The second run loads the edited file; the day's offers must be redrawn, with
            // ContractDay back at today and none of the renamed ids left.
            Live(root, "/wait 1", (Action)(() =>
            {
                Assert.Equal(Saga.Today, VillageClient.Saga.ContractDay);
                Assert.NotEmpty(VillageClient.Saga.Offered);
                Assert.DoesNotContain(VillageClient.Saga.Offered, c => c.Id == "c:yesterday");
            }));
        }

        [Fact]
        public void Contracts_DrawnByTier_TakenAtTheBoardOrTheJarl_LimitKept_KillsCount_HandedInAtTheBoardAndTheJarl()
        {
            int tier = -1, offered = 0;
            string jarlOne = "";
            // The boss key and the saga reset fix the contract tier. With ContractsPerDay at 1,
            // the first Take at the board succeeds and the second hits the limit. Raising the
            // limit to 3 lets the jarl hand out one more contract, whose title is kept in jarlOne.
            // KillAll then fulfils both contracts; one is turned in at the board and the last at
            // the jarl, picked by its title.
            string log = Live(TestGame.NewRoot(), Steps(Village, "setkey defeated_bonemass", "vv reset Viking", "/wait 1",
                (Action)(() => { tier = VillageClient.Saga.ContractTier; offered = VillageClient.Saga.Offered.Count; }),
                "/set ContractsPerDay 1", "/look VV_Board", "/key E", "/click " + Loc.T("j_take"), "/wait 1", "/screen",
                "/click reputation", "/click " + Loc.T("j_take"), "/wait 1", "/key Escape", "/set ContractsPerDay 3",
                Talk("jarl"), "/click " + Loc.T("d_contracts"), "/key 1", "/wait 1", "/key Escape",
                (Action)(() => jarlOne = QuestText.Title(Taken().OrderBy(q => q.Started).Last().Contract.ToQuest())),
                KillAll, "/wait 1", "/screen", "/look VV_Board", "/key E", "/wait 1", "/screen", "/click " + Loc.T("d_turn_in"), "/wait 1", "/key Escape",
                Talk("jarl"), (Func<string>)(() => "/click " + QuestText.Title(Taken().Single().Contract.ToQuest())), "/key 1", "/wait 1", "/inv"));
            // Tier and offer count are captured by the Action right after the reset, before
            // ContractsPerDay is lowered.
            Assert.Equal(3, tier);
            Assert.Equal(3, offered);
            // The limit message comes from the second Take at the board while ContractsPerDay is
            // 1.
            Assert.Contains(Loc.T("contract_limit"), log);
            Assert.Contains("[" + Loc.T("j_unpin") + "]", Screen(log, 1));      // a taken contract is pinned
            string ready = Screen(log, 2);
            Assert.Contains("-- VV_Tracker", ready);
            // Two ready markers in the tracker mean both taken contracts count as fulfilled after
            // KillAll.
            Assert.Equal(2, ready.Split(Loc.T("j_ready")).Length - 1);
            Assert.Contains("[" + Loc.T("d_turn_in") + "] [" + Loc.T("j_abandon") + "]", Screen(log, 3));
            // Exactly two completions are expected, one from the board hand-in and one from the
            // jarl.
            Assert.Equal(2, log.Split("[Center] Task completed: ").Length - 1);
            Assert.Contains("[Center] Task completed: " + jarlOne, log);
            Assert.Matches(@"Inventory: .*Coins x\d+", log);
            Assert.Contains("reputation in the village", log);
        }

        [Fact]
        public void AFullHub_KeepsFarewellAsTheEighthButton()
        {
            // Finishing newcomer_1, giving newcomer_5 and taking three board offers fills the
            // jarl's dialogue hub. The dump must still show a "[…]" seventh entry and Farewell as
            // the eighth.
            string log = Live(TestGame.NewRoot(), Steps(Village, "vv finish Viking newcomer_1", "vv give Viking newcomer_5", "/wait 1", "/look VV_Board", "/key E",
                "/click Bounty", "/click " + Loc.T("j_take"), "/wait 1", "/click Meat", "/click " + Loc.T("j_take"), "/wait 1", "/click woods' edge", "/click " + Loc.T("j_take"), "/wait 1",
                "/key Escape", Talk("jarl"), "/wait 2", "/screen"));
            Assert.Contains("[7.  […] ", Screen(log, 1));
            Assert.Contains("[8.  Farewell.]", Screen(log, 1));
        }

        [Fact]
        public void Tales_SkaldTellsWhatRequiresAllows_PageByPage_JournalReadsHeardOnes_ServerCountsAndAnnouncesAll()
        {
            // Dump 1 is the skald's tale list and dump 2 the first page of Huginn and Muninn; Next
            // and End finish it, teaching 1 of 4 tales. Dump 3 is the journal's Tales tab on that
            // tale's second page. The hero key and a finished saga_1 then open the last two tales.
            // The founding tale counts as learned even though Stop is clicked right after choosing
            // it.
            string log = Live(TestGame.NewRoot(), Steps(Village, Talk("skald"), "/click " + Loc.T("d_tales"), "/wait 3", "/screen",
                "/click Huginn", "/wait 3", "/screen", "/click " + Loc.T("d_tale_next"), "/click " + Loc.T("d_tale_end"), "/wait 1", "/key Escape",
                "/key F4", "/click Tales", "/click Huginn", "/click " + Loc.T("j_next"), "/wait 1", "/screen", "/key F4",
                "setkey VV_SagaHero", "vv finish Viking saga_1", "/wait 1", Talk("skald"), "/click " + Loc.T("d_tales"), "/wait 3", "/screen",
                "/click village was founded", "/click " + Loc.T("d_tale_stop"), "/click song of", "/wait 1"));
            string list = Screen(log, 1);
            // With only the first tale known at this point, the list reports two tales as locked
            // and hides The Elder Stag.
            Assert.Contains(Loc.T("d_tales_locked", 2), list);
            Assert.Contains("How the village was founded", list);
            Assert.DoesNotContain("The Elder Stag", list);
            Assert.Contains("Huginn and Muninn  (1/2)", Screen(log, 2));
            Assert.Contains("[TopLeft] " + Loc.T("tale_learned", "Huginn and Muninn", 1, 4), log);
            string journal = Screen(log, 3);
            Assert.Contains(Loc.T("j_page", 2, 2), journal);
            Assert.Contains("Every evening they return", journal);
            Assert.Contains("[" + Loc.T("j_prev") + "]", journal);
            Assert.Contains(Loc.T("j_tale_unknown", "Skald"), journal);
            Assert.Contains("The song of Viking", Screen(log, 4));
            Assert.Contains(Loc.T("tale_learned", "How the village was founded", 3, 4), log);
            Assert.Contains(Loc.T("tale_learned", "The song of Viking", 4, 4), log);
            // Learning the fourth of four tales makes the server announce it for the player.
            Assert.Contains(Loc.T("announce_all_tales", "Viking"), log);
        }

        [Fact]
        public void NewcomerPath_JournalEventSettlesTheFirstTask_PinAtTheJarlSetUpInThePanel_GoneWhenDone()
        {
            Vector3 home = Vector3.zero;
            bool flagged = false;
            // The first talk accepts "A stranger in the hall", and opening the journal with F4
            // settles its first objective; flagged records the ev_journal flag afterwards. The
            // second talk goes Back to pick "One of us", the skald is spoken to, and the jarl
            // completes it, so the final dump must show no newcomer pin.
            string log = Live(TestGame.NewRoot(), Steps("spawn Wood 50", "/build VV_Mark_stone", "goto 0 -8", "/build VV_Mark_home", "/look VV_Mark_home",
                "/key E", "/click Villager", "/click Child", "/click Save", "goto 0 8", "vv spawn skald", "goto 0 0", "/wait 14",
                (Action)(() => home = UnityEngine.Object.FindObjectsByType<VillageMarker>(FindObjectsSortMode.None).Single(m => m.Kind == "home" && Identity.Read(m.Zdo).Role == "jarl").transform.position),
                Talk("jarl"), "/click stranger in the hall", "/key 1", "/key Escape", "/key F4", "/wait 1", "/screen", "/key F4",
                (Action)(() => flagged = VillageClient.Saga.Flags.Contains("ev_journal")),
                Talk("jarl"), "/click stranger in the hall", "/key 1", "/wait 1", "/click " + Loc.T("d_back"), "/click One of us", "/key 1", "/key Escape",
                Talk("skald"), "/click One of us", "/wait 1", "/key Escape", Talk("jarl"), "/click One of us", "/key 1", "/wait 2", "/key Escape", "/screen"));
            Assert.Contains("[TopLeft] " + Loc.T("obj_done", "A stranger in the hall", "Open your saga journal"), log);
            Assert.True(flagged);
            // The int casts truncate toward zero, so a home at x -5.4 is expected as -5 in the pin
            // line.
            Assert.Contains("Pins: " + Loc.T("nc_pin") + " (Icon3) at " + (int)home.x + "," + (int)home.z, Screen(log, 1));
            Assert.Contains("[Center] Task completed: One of us", log);
            Assert.Contains(Loc.T("announce_newcomer", "Viking"), log);
            Assert.DoesNotContain(Loc.T("nc_pin"), Screen(log, 2));
        }

        [Fact]
        public void NewcomerPin_MarksTheHomeByItsResidentsRole_NotTheRoleItWasSpawnedWith()
        {
            // One home is set to Jarl and the one built at (0,-8) to Villager and then Child; the
            // pin is matched by the coordinates printed in the journal dump.
            string log = Live(TestGame.NewRoot(), "spawn Wood 50", "/build VV_Mark_stone", "vv spawn jarl", "/look VV_Mark_home", "/key E", "/click Jarl", "/click Save",
                "goto 0 -8", "/build VV_Mark_home", "/look VV_Mark_home", "/key E", "/click Villager", "/click Child", "/click Save", "goto 0 0", "/wait 14", "/key F4", "/wait 1", "/screen");
            Assert.Contains("Pins: " + Loc.T("nc_pin") + " (Icon3) at 0,-5", log);   // the skald's home near the player is passed by
        }
    }
}
