/*
 * Tests the content loader without the engine. Content.Parse is first fed small inline YAML files.
 * These check that later files replace earlier entries, that ".pl"-style keys pick a language, and
 * that bad files and entries become messages in Errors instead of exceptions. The rest parses the
 * embedded default files in each language and checks them as data. Every id that a quest, tale,
 * bark, contract or dialogue refers to must exist, and texts may use only the placeholder tokens
 * that are filled in. Each English text must also have Polish and Vietnamese siblings that line up
 * item by item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VikingsVillage;
using Xunit;
using YamlDotNet.RepresentationModel;

namespace Tests
{
    public class ContentTests
    {
        /// <summary>
        /// The languages whose default content is parsed for the token and contract-title checks.
        /// </summary>
        private static readonly string[] Langs = { "en", "pl", "vi" };

        /// <summary>
        /// One (file name, YAML text) pair, the shape Parse takes.
        /// </summary>
        private static KeyValuePair<string, string> F(string name, string text)
        {
            return new KeyValuePair<string, string>(name, text);
        }

        /// <summary>
        /// Parses the embedded files anew on each call, in the given language.
        /// </summary>
        private static Content Defaults(string lang = "en")
        {
            return Content.Parse(Content.EmbeddedFiles(), lang);
        }

        // ------------------------------------------------------------ Parse on small texts

        private const string FileA = @"
roles:
  villager: { title: Villager, title.pl: Mieszkaniec }
  jarl: { title: Jarl, order: 2 }
quests:
  q1:
    title: First
    title.pl: Pierwsze
    giver: jarl
    objectives: [""kill Boar 3""]
  q2:
    title: Broken
    objectives:
      - { type: kill, target: Boar, amount: many }
  q3:
    title: Third
    objectives: [""visit Eikthyrnir""]
";

        /// <summary>
        /// Parsed after FileA. Here jarl is a list item with an id instead of a map key, and q1 is
        /// redefined with a long-form objective and a reward list.
        /// </summary>
        private const string FileB = @"
roles:
  - id: jarl
    title: High jarl
    title.pl: Wielki jarl
quests:
  q1:
    title: Replaced
    objectives: [{ type: fetch, target: Wood, amount: 5 }]
    reward: { items: [Wood:2, Stone] }
";

        [Fact]
        public void LaterEntryReplacesEarlierAndTranslationIsPicked()
        {
            // The list order is the load order, so b.yml wins wherever both files define an id.
            var files = new List<KeyValuePair<string, string>> { F("a.yml", FileA), F("b.yml", FileB) };
            Content pl = Content.Parse(files, "pl");
            Content en = Content.Parse(files, "en");

            Assert.Equal("Wielki jarl", pl.Role("jarl").Title);
            // "JARL" still finds jarl, so role lookup ignores case; en gets the plain title.
            Assert.Equal("High jarl", en.Role("JARL").Title);
            Assert.Equal("Mieszkaniec", pl.Role("villager").Title);
            Assert.Equal("Villager", en.Role("villager").Title);
            // Two roles: b.yml's jarl replaces a.yml's instead of adding a third.
            Assert.Equal(2, en.Roles.Count);

            // q1 of b.yml replaces q1 of a.yml wholly, in its place in the list.
            QuestDef q1 = pl.Quest("q1");
            Assert.Equal("Replaced", q1.Title);
            Assert.Equal("fetch", q1.Objectives[0].Type);
            Assert.Equal(5, q1.Objectives[0].Amount);
            // A bare "Stone" in the reward gets amount 1, while "Wood:2" keeps 2.
            Assert.Equal(new[] { "Wood:2", "Stone:1" }, q1.Reward.Items.Select(i => i.Prefab + ":" + i.Amount));
            // q2 is rejected (see the next test), so the list holds q1, in its first place, and
            // q3.
            Assert.Equal(new[] { "q1", "q3" }, en.QuestList.Select(q => q.Id));
            Assert.Equal("visit", en.Quest("q3").Objectives[0].Type);

            // Files is the very list passed in, not a copy.
            Assert.Same(files, en.Files);
            Assert.Equal("pl", pl.Lang);
            Assert.Equal("en", en.Lang);
        }

        [Fact]
        public void BadEntryIsSkippedAndNamedInErrors()
        {
            Content c = Content.Parse(new List<KeyValuePair<string, string>> { F("a.yml", FileA) }, "en");
            // q2's objective has amount "many", which is not a number, so the whole quest is
            // dropped and the error names both the file and the id.
            Assert.Null(c.Quest("q2"));
            Assert.Contains(c.Errors, e => e.Contains("a.yml") && e.Contains("q2"));
            Assert.NotNull(c.Quest("q1"));
            Assert.NotNull(c.Quest("q3"));
            // The short form "kill Boar 3" reads as type kill, target Boar, amount 3.
            Assert.Equal("kill", c.Quest("q1").Objectives[0].Type);
            Assert.Equal(3, c.Quest("q1").Objectives[0].Amount);
        }

        [Fact]
        public void BrokenFilesAndUnknownKeysAreReportedWithoutThrowing()
        {
            var files = new List<KeyValuePair<string, string>>
            {
                F("broken.yml", "roles: [\n  - id: x\n"),
                F("list.yml", "- just\n- a list\n"),
                F("odd.yml", "spells:\n  fireball: {}\nroles:\n  smith: { title: Smith, colour: red }\n  bad: [1, 2]\n"),
                F("quests.yml", "quests:\n  q: { title: Q, objectives: [\"dance Boar 1\"] }\n  r: { title: R, objectives: [\"kill Boar 1\"], repeat: sometimes }\n"),
                F("levels.yml", "levels:\n  0: { title: Zero }\n  2: { title: Two, rep_every: 0 }\n  3: { title: Three }\n"),
                F("empty.yml", ""),
            };
            // Each file has its own faults. broken.yml leaves a '[' open and list.yml's top level
            // is a list. odd.yml has an unknown section, an unknown role key and a role given as a
            // list. quests.yml has an unknown objective type and repeat value, and levels.yml a
            // level 0 and a level with rep_every 0.
            Content c = Content.Parse(files, "en");
            Assert.Contains(c.Errors, e => e.StartsWith("broken.yml"));
            Assert.Contains(c.Errors, e => e.StartsWith("list.yml"));
            Assert.Contains(c.Errors, e => e.Contains("spells"));
            Assert.Contains(c.Errors, e => e.Contains("colour"));
            Assert.Contains(c.Errors, e => e.Contains("'bad'"));
            Assert.Contains(c.Errors, e => e.Contains("dance"));
            Assert.Contains(c.Errors, e => e.Contains("sometimes"));
            // The unknown key colour is reported, yet smith is still kept.
            Assert.Equal("Smith", c.Role("smith").Title);
            Assert.Null(c.Quest("q"));
            Assert.Null(c.Quest("r"));
            Assert.Null(c.Level(0));
            Assert.Null(c.Level(2));
            Assert.Equal("Three", c.Level(3).Title);
            // MaxLevel is 3 although only one level loaded, so it is not a count of levels.
            Assert.Equal(3, c.MaxLevel);

            // A null file list gives content with no errors.
            Content none = Content.Parse(null, "en");
            Assert.Empty(none.Errors);
        }

        [Fact]
        public void ParseStackReadsPrefabAndAmount()
        {
            ItemStack s = Content.ParseStack("Wood:30");
            Assert.Equal("Wood", s.Prefab);
            Assert.Equal(30, s.Amount);
            // Amount defaults to 1 and spaces are trimmed; empty, null, a non-numeric amount or a
            // missing prefab give null.
            Assert.Equal(1, Content.ParseStack(" Stone ").Amount);
            Assert.Equal("Stone", Content.ParseStack(" Stone ").Prefab);
            Assert.Null(Content.ParseStack(""));
            Assert.Null(Content.ParseStack(null));
            Assert.Null(Content.ParseStack("Wood:lots"));
            Assert.Null(Content.ParseStack(":5"));
        }

        // ------------------------------------------------------------ the default content

        [Fact]
        public void DefaultContentParsesWithoutErrors()
        {
            Content c = Defaults("pl");
            Assert.Empty(c.Errors);
            Assert.Equal("pl", c.Lang);
            // Hash is the same for pl and en, so it does not depend on the chosen language.
            Assert.Equal(Defaults("en").Hash, c.Hash);
        }

        [Fact]
        public void OptionIndexIsItsPositionInTheNode()
        {
            foreach (DialogueDef d in Defaults().Dialogues.Values)
                foreach (NodeDef n in d.Nodes.Values)
                    for (int i = 0; i < n.Options.Count; i++) Assert.Equal(i, n.Options[i].Index);
        }

        [Fact]
        public void ListsAreSorted()
        {
            Content c = Defaults();
            // Quests and tales come sorted by their Order field.
            Assert.Equal(c.QuestList.OrderBy(q => q.Order).Select(q => q.Id), c.QuestList.Select(q => q.Id));
            Assert.Equal(c.TaleList.OrderBy(t => t.Order).Select(t => t.Id), c.TaleList.Select(t => t.Id));
            // RoleList starts with villager, ends with caravan_guard and has as many entries as
            // Roles.
            Assert.Equal("villager", c.RoleList[0].Id);
            Assert.Equal("caravan_guard", c.RoleList[c.RoleList.Count - 1].Id);
            Assert.Equal(c.Roles.Count, c.RoleList.Count);
        }

        [Fact]
        public void RolesCoverEveryJob()
        {
            Content c = Defaults();
            string[] ids = { "villager", "child", "jarl", "skald", "gothi", "smith", "merchant", "hunter", "brewer", "fisher",
                             "farmer", "guard", "woodcutter", "stonemason", "forager", "huntsman", "beekeeper", "caravaneer", "caravan_guard" };
            foreach (string id in ids) Assert.True(c.Roles.ContainsKey(id), id);
            // An unknown or empty role id falls back to villager.
            Assert.Equal("villager", c.Role("nobody").Id);
            Assert.Equal("villager", c.Role("").Id);

            // The work kinds a role may list.
            string[] kinds = { "forge", "wood", "field", "cook", "fish", "stall", "generic", "gather", "lumber", "quarry", "forage", "hunt", "apiary" };
            foreach (RoleDef r in c.RoleList)
            {
                Assert.False(string.IsNullOrEmpty(r.Title), r.Id);
                foreach (string w in r.Work) Assert.Contains(w, kinds);
                if (r.Shop.Length > 0) Assert.Contains(r.Shop, Shops.Ids);
                if (r.Dialogue.Length > 0) Assert.NotNull(c.Dialogue(r.Dialogue));
                Assert.Contains(r.Night, new[] { "home", "tavern", "camp" });
                Assert.True(r.Chest.Count > 0 && r.Legs.Count > 0, r.Id);
            }
            // Each shop id in Shops.Ids is sold by at least one role.
            foreach (string shop in Shops.Ids) Assert.Contains(c.RoleList, r => r.Shop == shop);
            Assert.Equal("caravan", c.Role("caravaneer").Shop);
            Assert.True(c.Role("guard").Guard && c.Role("caravan_guard").Guard);
            Assert.True(c.Role("child").Child);
            // child is the only role flagged Child.
            Assert.Equal(new[] { "child" }, c.RoleList.Where(r => r.Child).Select(r => r.Id));
            Assert.Contains("hunt", c.Role("huntsman").Work);

            // Levels agree with the plots the templates lay out (Buildings.cs).
            foreach (string id in new[] { "smith", "hunter", "fisher", "stonemason", "huntsman", "beekeeper" }) Assert.Equal(2, c.Role(id).Level);
            Assert.Equal(3, c.Role("gothi").Level);
            foreach (string id in new[] { "villager", "child", "jarl", "skald", "guard", "merchant", "brewer", "farmer", "woodcutter", "forager" })
                Assert.Equal(1, c.Role(id).Level);

            Assert.NotEmpty(c.MaleNames);
            Assert.NotEmpty(c.FemaleNames);
            Assert.NotEmpty(c.ChildNames);
            Assert.NotEmpty(c.Bynames);
        }

        [Fact]
        public void BuildingsAndLevels()
        {
            Content c = Defaults();
            // Each building must exist with deliveries, a positive RepEvery and a title; shrine is
            // tier 3 and the rest tier 2.
            foreach (string id in new[] { "smithy", "stall_hunter", "stall_fisher", "stonemason", "huntsman", "beekeeper", "shrine" })
            {
                BuildingDef b = c.Building(id);
                Assert.NotNull(b);
                Assert.Equal(id == "shrine" ? 3 : 2, b.Tier);
                Assert.NotEmpty(b.Deliver);
                Assert.True(b.RepEvery > 0);
                Assert.False(string.IsNullOrEmpty(b.Title));
            }
            Assert.Equal(3, c.MaxLevel);
            // Levels exist exactly for 1 to 3.
            Assert.Null(c.Level(0));
            Assert.Null(c.Level(4));
            for (int n = 1; n <= 3; n++)
            {
                VillageLevelDef l = c.Level(n);
                Assert.Equal(n, l.Level);
                Assert.False(string.IsNullOrEmpty(l.Title));
                Assert.False(string.IsNullOrEmpty(l.Summary));
                Assert.NotEmpty(l.Deliver);
                Assert.True(l.RepEvery > 0);
            }
        }

        [Fact]
        public void ContractsCoverTiersZeroToThree()
        {
            Content c = Defaults();
            // Each tier from 0 to 3 has a contract, and every contract is a kill contract given by
            // the jarl.
            for (int t = 0; t <= 3; t++) Assert.Contains(c.Contracts, k => k.Tier == t);
            foreach (ContractDef k in c.Contracts)
            {
                Assert.Equal("kill", k.Kind);
                Assert.Equal("jarl", k.Giver);
                Assert.NotEmpty(k.Targets);
                // Each target is a prefab name, a colon and two whole numbers joined by a dash,
                // such as "Boar:2-4".
                foreach (string t in k.Targets) Assert.Matches(@"^[A-Za-z_]+:\d+-\d+$", t);
                foreach (string lang in Langs)
                {
                    // In every language, the contract with the same Id keeps both {amount} and
                    // {target} in its title.
                    string title = Defaults(lang).Contracts.First(x => x.Id == k.Id).Title;
                    Assert.Contains("{amount}", title);
                    Assert.Contains("{target}", title);
                }
            }
        }

        [Fact]
        public void QuestsCoverEveryObjectiveAndReward()
        {
            Content c = Defaults();
            var types = c.QuestList.SelectMany(q => q.Objectives).Select(o => o.Type).Distinct().ToList();
            // Each objective type appears in some quest, and each reward kind in some reward.
            foreach (string t in new[] { "kill", "fetch", "visit", "biome", "key", "talk", "flag" }) Assert.Contains(t, types);

            var r = c.QuestList.Select(q => q.Reward).ToList();
            Assert.Contains(r, x => x.Coins > 0);
            Assert.Contains(r, x => x.Items.Count > 0);
            Assert.Contains(r, x => x.Rep > 0);
            Assert.Contains(r, x => x.Flags.Count > 0);
            Assert.Contains(r, x => x.Tales.Count > 0);
            Assert.Contains(r, x => x.PlayerKeys.Count > 0);
            Assert.Contains(r, x => x.Favor > 0);
            Assert.Contains(r, x => x.GuildXp > 0);

            // The newcomer chain is settled by the client's events and ends with newcomer_done.
            var newcomer = c.QuestList.Where(q => q.Chain == "newcomer").ToList();
            var flags = newcomer.SelectMany(q => q.Objectives).Where(o => o.Type == "flag").Select(o => o.Target).ToList();
            // The newcomer chain's flag objectives include each of the four ev_ flags.
            foreach (string f in new[] { "ev_journal", "ev_market", "ev_shrine", "ev_guild" }) Assert.Contains(f, flags);
            int last = newcomer.Max(q => q.Chapter);
            // Only the newcomer chain's last chapter sets newcomer_done.
            Assert.Contains("newcomer_done", newcomer.Single(q => q.Chapter == last).Reward.Flags);
            Assert.DoesNotContain(c.QuestList, q => q.Chain != "newcomer" && q.Reward.Flags.Contains("newcomer_done"));

            foreach (string chain in new[] { "newcomer", "saga" })
            {
                var chapters = c.QuestList.Where(q => q.Chain == chain).Select(q => q.Chapter).Distinct().OrderBy(n => n).ToList();
                // Chapters must run 1, 2, … with no gap. For example, chapters {1, 2, 4} would be
                // compared with Range(1, 3) = {1, 2, 3} and fail.
                Assert.Equal(Enumerable.Range(1, chapters.Count), chapters);
                Assert.True(chapters.Count >= 2, chain);
                foreach (QuestDef q in c.QuestList.Where(q => q.Chain == chain && q.Chapter > 1))
                    Assert.Contains("step:" + chain + ":" + q.Chapter, q.Requires);
            }

            var side = c.QuestList.Where(q => !q.Story).ToList();
            // Side quests come from at least three givers and include a visible daily one.
            Assert.True(side.Select(q => q.Giver).Distinct().Count() >= 3);
            Assert.Contains(side, q => q.Repeat == "daily" && !q.Hidden);
        }

        [Fact]
        public void TalesAndBarks()
        {
            Content c = Defaults();
            var skald = c.TaleList.Where(t => t.Teller == "skald").ToList();
            // The skald has at least three tales, some gated by conditions and some not.
            Assert.True(skald.Count >= 3);
            Assert.Contains(skald, t => t.Requires.Count > 0);
            Assert.Contains(skald, t => t.Requires.Count == 0);

            foreach (string k in new[] { "greet", "work", "ambient", "jest", "recital", "rounds", "chatter", "alarm", "fear" })
                Assert.Contains(c.Barks, b => b.Kind == k);
            Assert.Contains(c.Barks, b => b.Roles.Count > 0);
            Assert.Contains(c.Barks, b => b.Traits.Count > 0);
            Assert.Contains(c.Barks, b => b.When != "any");
            Assert.Contains(c.Barks, b => b.If.Count > 0);
            // Recital lines are split into parts by '|'; some recital bark must have more than one
            // part on every line.
            Assert.Contains(c.Barks, b => b.Kind == "recital" && b.Lines.All(l => l.Split('|').Length > 1));
            foreach (BarkDef b in c.Barks.Where(b => b.Kind != "greet"))
                foreach (string cond in b.If) Assert.Matches(@"^!?(key|time):", cond);
            foreach (BarkDef b in c.Barks) foreach (string t in b.Traits) Assert.Contains(t, Identity.Traits);

            // Tokens "#b:i:j[:part]" made in one language resolve in another.
            foreach (string lang in new[] { "pl", "vi" })
            {
                Content o = Defaults(lang);
                Assert.Equal(c.Barks.Count, o.Barks.Count);
                // Barks must match index by index across languages, with the same kind, line count
                // and number of '|' parts per line.
                for (int i = 0; i < c.Barks.Count; i++)
                {
                    Assert.Equal(c.Barks[i].Kind, o.Barks[i].Kind);
                    Assert.Equal(c.Barks[i].Lines.Count, o.Barks[i].Lines.Count);
                    for (int j = 0; j < c.Barks[i].Lines.Count; j++)
                        Assert.Equal(c.Barks[i].Lines[j].Split('|').Length, o.Barks[i].Lines[j].Split('|').Length);
                }
            }
        }

        [Fact]
        public void DialoguesUseEveryAction()
        {
            Content c = Defaults();
            Assert.NotNull(c.Dialogue("jarl"));
            Assert.NotNull(c.Dialogue("skald"));
            DialogueDef v = c.Dialogue("villager");
            // The villager dialogue opens on a hub node.
            Assert.True(v.Nodes[v.Start].Hub);
            var options = c.Dialogues.Values.SelectMany(d => d.Nodes.Values).SelectMany(n => n.Options).ToList();
            // The action head is the text before the first ':', e.g. "start:q1" gives "start".
            var heads = options.SelectMany(o => o.Do).Select(d => d.Split(':')[0]).Distinct().ToList();
            foreach (string h in new[] { "start", "complete", "talk", "tale", "flag", "shop", "journal" }) Assert.Contains(h, heads);
            Assert.Contains(options, o => o.If.Count > 0);
            // Some option must jump to a named node, not to an "@" target.
            Assert.Contains(options, o => o.Goto.Length > 0 && !o.Goto.StartsWith("@"));
            Assert.Contains(options, o => o.End);
        }

        // Every id the content refers to exists.
        [Fact]
        public void EveryReferenceResolves()
        {
            Content c = Defaults();
            var problems = new List<string>();
            // Check collects failures so one run reports every broken reference at once; the test
            // then asserts the list is empty.
            void Check(bool ok, string what) { if (!ok) problems.Add(what); }
            bool IsRole(string r) => c.Roles.ContainsKey(r);

            foreach (RoleDef r in c.RoleList)
                Check(r.Dialogue.Length == 0 || c.Dialogue(r.Dialogue) != null, "role " + r.Id + ": dialogue " + r.Dialogue);

            foreach (QuestDef q in c.QuestList)
            {
                Check(IsRole(q.Giver), "quest " + q.Id + ": giver " + q.Giver);
                Check(IsRole(q.TurnInRole), "quest " + q.Id + ": turn_in " + q.TurnIn);
                foreach (string cond in q.Requires) CheckCond(c, cond, "quest " + q.Id, problems);
                foreach (ObjectiveDef o in q.Objectives.Where(o => o.Type == "talk"))
                    foreach (string r in o.TalkRoles) Check(IsRole(r), "quest " + q.Id + ": talk " + r);
                foreach (string t in q.Reward.Tales) Check(c.Tale(t) != null, "quest " + q.Id + ": reward tale " + t);
                // && binds tighter than ||, so this reads "not flag, not key and not visit, or has
                // a label": objectives of those three types need a label.
                Check(q.Objectives.All(o => o.Type != "flag" && o.Type != "key" && o.Type != "visit" || o.Label.Length > 0), "quest " + q.Id + ": an objective has no label");
            }

            foreach (TaleDef t in c.TaleList)
            {
                Check(IsRole(t.Teller), "tale " + t.Id + ": teller " + t.Teller);
                foreach (string cond in t.Requires) CheckCond(c, cond, "tale " + t.Id, problems);
            }

            foreach (BarkDef b in c.Barks)
            {
                foreach (string r in b.Roles) Check(IsRole(r), "bark: role " + r);
                foreach (string cond in b.If) CheckCond(c, cond, "bark", problems);
            }

            foreach (ContractDef k in c.Contracts) Check(IsRole(k.Giver), "contract " + k.Id + ": giver " + k.Giver);

            foreach (DialogueDef d in c.Dialogues.Values)
            {
                string where = "dialogue " + d.Id;
                Check(d.Nodes.ContainsKey(d.Start), where + ": start node " + d.Start);
                // The roles that speak this dialogue.
                var speakers = c.RoleList.Where(r => string.Equals(r.Dialogue, d.Id, StringComparison.OrdinalIgnoreCase)
                    || (r.Dialogue.Length == 0 && r.Id == d.Id)).Select(r => r.Id).ToList();
                // The villager dialogue is spoken by every role without a dialogue of its own, as
                // well as by those naming "villager" exactly.
                if (d.Id == "villager") speakers = c.RoleList.Where(r => r.Dialogue.Length == 0 || r.Dialogue == "villager").Select(r => r.Id).ToList();
                Check(speakers.Count > 0, where + ": nobody speaks it");
                foreach (NodeDef n in d.Nodes.Values)
                    foreach (OptionDef o in n.Options)
                    {
                        string at = where + ": " + n.Id + "[" + o.Index + "]";
                        Check(o.Text.Length > 0, at + ": no text");
                        // A goto must be empty, a node of this dialogue, or one of @hub, @tales
                        // and @contracts.
                        Check(o.Goto.Length == 0 || d.Nodes.ContainsKey(o.Goto) || o.Goto == "@hub" || o.Goto == "@tales" || o.Goto == "@contracts", at + ": goto " + o.Goto);
                        foreach (string cond in o.If) CheckCond(c, cond, at, problems);
                        foreach (string line in o.Do)
                        {
                            int colon = line.IndexOf(':');
                            string head = colon < 0 ? line : line.Substring(0, colon);
                            // "start:q1" gives head "start" and arg "q1"; a line without ':' is
                            // all head with an empty arg.
                            string arg = colon < 0 ? "" : line.Substring(colon + 1);
                            switch (head)
                            {
                                case "start":
                                case "abandon":
                                    Check(c.Quest(arg) != null, at + ": " + line);
                                    break;
                                case "complete":
                                    // complete: the quest's turn-in role must be one of this
                                    // dialogue's speakers.
                                    Check(c.Quest(arg) != null && speakers.Contains(c.Quest(arg).TurnInRole), at + ": " + line);
                                    break;
                                case "talk":
                                    // talk: the quest needs a talk objective aimed at one of the
                                    // speakers.
                                    Check(c.Quest(arg) != null && c.Quest(arg).Objectives.Any(ob => ob.Type == "talk" && speakers.Any(ob.TalksTo)), at + ": " + line);
                                    break;
                                case "tale":
                                    // tale: the tale's teller must be a speaker.
                                    Check(c.Tale(arg) != null && speakers.Contains(c.Tale(arg).Teller), at + ": " + line);
                                    break;
                                case "flag":
                                case "unflag":
                                    Check(arg.Length > 0, at + ": " + line);
                                    break;
                                case "shop":
                                    // shop: every speaker must have a shop.
                                    Check(speakers.All(s => c.Role(s).Shop.Length > 0), at + ": shop without a shop");
                                    break;
                                case "journal":
                                    break;
                                default:
                                    // Any other head is reported as an unknown action.
                                    problems.Add(at + ": unknown action " + line);
                                    break;
                            }
                        }
                    }
            }
            Assert.Empty(problems);
        }

        private static void CheckCond(Content c, string raw, string where, List<string> problems)
        {
            // Removes surrounding spaces and every leading '!', e.g. " ! rep>=10" becomes
            // "rep>=10".
            string x = raw.Trim().TrimStart('!').Trim();
            // rep or tier compared with a whole number, such as "tier>=2", or the bare word guild,
            // needs no lookup.
            if (Regex.IsMatch(x, @"^(rep|tier)(>=|<=|==|>|<|=)\d+$") || x == "guild") return;
            int colon = x.IndexOf(':');
            string kind = colon < 0 ? x : x.Substring(0, colon);
            // "quest:q1" gives kind quest and arg q1; without a colon the whole text is the kind
            // and arg is empty.
            string arg = colon < 0 ? "" : x.Substring(colon + 1);
            bool ok;
            switch (kind)
            {
                case "quest": case "done": case "ready": ok = c.Quest(arg) != null; break;
                case "tale": ok = c.Tale(arg) != null; break;
                case "role": ok = c.Roles.ContainsKey(arg); break;
                // flag, key and item only need a non-empty argument.
                case "flag": case "key": case "item": ok = arg.Length > 0; break;
                case "patron": ok = new[] { "any", "odin", "thor", "freya", "njord", "loki" }.Contains(arg); break;
                case "mod": ok = new[] { "gods", "guilds", "marketplace", "traders", "tradersextended" }.Contains(arg); break;
                case "time": ok = new[] { "day", "evening", "night" }.Contains(arg); break;
                case "step":
                {
                    string[] p = arg.Split(':');
                    int n;
                    // "step:saga:2" gives arg "saga:2" and p = ["saga", "2"]; it is valid only if
                    // some quest is chapter 2 of chain saga.
                    ok = p.Length == 2 && int.TryParse(p[1], out n) && c.QuestList.Any(q => q.Chain == p[0] && q.Chapter == n);
                    break;
                }
                // Any other kind fails.
                default: ok = false; break;
            }
            if (!ok) problems.Add(where + ": condition " + raw);
        }

        // ------------------------------------------------------------ texts

        private static IEnumerable<KeyValuePair<string, string>> Texts(Content c)
        {
            // Texts yields each player-facing text with a category, walking the content in one
            // fixed order, so the same index means the same text in two languages.
            // TextsAreTranslated relies on this, and a value may be null, hence the ?? "" where
            // they are read.
            KeyValuePair<string, string> T(string where, string text) => new KeyValuePair<string, string>(where, text);
            foreach (RoleDef r in c.RoleList) yield return T("role", r.Title);
            foreach (DialogueDef d in c.Dialogues.Values)
                foreach (NodeDef n in d.Nodes.Values)
                {
                    foreach (string t in n.Texts) yield return T("dialogue", t);
                    foreach (OptionDef o in n.Options) yield return T("dialogue", o.Text);
                }
            foreach (QuestDef q in c.QuestList)
            {
                // The six quest texts are yielded even when empty or null.
                foreach (string t in new[] { q.Title, q.Summary, q.Offer, q.Accept, q.Progress, q.Complete }) yield return T("quest", t);
                foreach (ObjectiveDef o in q.Objectives)
                {
                    yield return T("quest", o.Label);
                    yield return T("quest", o.Text);
                    foreach (string t in o.AltText.Values) yield return T("quest", t);
                }
            }
            foreach (TaleDef t in c.TaleList)
            {
                yield return T("tale", t.Title);
                yield return T("tale", t.Blurb);
                foreach (string p in t.Pages) yield return T("tale", p);
            }
            foreach (BarkDef b in c.Barks) foreach (string l in b.Lines) yield return T("bark", l);
            foreach (ContractDef k in c.Contracts) yield return T("contract", k.Title);
            foreach (BuildingDef b in c.Buildings.Values) yield return T("building", b.Title);
            foreach (VillageLevelDef l in c.Levels.Values)
            {
                yield return T("level", l.Title);
                yield return T("level", l.Summary);
            }
        }

        [Fact]
        public void TextsUseOnlyTokensThatAreReplaced()
        {
            // Dialogue.Fill's tokens; {near} is Barks.Resolve's, {amount} and {target} QuestText.Title's.
            var fill = new[] { "player", "npc", "role", "village", "jarl", "skald", "gothi", "smith", "merchant", "hunter",
                               "brewer", "fisher", "farmer", "guard", "tier", "patron" };
            var problems = new List<string>();
            foreach (string lang in Langs)
                foreach (var t in Texts(Defaults(lang)))
                    foreach (Match m in Regex.Matches(t.Value ?? "", @"\{([^}]*)\}"))
                    {
                        string tok = m.Groups[1].Value;
                        // {near} passes only in barks and {amount} or {target} only in contract
                        // titles; any other token must be in fill.
                        bool ok = fill.Contains(tok) || (tok == "near" && t.Key == "bark") || ((tok == "amount" || tok == "target") && t.Key == "contract");
                        if (!ok) problems.Add(lang + " " + t.Key + ": {" + tok + "} in " + t.Value);
                    }
            Assert.Empty(problems);
        }

        [Fact]
        public void TextsAreTranslated()
        {
            // Polish and Vietnamese texts differ from the English ones wherever a text has more than one word (a title such as Jarl may stay).
            Content en = Defaults("en");
            foreach (string lang in new[] { "pl", "vi" })
            {
                var a = Texts(en).ToList();
                var b = Texts(Defaults(lang)).ToList();
                // Both languages must yield the same number of texts so that pairs line up by
                // index.
                Assert.Equal(a.Count, b.Count);
                for (int i = 0; i < a.Count; i++)
                    if ((a[i].Value ?? "").Trim().Contains(' ')) Assert.True(a[i].Value != b[i].Value, lang + " " + a[i].Key + ": " + a[i].Value);
            }

            // Every text key in the files has its .pl and .vi sibling, with as many items.
            var textKeys = new HashSet<string> { "title", "summary", "offer", "accept", "progress", "complete", "label", "text",
                                                 "texts", "blurb", "pages", "lines", "alt_text" };
            var problems = new List<string>();
            foreach (var f in Content.EmbeddedFiles())
            {
                var ys = new YamlStream();
                // Reads the raw YAML so keys are seen as written in the file; a file may hold
                // several documents.
                ys.Load(new StringReader(f.Value));
                foreach (var doc in ys.Documents) Walk(doc.RootNode, f.Key, textKeys, problems);
            }
            Assert.Empty(problems);
        }

        /// <summary>
        /// Walk recurses through sequences and mappings; a scalar ends the walk.
        /// </summary>
        private static void Walk(YamlNode node, string where, HashSet<string> textKeys, List<string> problems)
        {
            if (node is YamlSequenceNode s)
            {
                foreach (YamlNode n in s.Children) Walk(n, where, textKeys, problems);
                return;
            }
            if (!(node is YamlMappingNode m)) return;
            // Keys are read as scalars, and a key repeated in one mapping makes ToDictionary
            // throw.
            var keys = m.Children.ToDictionary(kv => ((YamlScalarNode)kv.Key).Value, kv => kv.Value);
            foreach (var kv in keys)
            {
                if (textKeys.Contains(kv.Key))
                    foreach (string lang in new[] { "pl", "vi" })
                    {
                        YamlNode tr;
                        // For each text key k, the same mapping must hold k.pl and k.vi. When k is
                        // a list, the sibling must be a list of the same length; when it is a map,
                        // such as alt_text, a map with as many entries.
                        if (!keys.TryGetValue(kv.Key + "." + lang, out tr)) problems.Add(where + ": " + kv.Key + " has no ." + lang);
                        else if (kv.Value is YamlSequenceNode a && (!(tr is YamlSequenceNode b) || a.Children.Count != b.Children.Count))
                            problems.Add(where + ": " + kv.Key + "." + lang + " has another number of items");
                        else if (kv.Value is YamlMappingNode ma && (!(tr is YamlMappingNode mb) || ma.Children.Count != mb.Children.Count))
                            problems.Add(where + ": " + kv.Key + "." + lang + " has other keys");
                    }
                // Keys with a '.' are the translations themselves and are not descended into;
                // other keys extend the path, e.g. "quests.yml/quests/q1".
                if (!kv.Key.Contains('.')) Walk(kv.Value, where + "/" + kv.Key, textKeys, problems);
            }
        }
    }
}
