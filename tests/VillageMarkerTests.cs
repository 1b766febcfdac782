/*
 * Plays village stones, homes and work markers through the host, then checks the log, the marker
 * objects in the scene and the identities of the villagers. Steps mix host lines with Actions and
 * Func<string> lines that read scene state mid-run into captured locals, which are asserted after
 * the run ends. Clean turns any error or exception the game logged into a failure. Several tests
 * run a second time on the same root to see what a guest, or a later start, gets from the saved
 * world.
 */
using System;
using System.Linq;
using UnityEngine;
using VikingsVillage;
using Xunit;

namespace Tests
{
    // Village stones, homes, work markers, villagers coming out, and vv list/spawn/remove/removeall.
    [Collection("Engine")]
    public class VillageMarkerTests
    {
        /// <summary>
        /// Fails if "[Error" or "[Exception" appears anywhere in the log.
        /// </summary>
        static void Clean(string log)
        {
            Assert.DoesNotContain("[Error", log);
            Assert.DoesNotContain("[Exception", log);
        }

        [Fact]
        public void Stone_AdminNamesItAndSetsTheRadius_BannerAndLeaving_WorkMarkerCycles_GuestCannotEdit()
        {
            string root = TestGame.NewRoot();
            // The stone is named and saved through its window; the generic marker's window is only
            // opened so its filter line prints; going to 300 300 and back after the wait makes the
            // village print its leaving and arrival messages.
            string log = TestGame.Run(root, false, "spawn Wood 50", "/build VV_Mark_stone", "/look VV_Mark_stone", "/key E",
                "/type Testburg", "/click 50 m", "/click Save", "/look VV_Mark_stone",
                "/build VV_Mark_generic", "/look VV_Mark_generic", "/key E",
                "goto 300 300", "/wait 21", "goto 0 8", "/wait 2");
            Assert.Contains("Testburg · radius 60 m", log);
            Assert.Contains("[Center] " + Loc.T("adm_stone_saved"), log);
            Assert.Contains(Loc.T("mark_filter", "Villager (villager)"), log);
            Assert.Contains(Loc.T("leaving_village", "Testburg"), log);
            // Coming back at 0 8 shows the banner with the name saved above and the title of level
            // 1.
            Assert.Contains("[banner] Testburg · " + VillageLevels.Title(1), log);
            Clean(log);

            // A second run on the same root as a guest: the stone's hover has an empty second
            // line, and E opens no window.
            string guest = TestGame.Run(root, true, "/look VV_Mark_stone", "/key E", "/screen");
            // Carriage returns are removed so the match holds whatever line ending the log uses.
            Assert.Contains("You look at Village stone (2.5 m): \n", guest.Replace("\r", ""));
            Assert.Contains("(no window open)", guest);
        }

        [Fact]
        public void Markers_AreDrawnOnlyWhileTheAdminHoldsAHammer_OrAlwaysWithTheSetting()
        {
            var drawn = new System.Collections.Generic.List<bool>();
            // Records whether every renderer of the single marker, inactive children included, is
            // switched on; Single throws if the scene holds no marker or more than one.
            Action look = () => drawn.Add(UnityEngine.Object.FindObjectsByType<VillageMarker>(FindObjectsSortMode.None).Single()
                .GetComponentsInChildren<Renderer>(true).All(r => r.enabled));
            // The hammer, spawned first, is what /key 1 takes up and then puts away again; the
            // setting makes the marker show with no hammer in hand.
            TestGame.Run(TestGame.NewRoot(), false, "spawn Hammer", "spawn Wood 9", "/build VV_Mark_generic", "/wait 1", look,
                "/key 1", "/wait 1", look, "/key 1", "/wait 1", look, "/set AlwaysShowMarkers true", "/wait 1", look);
            // One entry per look: no hammer, hammer held, hammer put away, setting on.
            Assert.Equal(new[] { false, true, false, true }, drawn);
        }

        [Fact]
        public void HomePanel_SavedIdentityIsTheVillagers_RemoveNeedsASecondClick()
        {
            string root = TestGame.NewRoot();
            Identity before = null, home = null, seen = null;
            // Reads the identity stored on the home marker's ZDO, so it shows what the panel saved
            // rather than the villager's copy.
            Func<Identity> homeId = () => Identity.Read(UnityEngine.Object.FindObjectsByType<VillageMarker>(FindObjectsSortMode.None).Single(m => m.Kind == "home").Zdo);
            // The Func<string> is only run when reached, after before was filled, so it clicks the
            // gender opposite to the villager's first one; New face draws a new seed, and F4 opens
            // the journal.
            string log = TestGame.Run(root, false, "spawn Wood 9", "/build VV_Mark_stone", "vv spawn villager", "/wait 14", (Action)(() => before = homeId()),
                "/look VV_Mark_home", "/key E", "/click Random", "/type Ragnhild Test", (Func<string>)(() => "/click " + Loc.T(before.Female == 1 ? "adm_female" : "adm_male")),
                "/click New face", "/click Save", "/wait 4", "vv list",
                (Action)(() => { home = homeId(); seen = Villager.All.Single(v => v != null).Id; }), "/key F4", (Action)(() => Assert.True(JournalUI.IsOpen)));
            Assert.Contains("[Center] " + Loc.T("adm_saved", "Ragnhild Test"), log);
            Assert.Contains("Ragnhild Test — Villager", log);
            // Female is 0 or 1, so 1 - Female is the opposite gender clicked above.
            Assert.Equal(1 - before.Female, home.Female);
            Assert.NotEqual(before.Seed, home.Seed);
            // The saved identity and the one the villager in the world carries must agree on every
            // field.
            Assert.Equal((home.Name, home.Role, home.Seed, home.Female, home.Age, home.Trait), (seen.Name, seen.Role, seen.Seed, seen.Female, seen.Age, seen.Trait));
            Clean(log);

            // The first Remove only turns the button into a confirmation, shown by /screen; the
            // second removes the villager and its home.
            string rm = TestGame.Run(root, false, "/look VV_Mark_home", "/key E", "/click Remove", "/screen", "/click Remove", "/wait 3", "vv list");
            Assert.Contains("[" + Loc.T("adm_remove_confirm") + "]", rm);
            Assert.Contains("[Center] " + Loc.T("adm_removed", "Ragnhild Test"), rm);
            Assert.Contains("No villagers loaded near you.", rm);
        }

        [Fact]
        public void Villagers_ComeOutByRole_ShopPrefab_LevelWaits_CapKept_LostOnesComeBack()
        {
            string root = TestGame.NewRoot();
            string prefab = null;
            // One home every 5 m along z; with a cap of 2, the merchant and the guard come out,
            // the smith's home waits for level 2, and the villager's stays empty.
            string log = TestGame.Run(root, false, "spawn Wood 9", "/build VV_Mark_stone", "/set MaxVillagersPerVillage 2", "vv spawn merchant",
                "goto 0 -5", "vv spawn smith", "goto 0 -10", "vv spawn guard", "goto 0 -15", "vv spawn villager", "/wait 16", "vv list",
                (Action)(() => prefab = Utils.GetPrefabName(Villager.All.Single(v => v != null && v.Id.Role == "merchant").gameObject)),
                "/look VV_Mark_home", "goto 0 -5", "/look VV_Mark_home", "/look " + Shops.PrefabName("merchant"));
            Assert.Equal(Shops.PrefabName("merchant"), prefab);
            Assert.Contains("— Merchant,", log);
            Assert.Contains("— Guard,", log);
            Assert.DoesNotContain("— Villager,", log);   // the cap of 2 is reached
            Assert.DoesNotContain("— Smith,", log);
            Assert.Contains(Loc.T("mark_home_level", VillageLevels.Title(2)), log);
            // Looking at the merchant's shop prefab offers both talk and trade.
            Assert.Matches(@"\[E\] Talk \| \[Alt \+ E\] Trade", log);

            // All are lost: the others are back after a minute, the guard after GuardRespawnMinutes.
            Action lose = () => { foreach (Villager v in Villager.All.ToList()) if (v != null) ZNetScene.instance.Destroy(v.gameObject); };
            // Same root, cap raised to 3 and guard delay set to 3 minutes; the first list runs
            // right after all are destroyed, the second 70 s later, the third after 190 s in all.
            string back = TestGame.Run(root, false, "/set MaxVillagersPerVillage 3", "/set GuardRespawnMinutes 3", "/wait 14", lose,
                "/wait 5", "vv list", "skiptime 70", "/wait 5", "vv list", "skiptime 120", "/wait 5", "vv list");
            // lists[0] is what came before the first vv list, so lists[1] to lists[3] hold the
            // output of each list in turn.
            string[] lists = back.Split("vv list");
            Assert.Contains("No villagers loaded near you.", lists[1]);
            Assert.Contains("— Merchant,", lists[2]);
            Assert.Contains("— Villager,", lists[2]);
            Assert.DoesNotContain("— Guard,", lists[2]);
            Assert.Contains("— Guard,", lists[3]);
            Clean(log + back);
        }

        [Fact]
        public void Commands_SpawnListRemoveRemoveall_AndTheirMistakes()
        {
            string root = TestGame.NewRoot();
            // Mistakes first: an unknown role, vv remove with no one near; spawning without a
            // stone prints a tip; at tod 0.95 the jarl sleeps; vv remove with no name then removes
            // the nearest of the three.
            string log = TestGame.Run(root, false, "vv spawn nosuchrole", "vv remove", "vv spawn jarl", "goto 0 -6", "vv spawn child",
                "goto 0 -12", "vv spawn villager", "/wait 14", "tod 0.95", "/wait 40", "vv list",
                "vv remove nobody", "vv remove", "vv removeall 300", "vv list");
            Assert.Contains("Unknown role nosuchrole. Type: vv roles", log);
            Assert.Contains("No villager within 10 m. Use vv remove <name> or vv list.", log);
            Assert.Contains("Tip: place a Village stone", log);
            Assert.Matches(@"— Jarl, \d+ m \(sleeping\)", log);
            Assert.Contains("No villager with that name is loaded near you (vv list).", log);
            // The message is built from the localized text, with its name placeholder turned into
            // a pattern for any name that starts with a capital letter.
            Assert.Matches(System.Text.RegularExpressions.Regex.Escape(Loc.T("adm_removed", "@")).Replace("@", "[A-Z].+"), log);
            // Three were spawned and one removed by vv remove, which leaves 2.
            Assert.Contains("Removed 2 villagers/homes within 300 m.", log);
            Assert.Contains("No villagers loaded near you.", log);
            Clean(log);

            string guest = TestGame.Run(root, true, "vv spawn jarl", "vv removeall");
            // Splitting on the text before the placeholder gives one more piece than there are
            // refusals, so 3 pieces mean both commands were refused.
            Assert.Equal(2, guest.Split(Loc.T("admin_only_id", "@").Split('@')[0]).Length - 1);
        }
    }
}
