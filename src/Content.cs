/*
 * Turns a list of (file name, YAML text) pairs into one Content object of typed definitions, and
 * answers id lookups over it. Parse fingerprints the inputs, loads each file's YAML documents and
 * hands each top-level section to Section. Section sends list-shaped sections through Each, which
 * walks a mapping or list of entries and passes each one, wrapped in an E, to a Read* method. E
 * records every key it reads, so the keys left over come back as "unknown key" errors, including
 * those in nested mappings. Once all files are read, the role, quest and tale lists are sorted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using YamlDotNet.RepresentationModel;

namespace VikingsVillage
{
    // The village's content read from YAML: roles, names, dialogues, quests, tales, barks,
    // contracts, buildings and levels. Files are read in order and a later entry with the same id
    // replaces an earlier one. A bad file or entry is skipped and named in Errors; Parse never
    // throws on content.
    internal class Content
    {
        /// <summary>
        /// Starts as an empty set; Parse builds and returns a new object rather than filling this
        /// one.
        /// </summary>
        public static Content Current = new Content();
        /// <summary>
        /// The language Parse uses when its caller passes none; it picks the "key.&lt;lang&gt;"
        /// variants of translated texts.
        /// </summary>
        public static string ClientLang => Loc.LangCode;

        /// <summary>
        /// The inputs exactly as Parse received them, in the same order; Hash is computed over this
        /// list.
        /// </summary>
        public List<KeyValuePair<string, string>> Files = new List<KeyValuePair<string, string>>();
        public string Lang = "";
        /// <summary>
        /// The first 16 hex digits of a SHA-1 over every file name and text in order, so the same
        /// files in the same order always give the same value, and reordering them changes it.
        /// </summary>
        public string Hash = "";
        public readonly List<string> Errors = new List<string>();

        /// <summary>
        /// Keyed case-insensitively, so "Smith" and "smith" are one role; Put keeps this map and
        /// RoleList in step.
        /// </summary>
        public readonly Dictionary<string, RoleDef> Roles = new Dictionary<string, RoleDef>(StringComparer.OrdinalIgnoreCase);
        public List<RoleDef> RoleList = new List<RoleDef>();
        public readonly Dictionary<string, DialogueDef> Dialogues = new Dictionary<string, DialogueDef>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, QuestDef> Quests = new Dictionary<string, QuestDef>(StringComparer.OrdinalIgnoreCase);
        public List<QuestDef> QuestList = new List<QuestDef>();
        public readonly Dictionary<string, TaleDef> Tales = new Dictionary<string, TaleDef>(StringComparer.OrdinalIgnoreCase);
        public List<TaleDef> TaleList = new List<TaleDef>();
        // Indices stay fixed: "#b:i:j" tokens point into this list.
        public readonly List<BarkDef> Barks = new List<BarkDef>();
        public readonly List<ContractDef> Contracts = new List<ContractDef>();
        public readonly Dictionary<string, BuildingDef> Buildings = new Dictionary<string, BuildingDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the level number that ReadLevel parses, not by position, so gaps such as 1 and
        /// 3 are allowed.
        /// </summary>
        public readonly Dictionary<int, VillageLevelDef> Levels = new Dictionary<int, VillageLevelDef>();
        public List<string> MaleNames = new List<string>();
        public List<string> FemaleNames = new List<string>();
        public List<string> ChildNames = new List<string>();
        public List<string> Bynames = new List<string>();

        /// <summary>
        /// Returned only when the content defines no "villager" role of its own.
        /// </summary>
        private static readonly RoleDef NoRole = new RoleDef { Id = "villager", Title = "Villager" };
        /// <summary>
        /// ReadObjective checks these allowed values after lower-casing, as ReadQuest does for
        /// Repeats and ReadBark for Phases.
        /// </summary>
        private static readonly string[] ObjectiveTypes = { "kill", "fetch", "visit", "biome", "key", "talk", "flag" };
        private static readonly string[] Repeats = { "no", "daily", "weekly", "always" };
        private static readonly string[] Phases = { "any", "day", "evening", "night", "rain" };

        // ---------------------------------------------------------------- lookups

        /// <summary>Never null: an unknown or empty id gives the villager role.</summary>
        public RoleDef Role(string id)
        {
            RoleDef r;
            // The dictionary ignores case, so "GUARD" finds the role "guard".
            if (!string.IsNullOrEmpty(id) && Roles.TryGetValue(id, out r)) return r;
            // A role defined in YAML with the id "villager" takes precedence over the built-in
            // fallback.
            return Roles.TryGetValue("villager", out r) ? r : NoRole;
        }

        public DialogueDef Dialogue(string id) { return Find(Dialogues, id); }
        public QuestDef Quest(string id) { return Find(Quests, id); }
        public TaleDef Tale(string id) { return Find(Tales, id); }
        public BuildingDef Building(string id) { return Find(Buildings, id); }

        public VillageLevelDef Level(int n)
        {
            VillageLevelDef l;
            return Levels.TryGetValue(n, out l) ? l : null;
        }

        /// <summary>
        /// The highest level number, not the count: levels 1 and 5 give 5.
        /// </summary>
        public int MaxLevel { get { return Levels.Count == 0 ? 0 : Levels.Keys.Max(); } }

        private static T Find<T>(Dictionary<string, T> map, string id) where T : class
        {
            T v;
            // A null or empty id gives null without touching the dictionary, because TryGetValue
            // would throw on a null key.
            return !string.IsNullOrEmpty(id) && map.TryGetValue(id, out v) ? v : null;
        }

        // ---------------------------------------------------------------- files

        /// <summary>The default files embedded in the plug-in, as (file name, text) in name order.</summary>
        public static List<KeyValuePair<string, string>> EmbeddedFiles()
        {
            var asm = typeof(Content).Assembly;
            // Only resources ending in ".yml", in any case, are taken.
            var names = asm.GetManifestResourceNames().Where(n => n.EndsWith(".yml", StringComparison.OrdinalIgnoreCase)).ToList();
            // Ordinal sorting fixes the order in which Parse reads these files, and so decides
            // which file wins when two define the same id.
            names.Sort(StringComparer.Ordinal);
            var list = new List<KeyValuePair<string, string>>();
            foreach (string n in names)
                using (var r = new StreamReader(asm.GetManifestResourceStream(n), Encoding.UTF8))
                    list.Add(new KeyValuePair<string, string>(n, r.ReadToEnd()));
            return list;
        }

        /// <summary>"Wood:30" → Wood × 30; "Wood" → Wood × 1; null for an empty or unreadable one.</summary>
        public static ItemStack ParseStack(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return null;
            // Splitting at the last colon keeps earlier colons in the prefab: "A:B:3" gives prefab
            // "A:B" × 3, while "A:B" tries to read "B" as an amount and gives null.
            int colon = s.LastIndexOf(':');
            // With no colon, Amount keeps whatever value ItemStack starts with.
            if (colon < 0) return new ItemStack { Prefab = s };
            string prefab = s.Substring(0, colon).Trim();
            int n;
            // ":5" (empty prefab), "Wood:0", "Wood:-2" and "Wood:x" all give null; "Wood : 30" is
            // accepted because both parts are trimmed.
            if (prefab.Length == 0 || !int.TryParse(s.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 1)
                return null;
            return new ItemStack { Prefab = prefab, Amount = n };
        }

        public static Content Parse(List<KeyValuePair<string, string>> files, string lang = null)
        {
            // Null files become an empty list, and a null lang falls back to the client's
            // language.
            var c = new Content { Files = files ?? new List<KeyValuePair<string, string>>(), Lang = lang ?? ClientLang };
            var all = new StringBuilder();
            // The '\0' separators keep names and texts apart, so ("ab","c") and ("a","bc") hash
            // differently.
            foreach (var f in c.Files) all.Append(f.Key).Append('\0').Append(f.Value).Append('\0');
            using (var sha = SHA1.Create())
                c.Hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(all.ToString()))).Replace("-", "").Substring(0, 16);

            foreach (var f in c.Files)
            {
                var stream = new YamlStream();
                // A syntax error anywhere in the file fails the whole Load, so nothing from that
                // file is used, not even its earlier documents.
                try { stream.Load(new StringReader(f.Value ?? "")); }
                catch (Exception e) { c.Errors.Add(f.Key + ": " + e.Message + " (file skipped)"); continue; }
                // A file can hold several "---" documents, and each one is read as its own set of
                // sections.
                foreach (var doc in stream.Documents)
                {
                    var root = doc.RootNode as YamlMappingNode;
                    if (root == null)
                    {
                        // An empty document is skipped without an error; any other non-mapping
                        // root is reported.
                        if (!IsEmpty(doc.RootNode)) c.Errors.Add(f.Key + ": the file must be a mapping of sections (skipped)");
                        continue;
                    }
                    foreach (var sec in root.Children)
                    {
                        // A key that is not a plain scalar becomes "", which falls to the
                        // unknown-section case.
                        string name = (sec.Key as YamlScalarNode)?.Value ?? "";
                        // Entries a section stored before an exception stay in place; only the
                        // rest of that section is lost.
                        try { c.Section(f.Key, name, sec.Value); }
                        catch (Exception e) { c.Errors.Add(f.Key + ": " + name + ": " + e.Message); }
                    }
                }
            }

            // Roles with an order sort first (false before true), then by OrderComparer; OrderBy
            // is stable, so ties keep the order they were read in. For example, "10", "", "2"
            // gives "2", "10", "".
            c.RoleList = c.RoleList.OrderBy(r => r.Order.Length == 0).ThenBy(r => r.Order, OrderComparer.Instance).ToList();
            // A whole-number order, where missing means 0; equal orders keep the order they were
            // read in.
            c.QuestList = c.QuestList.OrderBy(q => q.Order).ToList();
            c.TaleList = c.TaleList.OrderBy(t => t.Order).ToList();
            return c;
        }

        private void Section(string file, string name, YamlNode node)
        {
            switch (name)
            {
                case "roles": Each(file, name, node, "id", (id, e) => Put(Roles, RoleList, id, ReadRole(id, e))); break;
                // Dialogues have no ordered list; a later file's entry with the same id simply
                // replaces the earlier one.
                case "dialogues": Each(file, name, node, "id", (id, e) => Dialogues[id] = ReadDialogue(id, e)); break;
                case "quests": Each(file, name, node, "id", (id, e) => Put(Quests, QuestList, id, ReadQuest(id, e))); break;
                case "tales": Each(file, name, node, "id", (id, e) => Put(Tales, TaleList, id, ReadTale(id, e))); break;
                // With a null idKey no id is read, so barks are only ever appended: a later file
                // adds lines rather than overriding them, and existing indices never move.
                case "barks": Each(file, name, node, null, (id, e) => Barks.Add(ReadBark(e))); break;
                case "contracts":
                    Each(file, name, node, "id", (id, e) =>
                    {
                        ContractDef k = ReadContract(id, e);
                        // A contract with the same id, compared without case, is replaced at its
                        // old position, so the list keeps the order of first appearance.
                        int at = Contracts.FindIndex(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                        if (at >= 0) Contracts[at] = k; else Contracts.Add(k);
                    });
                    break;
                case "buildings": Each(file, name, node, "id", (id, e) => Buildings[id] = ReadBuilding(id, e)); break;
                case "levels":
                    // The key is the parsed number, not the text, so the mapping keys "2" and "02"
                    // both become level 2 and the later one wins.
                    Each(file, name, node, "level", (id, e) => { VillageLevelDef l = ReadLevel(id, e); Levels[l.Level] = l; });
                    break;
                case "names":
                {
                    // "names" is a single mapping, not a list of entries; if it is anything else,
                    // E throws and Parse records the error for the whole section.
                    var e = new E(node, Lang, file + ": names");
                    // A missing key keeps the list from earlier files; a key that is present
                    // replaces that list entirely, and an empty value ("male:") clears it.
                    MaleNames = e.List("male", MaleNames);
                    FemaleNames = e.List("female", FemaleNames);
                    ChildNames = e.List("child", ChildNames);
                    Bynames = e.List("bynames", Bynames);
                    Errors.AddRange(e.Unknown());
                    break;
                }
                default: Errors.Add(file + ": unknown section '" + name + "' (skipped)"); break;
            }
        }

        // Entries as a mapping (the key is the id) or as a list (each with its own id field).
        private void Each(string file, string section, YamlNode node, string idKey, Action<string, E> read)
        {
            // A section that is present but empty (null or "") is ignored silently.
            if (IsEmpty(node)) return;
            if (!(node is YamlMappingNode) && !(node is YamlSequenceNode))
            { Errors.Add(file + ": " + section + " must be a list or a mapping (skipped)"); return; }
            int i = 0;
            foreach (var it in Items(node))
            {
                // Errors name an entry by its key in quotes (mapping form) or its index in
                // brackets (list form); i counts every item, including skipped ones.
                string where = file + ": " + section + (it.Key != null ? " '" + it.Key + "'" : "[" + i + "]");
                i++;
                try
                {
                    var e = new E(it.Value, Lang, where);
                    string id = "";
                    if (idKey != null)
                    {
                        // The id field is read even in mapping form so that it is marked as used;
                        // a mapping key, when there is one, overrides it.
                        id = e.Str(idKey);
                        if (it.Key != null) id = it.Key;
                        // A mapping key that is not a plain scalar arrives as "", so it is
                        // rejected here as well.
                        if (id.Length == 0) throw new FormatException("it has no " + idKey);
                    }
                    // Each Read* runs before anything is stored, so an entry that throws leaves no
                    // partial result behind.
                    read(id, e);
                    // Unknown keys are reported only for entries that read successfully; a failing
                    // entry reports just its error.
                    Errors.AddRange(e.Unknown());
                }
                catch (Exception ex) { Errors.Add(where + ": " + ex.Message + " (skipped)"); }
            }
        }

        private static IEnumerable<KeyValuePair<string, YamlNode>> Items(YamlNode node)
        {
            // A mapping yields its keys as ids; a sequence yields a null key, which tells Each and
            // Entries to use the entry's own id field.
            if (node is YamlMappingNode m)
                foreach (var kv in m.Children) yield return new KeyValuePair<string, YamlNode>((kv.Key as YamlScalarNode)?.Value ?? "", kv.Value);
            else if (node is YamlSequenceNode s)
                foreach (var n in s.Children) yield return new KeyValuePair<string, YamlNode>(null, n);
        }

        private static bool IsEmpty(YamlNode n)
        {
            // Null, or a scalar with no text (for example "roles:" with nothing after it), counts
            // as empty.
            return n == null || (n is YamlScalarNode s && string.IsNullOrEmpty(s.Value));
        }

        private static void Put<T>(Dictionary<string, T> map, List<T> list, string id, T v) where T : class
        {
            T old;
            // A replaced entry takes the old one's position in the list, so the list grows only
            // when an id is new.
            if (map.TryGetValue(id, out old)) list[list.IndexOf(old)] = v; else list.Add(v);
            map[id] = v;
        }

        // ---------------------------------------------------------------- entries

        private static RoleDef ReadRole(string id, E e)
        {
            var r = new RoleDef { Id = id };
            // Text looks up "title.<lang>" first, then "title", then falls back to the id itself.
            r.Title = e.Text("title", id);
            r.Guard = e.Bool("guard", false);
            r.Shop = e.Str("shop");
            r.Dialogue = e.Str("dialogue");
            r.Work = e.List("work");
            // Where a default is read from the new object, a missing or empty key keeps RoleDef's
            // initial value.
            r.Night = e.Str("night", r.Night);
            r.Child = e.Bool("child", false);
            r.Chest = e.List("chest");
            r.Legs = e.List("legs");
            r.Cape = e.List("cape");
            r.CapeChance = e.Float("cape_chance", r.CapeChance);
            r.Helmet = e.List("helmet");
            r.HelmetChance = e.Float("helmet_chance", r.HelmetChance);
            r.Weapon = e.List("weapon");
            r.Shield = e.List("shield");
            r.Health = e.Float("health", r.Health);
            r.Female = e.Int("female", r.Female);
            // A string, so that OrderComparer can compare it either as a number or as text.
            r.Order = e.Str("order");
            r.Level = e.Int("level", r.Level);
            return r;
        }

        private static DialogueDef ReadDialogue(string id, E e)
        {
            var d = new DialogueDef { Id = id, Start = e.Str("start", "start") };
            foreach (var kv in e.Entries("nodes"))
            {
                E n = kv.Value;
                // Texts is a per-language list: "texts.<lang>" takes precedence over "texts" when
                // present.
                var node = new NodeDef { Id = kv.Key, Hub = n.Bool("hub", false), Texts = n.TextList("texts") };
                foreach (YamlNode o in n.Seq("options"))
                {
                    // Made through Child so that unknown keys in an option are reported along with
                    // those of the node.
                    E x = n.Child(o, "options[" + node.Options.Count + "]");
                    node.Options.Add(new OptionDef
                    {
                        Index = node.Options.Count,
                        Text = x.Text("text"),
                        End = x.Bool("end", false),
                        If = x.List("if"),
                        Do = x.List("do"),
                        Goto = x.Str("goto"),
                    });
                }
                // A node id repeated within one dialogue replaces the earlier node.
                d.Nodes[node.Id] = node;
            }
            // A dialogue without nodes throws, so Each skips it and records why.
            if (d.Nodes.Count == 0) throw new FormatException("it has no nodes");
            return d;
        }

        private static QuestDef ReadQuest(string id, E e)
        {
            var q = new QuestDef { Id = id };
            q.Title = e.Text("title", id);
            q.Hidden = e.Bool("hidden", false);
            q.Order = e.Int("order", 0);
            q.Giver = e.Str("giver");
            q.TurnIn = e.Str("turn_in");
            // Chain and repeat are lower-cased, so "Daily" passes the Repeats check.
            q.Chain = e.Str("chain").ToLowerInvariant();
            q.Chapter = e.Int("chapter", 0);
            q.Summary = e.Text("summary");
            q.Requires = e.List("requires");
            q.Offer = e.Text("offer");
            q.Accept = e.Text("accept");
            q.Progress = e.Text("progress");
            q.Complete = e.Text("complete");
            q.Repeat = e.Str("repeat", "no").ToLowerInvariant();
            q.Template = e.Str("template");
            if (Array.IndexOf(Repeats, q.Repeat) < 0) throw new FormatException("repeat: '" + q.Repeat + "' is not no, daily, weekly or always");
            // A bad objective throws out of ReadObjective, and the whole quest is then skipped.
            foreach (YamlNode n in e.Seq("objectives")) q.Objectives.Add(ReadObjective(e, n, q.Objectives.Count));
            if (q.Objectives.Count == 0) throw new FormatException("it has no objectives");
            // An absent or empty reward leaves q.Reward as QuestDef created it.
            E r = e.Map("reward");
            if (r != null)
            {
                q.Reward.Coins = r.Int("coins", 0);
                // One item that cannot be read as Prefab:amount throws, and the whole quest is
                // skipped.
                q.Reward.Items = r.Stacks("items");
                q.Reward.Rep = r.Int("rep", 0);
                q.Reward.Favor = r.Int("favor", 0);
                q.Reward.PlayerKeys = r.List("player_keys");
                q.Reward.Flags = r.List("flags");
                q.Reward.Tales = r.List("tales");
                q.Reward.GuildXp = r.Int("guild_xp", 0);
            }
            return q;
        }

        // A mapping, or the short form "kill Boar 5".
        private static ObjectiveDef ReadObjective(E parent, YamlNode n, int i)
        {
            var o = new ObjectiveDef();
            if (n is YamlScalarNode s)
            {
                // "kill Boar 5" splits into type "kill", target "Boar" and amount 5; any further
                // words are ignored, so a target cannot contain spaces in this form.
                string[] p = (s.Value ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                o.Type = p.Length > 0 ? p[0].ToLowerInvariant() : "";
                o.Target = p.Length > 1 ? p[1] : "";
                // With only two words, Amount keeps ObjectiveDef's initial value; a third word
                // that is not a whole number throws.
                if (p.Length > 2 && !int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out o.Amount))
                    throw new FormatException("objective " + i + ": '" + p[2] + "' is not a whole number");
            }
            else
            {
                E e = parent.Child(n, "objectives[" + i + "]");
                o.Type = e.Str("type").ToLowerInvariant();
                o.Target = e.Str("target");
                // In the mapping form the amount defaults to 1.
                o.Amount = e.Int("amount", 1);
                o.Label = e.Text("label");
                o.Radius = e.Float("radius", o.Radius);
                o.Text = e.Text("text");
                // Read as text, so "alt_text.<lang>" is chosen over "alt_text"; Pairs copies every
                // key of that mapping with its single value.
                E alt = e.Map("alt_text", true);
                if (alt != null) foreach (var kv in alt.Pairs()) o.AltText[kv.Key] = kv.Value;
            }
            // These checks apply to both forms, so "kill Boar 0" and "dance Boar" are rejected
            // alike.
            if (Array.IndexOf(ObjectiveTypes, o.Type) < 0) throw new FormatException("objective " + i + ": unknown type '" + o.Type + "'");
            if (o.Target.Length == 0) throw new FormatException("objective " + i + ": no target");
            if (o.Amount < 1) throw new FormatException("objective " + i + ": the amount must be at least 1");
            return o;
        }

        private static TaleDef ReadTale(string id, E e)
        {
            var t = new TaleDef { Id = id };
            t.Title = e.Text("title", id);
            t.Teller = e.Str("teller", t.Teller);
            t.Blurb = e.Text("blurb");
            t.Order = e.Int("order", 0);
            t.Requires = e.List("requires");
            t.Pages = e.TextList("pages");
            // A tale without pages is rejected and skipped.
            if (t.Pages.Count == 0) throw new FormatException("it has no pages");
            return t;
        }

        private static BarkDef ReadBark(E e)
        {
            var b = new BarkDef();
            b.Roles = e.List("roles");
            b.Traits = e.List("traits");
            // Lower-cased before the Phases check, so "Night" is accepted.
            b.When = e.Str("when", b.When).ToLowerInvariant();
            b.Kind = e.Str("kind", b.Kind).ToLowerInvariant();
            b.If = e.List("if");
            b.Lines = e.TextList("lines");
            if (Array.IndexOf(Phases, b.When) < 0) throw new FormatException("when: '" + b.When + "' is not any, day, evening, night or rain");
            if (b.Lines.Count == 0) throw new FormatException("it has no lines");
            return b;
        }

        private static ContractDef ReadContract(string id, E e)
        {
            var k = new ContractDef { Id = id };
            k.Tier = e.Int("tier", 0);
            k.Kind = e.Str("kind", k.Kind).ToLowerInvariant();
            k.Title = e.Text("title", id);
            k.Targets = e.List("targets");
            k.Coins = e.Int("coins", k.Coins);
            k.Rep = e.Int("rep", k.Rep);
            k.Giver = e.Str("giver", k.Giver);
            // A contract must name at least one target.
            if (k.Targets.Count == 0) throw new FormatException("it has no targets");
            return k;
        }

        private static BuildingDef ReadBuilding(string id, E e)
        {
            var b = new BuildingDef { Id = id };
            b.Title = e.Text("title", id);
            b.Tier = e.Int("tier", b.Tier);
            b.Deliver = e.Stacks("deliver");
            b.RepEvery = e.Int("rep_every", b.RepEvery);
            // A building must ask for at least one stack, unlike a level, which may ask for none.
            if (b.Deliver.Count == 0) throw new FormatException("it has nothing to deliver");
            if (b.RepEvery < 1) throw new FormatException("rep_every must be at least 1");
            return b;
        }

        private static VillageLevelDef ReadLevel(string id, E e)
        {
            var l = new VillageLevelDef();
            // The id is the mapping key or the "level" field's text; "0", "-1" and "two" are all
            // rejected.
            if (!int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out l.Level) || l.Level < 1)
                throw new FormatException("level must be a whole number from 1");
            l.Title = e.Text("title", id);
            l.Summary = e.Text("summary");
            // An empty deliver list is allowed here.
            l.Deliver = e.Stacks("deliver");
            l.RepEvery = e.Int("rep_every", l.RepEvery);
            if (l.RepEvery < 1) throw new FormatException("rep_every must be at least 1");
            return l;
        }

        // ---------------------------------------------------------------- reading a mapping

        // One YAML mapping: typed reads by snake_case key, "key.<lang>" for translated texts, and
        // the keys nobody read, reported as unknown.
        private sealed class E
        {
            /// <summary>
            /// Never null once the constructor returns, because a non-mapping node throws there.
            /// </summary>
            private readonly YamlMappingNode _m;
            private readonly string _lang, _where;
            /// <summary>
            /// Base key names (without any ".lang" suffix) that were asked for through Get or
            /// listed by Pairs.
            /// </summary>
            private readonly HashSet<string> _used = new HashSet<string>();
            /// <summary>
            /// Mappings opened through Child, so that Unknown can report their leftover keys too.
            /// </summary>
            private readonly List<E> _kids = new List<E>();

            public E(YamlNode node, string lang, string where)
            {
                _m = node as YamlMappingNode;
                _lang = lang;
                _where = where;
                // A list, a scalar or an empty value all throw here, so an empty list item under a
                // section is reported and skipped.
                if (_m == null) throw new FormatException("expected a mapping");
            }

            public E Child(YamlNode n, string name)
            {
                var e = new E(n, _lang, _where + ": " + name);
                _kids.Add(e);
                return e;
            }

            private YamlNode Get(string key, bool text)
            {
                // A key is marked used even when it is absent, so the keys left unmarked are
                // exactly the file's unrecognised or misspelt ones.
                _used.Add(key);
                // For text reads with Lang "de", "title.de" takes precedence over "title"; plain
                // reads never look at a suffixed key.
                return (text ? Find(key + "." + _lang) : null) ?? Find(key);
            }

            private YamlNode Find(string key)
            {
                foreach (var kv in _m.Children)
                    if ((kv.Key as YamlScalarNode)?.Value == key) return kv.Value;
                return null;
            }

            private static string AsText(YamlNode n, string key)
            {
                if (n == null) return null;
                var s = n as YamlScalarNode;
                // A list or a mapping where one value is expected throws, and the enclosing entry
                // is skipped.
                if (s == null) throw new FormatException(key + ": expected a single value");
                return s.Value ?? "";
            }

            /// <summary>
            /// Missing or empty gives def, but a whitespace-only value such as "  " is not empty
            /// and comes back as "" after trimming.
            /// </summary>
            public string Str(string key, string def = "") { string v = AsText(Get(key, false), key); return string.IsNullOrEmpty(v) ? def : v.Trim(); }
            public string Text(string key, string def = "") { string v = AsText(Get(key, true), key); return string.IsNullOrEmpty(v) ? def : v.Trim(); }

            /// <summary>
            /// Built on Str, so a missing value gives def; the invariant culture applies, and "3.0"
            /// or "1,000" throw.
            /// </summary>
            public int Int(string key, int def)
            {
                string v = Str(key);
                if (v.Length == 0) return def;
                int n;
                if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) throw new FormatException(key + ": '" + v + "' is not a whole number");
                return n;
            }

            /// <summary>
            /// The invariant culture means a decimal point, not a comma, so "1,5" throws while
            /// "1.5" and "2e-1" parse.
            /// </summary>
            public float Float(string key, float def)
            {
                string v = Str(key);
                if (v.Length == 0) return def;
                float n;
                if (!float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out n)) throw new FormatException(key + ": '" + v + "' is not a number");
                return n;
            }

            public bool Bool(string key, bool def)
            {
                // Case-insensitive: true/yes/on and false/no/off; any other text throws rather
                // than falling back to def.
                string v = Str(key).ToLowerInvariant();
                if (v.Length == 0) return def;
                if (v == "true" || v == "yes" || v == "on") return true;
                if (v == "false" || v == "no" || v == "off") return false;
                throw new FormatException(key + ": '" + v + "' is not true or false");
            }

            /// <summary>
            /// def is returned only when the key is missing; a present but empty key gives an empty
            /// list.
            /// </summary>
            public List<string> List(string key, List<string> def = null) { return ListOf(Get(key, false), key, def); }
            public List<string> TextList(string key) { return ListOf(Get(key, true), key, null); }

            // A sequence of values; a single value counts as a one-item list.
            private static List<string> ListOf(YamlNode n, string key, List<string> def)
            {
                if (n == null) return def ?? new List<string>();
                var list = new List<string>();
                if (n is YamlSequenceNode s)
                {
                    foreach (YamlNode x in s.Children)
                    {
                        string v = AsText(x, key);
                        // Blank items are dropped and the others trimmed, so [" a ", ""] gives
                        // ["a"].
                        if (v.Trim().Length > 0) list.Add(v.Trim());
                    }
                }
                else
                {
                    string v = AsText(n, key);
                    if (v.Trim().Length > 0) list.Add(v.Trim());
                }
                return list;
            }

            public List<ItemStack> Stacks(string key)
            {
                var list = new List<ItemStack>();
                // Any one unreadable item throws for the whole key, so no partial list is
                // returned.
                foreach (string s in List(key))
                {
                    ItemStack st = ParseStack(s);
                    if (st == null) throw new FormatException(key + ": '" + s + "' is not Prefab:amount");
                    list.Add(st);
                }
                return list;
            }

            public IList<YamlNode> Seq(string key)
            {
                YamlNode n = Get(key, false);
                // A missing or empty key gives no items; a non-empty single value throws rather
                // than counting as a one-item list.
                if (n == null || IsEmpty(n)) return new List<YamlNode>();
                var s = n as YamlSequenceNode;
                if (s == null) throw new FormatException(key + ": expected a list");
                return s.Children;
            }

            public E Map(string key, bool text = false)
            {
                YamlNode n = Get(key, text);
                // Registered as a child for unknown-key reporting; a non-mapping value throws in
                // E's constructor.
                return n == null || IsEmpty(n) ? null : Child(n, key);
            }

            // Keyed children: a mapping of id to entry, or a list of entries with an "id".
            public List<KeyValuePair<string, E>> Entries(string key)
            {
                YamlNode n = Get(key, false);
                var list = new List<KeyValuePair<string, E>>();
                if (n == null || IsEmpty(n)) return list;
                if (!(n is YamlMappingNode) && !(n is YamlSequenceNode)) throw new FormatException(key + ": expected a list or a mapping");
                foreach (var it in Items(n))
                {
                    E e = Child(it.Value, key + " " + (it.Key ?? "[" + list.Count + "]"));
                    // The same rule as Each: the mapping key, when there is one, takes precedence
                    // over the id field.
                    string id = e.Str("id");
                    if (it.Key != null) id = it.Key;
                    if (id.Length == 0) throw new FormatException(key + ": an entry has no id");
                    list.Add(new KeyValuePair<string, E>(id, e));
                }
                return list;
            }

            // Every key of this mapping with its single value.
            public List<KeyValuePair<string, string>> Pairs()
            {
                var list = new List<KeyValuePair<string, string>>();
                foreach (var kv in _m.Children)
                {
                    string k = (kv.Key as YamlScalarNode)?.Value ?? "";
                    // Every key is marked used, so a mapping read through Pairs never reports
                    // unknown keys at its own level.
                    _used.Add(k);
                    list.Add(new KeyValuePair<string, string>(k, (AsText(kv.Value, k) ?? "").Trim()));
                }
                return list;
            }

            public IEnumerable<string> Unknown()
            {
                if (_m != null)
                    foreach (var kv in _m.Children)
                    {
                        string k = (kv.Key as YamlScalarNode)?.Value ?? "";
                        int dot = k.IndexOf('.');
                        // Checks only the text before the first dot, so any "key.x" counts as
                        // known once "key" was read, even through a plain read such as Str; a key
                        // starting with a dot is checked whole.
                        if (!_used.Contains(dot > 0 ? k.Substring(0, dot) : k)) yield return _where + ": unknown key '" + k + "'";
                    }
                // Recurses through every mapping opened by Child, so nested options, objectives
                // and rewards are checked too.
                foreach (E kid in _kids)
                    foreach (string u in kid.Unknown()) yield return u;
            }
        }

        // Orders like "2" and "10" compare as numbers, anything else as text.
        private sealed class OrderComparer : IComparer<string>
        {
            public static readonly OrderComparer Instance = new OrderComparer();
            public int Compare(string a, string b)
            {
                double x, y;
                // Numeric only when both sides parse: "9" comes before "10", and "1e3" counts as
                // 1000; "2" against "a" compares as text, ordinally.
                if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                    return x.CompareTo(y);
                return string.CompareOrdinal(a, b);
            }
        }
    }
}
