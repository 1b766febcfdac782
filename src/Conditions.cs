/*
 * Decides whether quest conditions, objectives and offers hold for a character. Callers build a
 * CondCtx with live game facts and pass it, with the character's Saga and the loaded Content, into
 * All, One, IsReady or Available. One strips negation, Eval answers each token from those three
 * sources, and Compare reads the numeric tests. ObjectiveDone and IsReady judge a quest's
 * objectives. Available adds the offer rules, such as repeat timing and today's side offers,
 * before checking the quest's own conditions. The only shared state is the static Tiers table,
 * which Tier reads and SetTiers replaces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VikingsVillage
{
    // The only evaluator for these syntaxes: "quest:<id>", "done:<id>",
    // "ready:<id>" (every objective met), "flag:<name>", "tale:<id>",
    // "key:<key>", "patron:<role|any>", "mod:<name>", "step:<chain>:<n>",
    // "time:<day|night>", "role:<role>", "item:<prefab>[:<n>]", "rep>=<n>",
    // "tier>=<n>" and "guild". A "!" prefix negates. Unknown tokens log and
    // FAIL, so a typo yields a blocked quest rather than a free one.
    internal class CondCtx
    {
        /// <summary>
        /// Live facts for one evaluation; ItemCount and HasKeyLive may be left null, and the checks
        /// that use them then fall back to saved state or to a fixed answer.
        /// </summary>
        public bool InGuild;
        public bool IsServer;
        public Func<string, int> ItemCount;
        public Func<string, bool> HasKeyLive;
        public string NpcRole = "";
        public string Patron = "";
        public string TimeOfDay = "day";
    }

    internal static class Cond
    {
        // Reputation needed for tiers 1 to 4; SetTiers can replace them.
        public static int[] Tiers = new[] { 100, 300, 700, 1500 };

        /// <summary>
        /// Scans every threshold without stopping, so the result is the last index reached plus
        /// one. With the defaults, a reputation of 350 clears 100 and 300 and gives tier 2, while
        /// anything below 100 gives 0.
        /// </summary>
        public static int Tier(int rep)
        {
            int tier = 0;
            for (int i = 0; i < Tiers.Length; i++)
            {
                if (rep >= Tiers[i])
                {
                    tier = i + 1;
                }
            }
            return tier;
        }

        /// <summary>
        /// Takes only positive integers that are each larger than the last value kept, and replaces
        /// Tiers only when exactly four survive; otherwise the table stays unchanged. For example,
        /// "100,50,300,700,1500" drops 50 and yields {100,300,700,1500}, and "100,abc,300" keeps
        /// two values and changes nothing.
        /// </summary>
        public static void SetTiers(string text)
        {
            List<int> parts = new List<int>();
            foreach (string p in (text ?? "").Split(','))
            {
                int v;
                if (int.TryParse(p.Trim(), out v) && v > 0 && (parts.Count == 0 || v > parts[parts.Count - 1]))
                {
                    parts.Add(v);
                }
            }
            if (parts.Count == 4)
            {
                Tiers = parts.ToArray();
            }
        }

        /// <summary>
        /// A null or empty list passes, and evaluation stops at the first condition that fails.
        /// </summary>
        public static bool All(List<string> conds, Saga s, Content c, CondCtx ctx)
        {
            if (conds == null)
            {
                return true;
            }
            foreach (string cond in conds)
            {
                if (!One(cond, s, c, ctx))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A blank or null condition counts as met, so empty entries in a Requires list never
        /// block.
        /// </summary>
        public static bool One(string raw, Saga s, Content c, CondCtx ctx)
        {
            string x = (raw ?? "").Trim();
            if (x.Length == 0)
            {
                return true;
            }
            bool neg = x[0] == '!';
            if (neg)
            {
                x = x.Substring(1).Trim();
            }
            bool? rv = Eval(x, s, c, ctx);
            // An unknown token fails even when negated.
            return rv.HasValue && (neg ? !rv.Value : rv.Value);
        }

        /// <summary>
        /// Returns null only for an unrecognised token. This lets One treat it as a failure whether
        /// or not the token was negated.
        /// </summary>
        private static bool? Eval(string x, Saga s, Content c, CondCtx ctx)
        {
            string lowX = x.ToLowerInvariant();
            int cmp;
            // rep>=50 and tier>=2 answer before the token split below.
            if (lowX.StartsWith("rep") && Compare(lowX.Substring(3), s.Rep, out cmp))
            {
                return cmp != 0;
            }
            if (lowX.StartsWith("tier") && Compare(lowX.Substring(4), Tier(s.Rep), out cmp))
            {
                return cmp != 0;
            }
            if (lowX == "guild")
            {
                return ctx.InGuild;
            }
            // The kind is matched lower-cased, but arg keeps its original case. The set and
            // dictionary lookups in Saga ignore case anyway.
            int colon = x.IndexOf(':');
            string kind = colon < 0 ? lowX : lowX.Substring(0, colon);
            string arg = colon < 0 ? "" : x.Substring(colon + 1).Trim();
            switch (kind)
            {
                case "quest":
                    return s.IsActive(arg);
                case "done":
                    return s.EverDone(arg);
                case "ready":
                    return IsReady(arg, s, c, ctx, false);
                case "flag":
                    return s.Flags.Contains(arg);
                case "tale":
                    return s.Tales.Contains(arg);
                case "key":
                    // Kept keys first, then a live check where one is given.
                    return s.Keys.Contains(arg) || (ctx.HasKeyLive != null && ctx.HasKeyLive(arg));
                case "patron":
                    return arg.Equals("any", StringComparison.OrdinalIgnoreCase)
                        ? !string.IsNullOrEmpty(ctx.Patron)
                        : string.Equals(ctx.Patron, arg, StringComparison.OrdinalIgnoreCase);
                case "mod":
                    return Integrations.HasMod(arg);
                case "step":
                {
                    // "step:main:3" holds once every chapter below 3 of the
                    // chain has a done quest; chapters whose quests all need a
                    // missing mod are skipped.
                    string[] sp = arg.Split(':');
                    int n;
                    if (sp.Length < 2 || !int.TryParse(sp[1].Trim(), out n) || c == null)
                    {
                        return false;
                    }
                    string chain = sp[0].Trim().ToLowerInvariant();
                    // With n of 1 or less the loop does not run and the step holds. A chapter with
                    // no quests in this chain never blocks. A chapter blocks only when none of its
                    // quests is done and at least one of them has its mods present.
                    for (int chapter = 1; chapter < n; chapter++)
                    {
                        bool done = false;
                        bool open = false;
                        foreach (QuestDef q in c.QuestList)
                        {
                            if (q.Chain == chain && q.Chapter == chapter)
                            {
                                if (s.EverDone(q.Id))
                                {
                                    done = true;
                                    break;
                                }
                                if (ModsOk(q, s, c, ctx))
                                {
                                    open = true;
                                }
                            }
                        }
                        if (!done && open)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                case "time":
                    return string.Equals(ctx.TimeOfDay, arg, StringComparison.OrdinalIgnoreCase);
                case "role":
                    return string.Equals(ctx.NpcRole, arg, StringComparison.OrdinalIgnoreCase);
                case "item":
                {
                    // Passes where no inventory can be counted, e.g. on the server.
                    if (ctx.IsServer || ctx.ItemCount == null)
                    {
                        return true;
                    }
                    string[] sp = arg.Split(':');
                    int n = 1;
                    if (sp.Length > 1)
                    {
                        int.TryParse(sp[1], out n);
                    }
                    return ctx.ItemCount(sp[0]) >= n;
                }
                default:
                    Plugin.Log.LogWarning("Unknown condition: " + x);
                    return null;
            }
        }

        // False when any "mod:" requirement of the quest (negated or not) fails.
        private static bool ModsOk(QuestDef q, Saga s, Content c, CondCtx ctx)
        {
            // Only "mod:" tokens are evaluated here. They go through One, so "!mod:x" is satisfied
            // when x is absent. The quest's other conditions do not affect whether a step chapter
            // counts as open.
            foreach (string cond in q.Requires)
            {
                string token = (cond ?? "").Trim().TrimStart('!').Trim();
                if (token.StartsWith("mod:", StringComparison.OrdinalIgnoreCase) && !One(cond, s, c, ctx))
                {
                    return false;
                }
            }
            return true;
        }

        // Parses ">=3" / "=0" / ">2"; an operator is required.
        private static bool Compare(string expr, int value, out int cmp)
        {
            cmp = 0;
            expr = expr.Trim();
            string op;
            // Two-character operators are tested first, so ">=3" is not read as ">" followed by
            // "=3". A lone "=" and "==" both end in the equality branch.
            if (expr.StartsWith(">=") || expr.StartsWith("<=") || expr.StartsWith("=="))
            {
                op = expr.Substring(0, 2);
            }
            else if (expr.StartsWith(">") || expr.StartsWith("<") || expr.StartsWith("="))
            {
                op = expr.Substring(0, 1);
            }
            else
            {
                return false;
            }
            int n;
            // cmp carries the comparison outcome as 1 or 0. The return value only says whether the
            // text parsed. For example, ">=3" with value 2 returns true and sets cmp to 0.
            if (!int.TryParse(expr.Substring(op.Length).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                return false;
            }
            switch (op)
            {
                case ">=":
                    cmp = value >= n ? 1 : 0;
                    break;
                case "<=":
                    cmp = value <= n ? 1 : 0;
                    break;
                case ">":
                    cmp = value > n ? 1 : 0;
                    break;
                case "<":
                    cmp = value < n ? 1 : 0;
                    break;
                default:
                    cmp = value == n ? 1 : 0;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Key and flag objectives read saved state, and for keys a live check where one is given.
        /// Any other type compares the stored progress counter at this index with Amount. A missing
        /// QuestState, or an index past the progress array, counts as 0 progress.
        /// </summary>
        public static bool ObjectiveDone(ObjectiveDef o, int index, QuestState st, Saga s, CondCtx ctx, bool countFetch)
        {
            switch (o.Type)
            {
                case "fetch":
                    // Without countFetch a fetch counts as met; otherwise the
                    // ctx's item count decides.
                    return !countFetch || (ctx.ItemCount != null && ctx.ItemCount(o.Target) >= o.Amount);
                case "key":
                    return s.Keys.Contains(o.Target) || (ctx.HasKeyLive != null && ctx.HasKeyLive(o.Target));
                case "flag":
                    return s.Flags.Contains(o.Target);
                default:
                    return st != null && st.P(index) >= o.Amount;
            }
        }

        /// <summary>
        /// The quest must be active in the Saga and resolvable through Saga.Def, which also finds
        /// contracts. A quest with no objectives is ready as soon as it is active.
        /// </summary>
        public static bool IsReady(string questId, Saga s, Content c, CondCtx ctx, bool countFetch)
        {
            QuestState st = s.Get(questId);
            if (st == null || st.Status != QuestState.Active)
            {
                return false;
            }
            QuestDef q = s.Def(questId, c);
            if (q == null)
            {
                return false;
            }
            for (int i = 0; i < q.Objectives.Count; i++)
            {
                if (!ObjectiveDone(q.Objectives[i], i, st, s, ctx, countFetch))
                {
                    return false;
                }
            }
            return true;
        }

        // What can be offered: not a contract, not already active, not done
        // when it cannot repeat (daily quests come back the next day, weekly
        // ones seven days after), and every condition true. Side quests must
        // also be among today's offers.
        public static bool Available(QuestDef q, Saga s, Content c, CondCtx ctx)
        {
            if (q == null || q.IsContract)
            {
                return false;
            }
            if (s.OfferedSide != null && !q.Story && !s.OfferedSide.Contains(q.Id))
            {
                return false;
            }
            QuestState st = s.Get(q.Id);
            if (st != null && st.Status == QuestState.Active)
            {
                return false;
            }
            // Completion rules apply only after the first completion. A Repeat value other than
            // "no", "daily" or "weekly" lets a completed quest be offered again at once.
            if (st != null && st.Completions > 0)
            {
                if (q.Repeat == "no")
                {
                    return false;
                }
                // Days are whole UTC days from Saga.Today, so a daily quest finished today
                // reappears after the next UTC midnight.
                if (q.Repeat == "daily" && st.LastDay >= Saga.Today)
                {
                    return false;
                }
                // A weekly quest reappears once seven days have passed since it was last done.
                if (q.Repeat == "weekly" && Saga.Today - st.LastDay < 7)
                {
                    return false;
                }
            }
            return All(q.Requires, s, c, ctx);
        }
    }
}
