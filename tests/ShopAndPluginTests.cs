/*
 * Checks the village shops with and without a set of other plugins from OtherMods.dll, which the
 * plugin finds by reflection and caches. Lookups resets those caches by reflection: with fresh set
 * to true, they are cleared so the next world searches again; with it set to false, every flag
 * reads as already searched and every cached member is null. ModsRoot copies OtherMods.dll into a
 * new root's plugin folder, and tests that use it restore the off state in finally so later tests
 * start without the other plugins.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using VikingsVillage;
using Xunit;

namespace Tests
{
    // The village shops, the TradersExtended files, and the other plug-ins found by reflection (stubs/OtherMods).
    [Collection("Engine")]
    public class ShopAndPluginTests
    {
        // The plug-in looks the other plug-ins up once a process (as the game starts once); the test process
        // boots many worlds, so each test says which it wants: looked up afresh, or all of them off.
        private static void Lookups(bool fresh)
        {
            // Nulls every non-public static MethodInfo field of Integrations; fields of other
            // types are left as they are.
            foreach (FieldInfo f in typeof(Integrations).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
                if (f.FieldType == typeof(MethodInfo)) f.SetValue(null, null);
            typeof(Integrations).GetField("_init", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, !fresh);
            // Each entry of the Watches array has public Searched and Field fields. A renamed
            // field makes GetField return null and the test fail with NullReferenceException.
            foreach (object w in (Array)typeof(Newcomer).GetField("Watches", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
            {
                w.GetType().GetField("Searched").SetValue(w, !fresh);
                w.GetType().GetField("Field").SetValue(w, null);
            }
            typeof(Compat).GetField("_done", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, !fresh);
        }

        private static string ModsRoot()
        {
            string root = TestGame.NewRoot();
            // The new root holds no plugin yet, so the copy cannot collide with an existing file.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "OtherMods.dll"), Path.Combine(root, "BepInEx", "plugins", "OtherMods.dll"));
            return root;
        }

        [Fact]
        public void Trade_WithoutMods_SellsTheVanillaGoods_ForCoins_AndBossKeysUnlockWares()
        {
            Lookups(false);
            string root = TestGame.NewRoot();
            using var g = new TestGame.Game(root);
            g.Do("vv spawn smith", "/wait 14");
            string store = g.At("smith", "/key Alt+E", "/click Buy Hammer", "/screen");
            Assert.Contains("Not enough coins for Hammer.", store);
            Assert.Contains(Villager.All.First(v => v.Id.Role == "smith").DisplayName + " · Smith - your coins: 0", store);
            Assert.DoesNotContain("Axe Bronze", store);

            // The player starts with 0 coins and 50 are spawned. The Hammer costs 15, leaving 35,
            // and selling the Ruby brings the total to 55, so the Ruby sold for 20.
            string bought = g.Do("spawn Coins 50", "spawn Ruby 1") + g.At("smith", "/key Alt+E", "/click Buy Hammer", "/click Sell Ruby", "/inv");
            Assert.Contains("Bought Hammer x1 for 15 coins.", bought);
            Assert.Contains("Sold Ruby x1", bought);
            Assert.Contains("Inventory: Coins x55, Hammer", bought);
            // Setting the defeated_eikthyr key unlocks the Axe Bronze ware.
            Assert.Contains("Buy Axe Bronze", g.Do("setkey defeated_eikthyr") + g.At("smith", "/key Alt+E", "/screen"));
            Assert.False(Directory.Exists(Path.Combine(TestGame.Config(root), "shudnal.TradersExtended")));
        }

        [Fact]
        public void TradersExtended_GetsTheWareFiles_NotOverwritten_WithTheReputationWares()
        {
            Lookups(true);
            try
            {
                string root = ModsRoot();
                string dir = Directory.CreateDirectory(Path.Combine(TestGame.Config(root), "shudnal.TradersExtended")).FullName;
                // A user's sell list for the smith exists before boot. The plugin still reports
                // six default lists and writes no buy list for the smith, so that shop offers
                // nothing to buy.
                File.WriteAllText(Path.Combine(dir, "VV_Smith.sell.yml"), "# mine\n");
                using var g = new TestGame.Game(root);
                Assert.Contains("Wrote 6 default TradersExtended ware lists", g.Log);
                Assert.False(File.Exists(Path.Combine(dir, "vv_smith.buy.yml")));
                string hunter = File.ReadAllText(Path.Combine(dir, "vv_hunter.buy.yml"));
                Assert.Contains("- prefab: CapeTrollHide\n  stack: 1\n  price: 260\n  requiredGlobalKey: defeated_gdking\n  requiredPlayerKey: VV_Rep2", hunter.Replace("\r", ""));

                g.Do("vv spawn smith", "goto 0 12", "vv spawn hunter", "/wait 14");
                Assert.DoesNotContain("[Buy ", g.At("smith", "/key Alt+E", "/screen"));   // no vanilla goods, no buy list of its own
                string plain = g.At("hunter", "/key Alt+E", "/screen");
                Assert.Contains("Buy Arrow Wood x20 (15 coins)", plain);
                Assert.DoesNotContain("Cape Troll Hide", plain);
                g.Do("setkey defeated_gdking");
                // The player key is added directly instead of being earned through reputation; the
                // hunter's Cape Troll Hide needs both this key and the global key set just before.
                Player.m_localPlayer.AddUniqueKey("VV_Rep2");
                Assert.Contains("Buy Cape Troll Hide x1 (260 coins)", g.At("hunter", "/key Alt+E", "/screen"));
            }
            finally { Lookups(false); }
        }

        [Fact]
        public void OtherPlugins_TakeTheRewards_AnswerTheConditions_AndLeaveVillagersAlone()
        {
            Lookups(true);
            try
            {
                string root = ModsRoot();
                string custom = Directory.CreateDirectory(Path.Combine(TestGame.Config(root), "VikingsVillage", "custom")).FullName;
                // A saga quest that requires the guild condition becomes available only after
                // "guild join wolf".
                File.WriteAllText(Path.Combine(custom, "guild.yml"),
                    "quests:\n  t_guild:\n    title: Guild business\n    chain: saga\n    giver: jarl\n    requires: [guild]\n    objectives:\n      - type: flag\n        target: ev_guild\n");
                using var g = new TestGame.Game(root);
                Assert.Contains("Villagers excluded from PassiveTree.RarityRoll:RollStars.", g.Log);
                g.Do("vv reload", "/set DialogueTypingSpeed 0", "vv spawn jarl", "goto 0 12", "vv spawn gothi", "/wait 14");

                // Accepting and then handing in the first newcomer quest pays its 10 coins into
                // the bank, so the inventory stays empty.
                g.At("jarl", "/key E", "/click A stranger", "/click I'll do it", "/key Escape", "vv journal", "/wait 1");
                string first = g.At("jarl", "/key E", "/click A stranger", "/click It's done", "/wait 1", "/inv");
                Assert.Contains("+10 coins to your bank", first);
                Assert.Contains("Inventory: empty", first);

                string market = g.At("jarl", "/key E", "/click Coin and trade", "/click I'll do it", "/key Escape", "market", "/wait 2");   // mod:marketplace
                Assert.Contains("Bank of Viking: 10 coins.", market);
                Assert.Contains("Visit the market — done!", market);   // MarketUI.IsOpen was seen
                g.At("jarl", "/key E", "/click Coin and trade", "/click It's done", "/key Escape", "gods patron thor", "/wait 1");
                string favor = g.At("jarl", "/key E", "/click The gods are watching", "/click I'll do it", "/wait 2")
                             + g.At("jarl", "/key E", "/click The gods are watching", "/click It's done", "/wait 1", "gods");
                Assert.Contains("+5 favor with Thor", favor);
                Assert.Contains("Patron of Viking: thor, favor 5.", favor);
                Assert.Contains("Thor watches over you", g.At("gothi", "/key E", "/click Which god", "/screen"));   // patron: and {patron}

                // Before the player joins a guild, the jarl does not offer the guild quest.
                Assert.DoesNotContain("Guild business", g.At("jarl", "/key E", "/screen"));
                g.Do("guild join wolf", "/wait 1");
                string guild = g.At("jarl", "/key E", "/click Guild business", "/click I'll do it", "/wait 2")
                             + g.At("jarl", "/key E", "/click Sworn companions", "/click I'll do it", "/wait 1")
                             + g.At("jarl", "/key E", "/click Sworn companions", "/click It's done", "/wait 1", "guild");
                Assert.Contains("New task: Guild business", guild);   // the guild condition
                Assert.Contains("+10 guild XP", guild);
                Assert.Contains("Guild [WOLF]: 10 XP.", guild);

                string boar = g.Do("/kill Boar");
                Assert.Contains("[Info: PassiveTree] Boar rolls a star.", boar);
                Assert.Contains("[Info: StarLevelSystem] Boar set up.", boar);
                // Exactly one log line rolls a star, the Boar's, so neither spawned villager was
                // rolled.
                Assert.Single(g.Log.Split('\n'), l => l.Contains("rolls a star"));   // not the jarl, not the gothi
                File.Delete(Path.Combine(custom, "guild.yml"));
                g.Do("vv reload");   // the content stays with the process: the next world should not have this quest
            }
            finally { Lookups(false); }
        }
    }
}
