/*
 * Drives a scripted game through text commands and checks the text it returns. It covers the
 * villager dialogue window, a saga chain whose tasks use every objective type, side-task limits
 * and reward scaling, recovery from a damaged save file, and admin commands sent from a host, a
 * guest and a remote peer. Tests in the "Engine" collection do not run alongside each other.
 * Several tests start a second run on the same root folder to check what was saved.
 */
using System;
using System.IO;
using System.Linq;
using VikingsVillage;
using Xunit;

namespace Tests
{
    // The dialogue window, quests of every objective type, the saga file, admin commands.
    [Collection("Engine")]
    public class DialogueAndSagaTests
    {
        /// <summary>
        /// Finds the dialogue body as the line right after the first line that reads exactly "[X]"
        /// once trimmed. If there is no such line it returns an empty string. For example, the
        /// screen "title\n  [X] \nWelcome" gives "Welcome".
        /// </summary>
        private static string Body(string screen)
        {
            // Lines are trimmed so that indentation and a trailing '\r' do not stop the "[X]"
            // match.
            string[] lines = screen.Split('\n').Select(l => l.Trim()).ToArray();
            // IndexOf returns -1 when the marker is missing, and that case gives the empty string.
            int x = Array.IndexOf(lines, "[X]");
            return x >= 0 ? lines[x + 1] : "";
        }

        /// <summary>
        /// Checks typing, choosing by key and by click, and each way the window closes.
        /// </summary>
        [Fact]
        public void Talk_TypesTheText_ChoosesByKeyAndClick_AndClosesOnEscUseDistanceAndDeath()
        {
            using var g = new TestGame.Game(TestGame.NewRoot());
            g.Do("vv spawn jarl", "/wait 14");
            Assert.Contains(": ! Path of the Newcomer", g.Do("/screen"));

            // The first snapshot is taken while the text is still typing. Space then shows the
            // rest.
            string typing = g.At("jarl", "/key E", "/screen");
            string shown = g.Do("/key Space", "/screen");
            Assert.Contains("Jarl  ·  Northarun", shown);
            // The typed part must be a strict prefix of the full body, so the text appears bit by
            // bit and is not shown all at once.
            Assert.True(Body(shown).StartsWith(Body(typing)) && Body(typing).Length < Body(shown).Length);
            Assert.Contains("[!] A stranger in the hall", shown);
            Assert.Contains("Any contracts for me today?", shown);
            Assert.Contains("Village development", shown);
            Assert.DoesNotContain("Is there greater work", shown);   // its `if` needs newcomer_1 done

            // The option is clicked by its partial text and then confirmed with key 1. The
            // returned text must announce the new task.
            Assert.Contains("New task: A stranger in the hall", g.Do("/click A stranger", "/key 1"));
            Assert.DoesNotContain("-- VV_Dialogue", g.Do("/key Escape", "/screen"));
            // Pressing E a second time closes the window it opened.
            Assert.DoesNotContain("-- VV_Dialogue", g.At("jarl", "/key E", "/key E", "/screen"));
            // Walking away to 40 40 closes the window.
            Assert.DoesNotContain("-- VV_Dialogue", g.At("jarl", "/key E", "goto 40 40", "/screen"));
            // Opens the window again so that the death check below starts from an open dialogue.
            Assert.Contains("-- VV_Dialogue", g.At("jarl", "/key E", "/screen"));
            var hit = new HitData();
            // 1000 damage is enough to kill the player, and the death must close the window.
            hit.m_damage.m_damage = 1000f;
            Player.m_localPlayer.Damage(hit);
            Assert.DoesNotContain("-- VV_Dialogue", g.Do("/wait 0.1", "/screen"));   // death
            // The wait lets the death play out before the typing speed is changed.
            g.Do("/wait 2");
            g.Do("/set DialogueTypingSpeed 0");
            Assert.EndsWith(".", Body(g.At("jarl", "/key E", "/screen")));   // at speed 0 the whole line at once
        }

        /// <summary>
        /// Takes one save through flag, visit, fetch, key, biome, kill and talk objectives, then
        /// checks that it survives a restart.
        /// </summary>
        [Fact]
        public void Saga_EveryObjectiveType_FromOfferToReward_IsKeptAfterARestart()
        {
            string root = TestGame.NewRoot();
            using (var g = new TestGame.Game(root))
            {
                // Typing speed 0 shows whole lines, so clicks can hit options at once.
                g.Do("/set DialogueTypingSpeed 0", "vv spawn jarl", "/wait 14");
                g.At("jarl", "/key E", "/click A stranger", "/click I'll do it", "/key Escape");
                Assert.Contains("Open your saga journal — done!", g.Do("vv journal", "/wait 1", "/key Escape"));   // flag
                string done = g.At("jarl", "/key E", "/click A stranger", "/click It's done", "/wait 1", "/key Escape");
                Assert.Contains("Task completed: A stranger in the hall", done);
                Assert.Contains("+10 coins", done);

                g.At("jarl", "/key E", "/click greater work", "/click I will find it");
                Assert.Contains("Find the altar of the Elder Stag — done!", g.Do("goto 322 270", "/wait 3"));   // visit
                string stag = g.At("jarl", "/key E", "/click Antlers", "/click It's done", "/screen", "/key Escape");
                Assert.Contains("Keep looking", stag);   // fetch: no hand-over without the trophies
                Assert.Contains("No button \"It's done\"", stag);
                // while an earlier answer is awaited, a hand-over keeps the items
                Action awaiting = () => VillageClient.BusyUntil = UnityEngine.Time.time + 60f;
                g.Do("spawn TrophyDeer 3", awaiting);
                // While the client is busy the hand-over only answers "One moment", and the three
                // trophies stay in the inventory.
                Assert.Contains("One moment", g.At("jarl", "/key E", "/click Antlers", "/click It's done", "/screen", "/key Escape", "/inv"));
                // Resetting BusyUntil to 0 frees the client for the real hand-over.
                Assert.Contains("Trophy Deer x3", g.Do("/inv", (Action)(() => VillageClient.BusyUntil = 0f)));
                stag = g.At("jarl", "/key E", "/click Antlers", "/click It's done", "/wait 1", "/key Escape", "/inv");
                Assert.Contains("[Chat] Viking completed a chapter of the saga: Antlers in the mist", stag);
                Assert.Contains("Tale learned", stag);
                // The last inventory line must list "Trophy Deer" with no count after it, so part
                // of the trophies was returned.
                Assert.Matches("Trophy Deer(,|$)", stag.Split('\n').Last(l => l.StartsWith("Inventory:")).Trim());   // the surplus came back

                g.At("jarl", "/key E", "/click The stag falls", "/click I'll do it", "/key Escape");
                g.Do("setkey defeated_eikthyr");   // key
                Assert.Contains("Task completed: The stag falls", g.At("jarl", "/key E", "/click The Elder Stag is dead", "/wait 1", "/key Escape"));

                g.At("jarl", "/key E", "/click Beyond the meadows", "/click I'll do it", "/key Escape");
                g.Do("vv spawn skald");
                Assert.Contains("Travel to: Black Forest — done!", g.Do("goto 1500 0", "/wait 3"));   // biome
                // Four kills across three Greydwarf kinds must not yet complete the objective.
                string kills = g.Do("/kill Greydwarf", "/kill Greydwarf_Elite", "/kill Greydwarf", "/kill Greydwarf_Shaman", "/wait 3");
                Assert.DoesNotContain("Greydwarf (any kind) — done!", kills);
                // A fifth Greydwarf kill completes it.
                Assert.Contains("Greydwarf (any kind) — done!", g.Do("/kill Greydwarf", "/wait 3"));   // kill
                g.Do("goto 0 0", "/wait 14");
                // The talk objective is met at the skald, who is not the one who gave the quest.
                Assert.Contains("Ask the skald about the Black Forest — done!", g.At("skald", "/key E", "/click Ask the skald", "/wait 1", "/key Escape"));   // talk
                // Reputation is set to 2480 so that this reward pushes the player to Kin.
                g.Do("vv rep Viking 2480");
                string last = g.At("jarl", "/key E", "/click Beyond the meadows", "/click It's done", "/wait 1");
                Assert.Contains("Task completed: Beyond the meadows", last);
                Assert.Contains("[Chat] Viking is now Kin of the village!", last);

                // The smith's fetch quest uses the same busy guard, this time with ten copper ore.
                g.Do("/key Escape", "vv spawn smith", "/wait 14", "vv give Viking smith_ore", "spawn CopperOre 10", awaiting);
                Assert.Contains("One moment", g.At("smith", "/key E", "/click I brought the ore", "/screen", "/key Escape"));
                Assert.Contains("Copper Ore x10", g.Do("/inv", (Action)(() => VillageClient.BusyUntil = 0f)));
                Assert.Contains("Task completed: Ore for the forge", g.At("smith", "/key E", "/click I brought the ore", "/wait 1"));
            }
            // The log is read after the game is disposed, so it holds the entry for the last
            // chapter.
            Assert.Contains("completed saga_3", File.ReadAllText(Path.Combine(TestGame.Config(root), "VikingsVillage", "Village.log")));
            // A new run on the same root must load 5 finished tasks, 1 tale and reputation 2555,
            // which is above the 2480 set earlier because of the rewards paid after it.
            string again = TestGame.Run(root, false, "vv players");
            Assert.Contains("Viking: rep 2555 (Kin), done 5, active 0, tales 1", again);
        }

        [Fact]
        public void SideTasks_KeepToTheirLimits_RewardsScale_AndTheWrongVillagerIsRefused()
        {
            string root = TestGame.NewRoot();
            // Custom content lets the brewer claim the hunter's task and adds a key quest, t_key,
            // that the hunter receives.
            string custom = Directory.CreateDirectory(Path.Combine(TestGame.Config(root), "VikingsVillage", "custom")).FullName;
            File.WriteAllText(Path.Combine(custom, "brewer.yml"),
                "dialogues:\n  brewer:\n    nodes:\n      start:\n        hub: true\n        texts: [\"Hm?\"]\n        options:\n" +
                "          - text: The boars are dead.\n            do: [\"complete:hunter_boars\"]\n" +
                "          - text: Berries, then.\n            do: [\"start:brewer_berries\"]\n" +
                "quests:\n  t_key:\n    title: Keyed\n    chain: saga\n    giver: jarl\n    turn_in: hunter\n    objectives:\n      - type: key\n        target: VV_Rep1\n");
            using var g = new TestGame.Game(root);
            g.Do("vv reload", "/set DialogueTypingSpeed 0", "vv spawn hunter", "goto 0 15", "vv spawn brewer", "goto 0 30", "vv spawn skald", "/wait 14");
            // Counts every live villager whose hover text offers a task.
            Func<int> offers = () => Villager.All.Count(v => v != null && v.GetHoverText().Contains("Has a task for you"));
            Assert.Equal(2, offers());   // SideQuestsAtOnce: two of the three side tasks
            // After the limit drops to 1, the wait lets the offers update to one villager.
            g.Do("/set SideQuestsAtOnce 1", "/wait 61");
            Assert.Equal(1, offers());

            g.Do("vv give Viking hunter_boars", "/kill Boar", "/kill Boar", "/kill Boar", "/kill Boar", "/kill Boar", "/wait 3");
            // The brewer is not the villager who takes this task, so the player is sent to report
            // elsewhere.
            Assert.Contains("Report this to", g.At("brewer", "/key E", "/click The boars are dead", "/wait 1", "/key Escape"));

            // With multiplier 2 the 10 reputation doubles to 20 but is capped at the daily 15. The
            // start of 290 plus 15 gives the 305 tier.
            g.Do("/set RewardMultiplier 2", "/set DailyReputationLimit 15", "/set DailySideTasks 1", "vv rep Viking 290");
            string paid = g.At("hunter", "/key E", "/click Boars in the barley", "/click It's done", "/wait 1", "/key Escape");
            Assert.Contains("+30 coins", paid);
            Assert.Contains("+15 reputation", paid);   // 2 × 10, held to the daily 15
            // One side task a day is allowed and it has already been used, so starting another is
            // refused.
            Assert.Contains("You have done enough tasks for today (1)", g.At("brewer", "/key E", "/click Berries, then", "/wait 1", "/key Escape"));
            // The tier reached (305) handed the player key VV_Rep1, which a key objective counts.
            Assert.Contains("Task completed: Keyed", g.Do("vv give Viking t_key", "/wait 21") + g.At("hunter", "/key E", "/click Keyed", "/click It's done", "/wait 1"));
            File.Delete(Path.Combine(custom, "brewer.yml"));
            // Reload after deleting the file removes the custom dialogue for the tests that
            // follow.
            g.Do("vv reload");   // the content stays with the process: the next world should not have this dialogue
        }

        [Fact]
        public void AnUnreadableSagaFile_IsKeptAside_AndTheWorldStartsClean()
        {
            string root = TestGame.NewRoot();
            string dir = Path.Combine(TestGame.Config(root), "VikingsVillage");
            Directory.CreateDirectory(dir);
            // Writes a save that contains one saga for "Ragnar" and then cuts off in a way the
            // loader cannot read.
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(2);
            new Saga { Pid = 42, Name = "Ragnar", Rep = 120 }.Write(pkg);
            pkg.Write("cut short");
            File.WriteAllBytes(Path.Combine(dir, "Village.dat"), pkg.GetArray());

            string log = TestGame.Run(root, false, "/wait 2", "vv players");
            // The broken file is copied to exactly one "Village.dat.broken-*" file and the world
            // starts with no sagas.
            Assert.Contains("copy saved as", log);
            Assert.Single(Directory.GetFiles(dir, "Village.dat.broken-*"));
            Assert.DoesNotContain("Ragnar", log);
        }

        [Fact]
        public void AdminCommands_GoThroughTheServer_WhoMayUseThem()
        {
            string root = TestGame.NewRoot();
            // These commands run with no client flag and are accepted.
            string log = TestGame.Run(root, false, "vv give Viking hunter_boars", "vv finish Viking newcomer_1", "vv flag Viking seen_it",
                "vv rep Viking 350", "vv players", "vv reset Viking", "vv players", "vv rep Nobody 5", "vv reload");
            Assert.Contains("Viking: rep 350 (Guest)", log);
            // "active 1" is the hunter_boars task given above.
            Assert.Contains("active 1", log);
            // Reset clears reputation, finished tasks, active tasks and tales.
            Assert.Contains("Viking: rep 0 (Stranger), done 0, active 0, tales 0", log);
            Assert.Contains("No player named Nobody.", log);
            Assert.Contains("Village content reloaded", log);

            // A client run is refused until its ID is in adminlist.txt.
            string guest = TestGame.Run(root, true, "vv players", "/wait 1", "vv spawn jarl");
            Assert.Contains("[TopLeft] Only server admins can do that.", guest);
            Assert.Contains("Your ID: " + Rpc.LocalId(), guest);
            // Adds only the part of the ID after the first '_', which must still be accepted.
            File.AppendAllText(Path.Combine(root, "adminlist.txt"), Rpc.LocalId().Substring(Rpc.LocalId().IndexOf('_') + 1) + "\n");
            Assert.Contains("Viking: rep", TestGame.Run(root, true, "vv players"));

            // A client on another machine: adminlist.txt or ExtraAdmins, with or without "Steam_".
            using var g = new TestGame.Game(root);
            // A fake remote peer with uid 77 and host name "Steam_555".
            var peer = new ZNetPeer { m_uid = 77, m_socket = new ZNetPeer.Socket { m_hostName = "Steam_555" } };
            ZNet.instance.m_peers.Add(peer);
            // Sets ExtraAdmins, routes VV_AdminCheck with peer 77, and returns the bool from the
            // latest VV_AdminState message the peer received.
            Func<string, bool> ask = extra =>
            {
                g.Do("/set ExtraAdmins " + extra);
                ZRoutedRpc.instance.Route(77, ZDOMan.GetSessionID(), ZDOID.None, "VV_AdminCheck", new object[0]);
                return peer.m_received.Last(m => m.Key == "VV_AdminState").Value.ReadBool();
            };
            // The ID matches with or without "Steam_". The last false shows the setting is read on
            // every check.
            Assert.False(ask(""));
            Assert.True(ask("555"));
            Assert.True(ask("Steam_555"));
            Assert.False(ask(""));
            // With ExtraAdmins empty, an admin command from the peer fails with "admin_only".
            ZRoutedRpc.instance.Route(77, ZDOMan.GetSessionID(), ZDOID.None, "VV_Admin", new object[] { "players" });
            ZPackage result = peer.m_received.Last(m => m.Key == "VV_Result").Value.ReadPackage();
            Assert.False(result.ReadBool());
            Assert.Equal("admin_only", result.ReadString());
        }

        [Fact]
        public void Talk_AfterTheLanguageIsSwitched_NamesTheRoleInTheNewLanguage()
        {
            using var g = new TestGame.Game(TestGame.NewRoot());
            // The role title follows the language setting.
            g.Do("vv spawn smith", "/wait 14", "/set LanguageMode Polish", "/wait 1");
            Assert.Contains("Kowal  ·  Northarun", g.At("smith", "/key E", "/screen"));   // not "Smith"
            // Changing the language while the window is open updates the title.
            Assert.Contains("Smith  ·  Northarun", g.Do("/set LanguageMode English", "/screen"));   // switched while open
        }
    }
}
