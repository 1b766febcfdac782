using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace VikingsVillage
{
    // Pre-generated idle lines, picked per villager. The payload is
    // "#b:bark_idx:line_idx"; Resolve() turns it into text at draw time.
    internal static class Barks
    {
        public static string Pick(Villager v, string kind, Saga saga = null, CondCtx ctx = null)
        {
            Content c = Content.Current;
            string phase = VillagerAI.PhaseNow();
            var pool = new List<string>();
            for (int i = 0; i < c.Barks.Count; i++)
            {
                var bk = c.Barks[i];
                if (bk.Kind != kind) continue;
                if (bk.Roles.Count > 0 && !Has(bk.Roles, v.Id.Role)) continue;
                if (bk.Traits.Count > 0 && !Has(bk.Traits, v.Id.Trait)) continue;
                if (bk.When != "any" && bk.When != phase) continue;
                if (bk.If.Count > 0)
                {
                    // Without a Saga or context, only world-scoped clauses can pass. Any other
                    // clause rejects the bark.
                    bool pass = (saga == null || ctx == null) ? WorldOnly(bk.If) : Cond.All(bk.If, saga, c, ctx);
                    if (!pass) continue;
                }
                // Every line of a matching bark is a separate candidate, so barks with more lines
                // are picked more often.
                for (int j = 0; j < bk.Lines.Count; j++)
                    pool.Add("#b:" + i + ":" + j);
            }
            if (pool.Count == 0) return "";

            // Don't repeat directly
            string key = v.GetInstanceID() + kind;
            // The stored value is a position in the pool, not a bark or line index. If the pool
            // changes between calls, the same position can name a different line.
            LastLine.TryGetValue(key, out int last);
            int pick = UnityEngine.Random.Range(0, pool.Count);
            // With more than one candidate, a pick equal to the last one moves to the next slot,
            // wrapping at the end. With no stored entry, last is 0, so a first pick of 0 also
            // moves on.
            if (pool.Count > 1 && pick == last) pick = (pick + 1) % pool.Count;
            LastLine[key] = pick;
            return pool[pick];
        }

        public static string Resolve(string token)
        {
            if (string.IsNullOrEmpty(token) || !token.StartsWith("#b:")) return token ?? "";
            string near = "";
            int bar = token.IndexOf('|');
            // The nearby name follows the first '|'. It is cut off before the index fields are
            // parsed, so it can hold ':' safely.
            if (bar >= 0) { near = token.Substring(bar + 1); token = token.Substring(0, bar); }

            string[] p = token.Substring(3).Split(':');
            int b, l;
            int part = -1;   // The part index is optional.
            if (p.Length < 2 || !int.TryParse(p[0], out b) || !int.TryParse(p[1], out l)) return "";
            // If the part field does not parse, TryParse leaves part at 0, not -1, so the first
            // part is used.
            if (p.Length > 2) int.TryParse(p[2], out part);
            List<BarkDef> bs = Content.Current.Barks;
            if (b < 0 || b >= bs.Count || bs[b].Lines.Count == 0) return "";
            // The line index wraps modulo the current line count, so a token made before the
            // content changed still resolves to some line.
            string text = bs[b].Lines[l % bs[b].Lines.Count];
            if (part >= 0)
            {
                string[] f = text.Split('|');
                // A part past the end resolves to an empty string.
                text = part < f.Length ? f[part].Trim() : "";
            }
            // Falls back to the localised "traveller" when the token carried no name.
            return text.Replace("{near}", near.Length > 0 ? near : Loc.T("traveller"));
        }

        // Parts in a bark line. 1 when unsplit. 0 for a stale token whose line
        // no longer exists.
        public static int Parts(string token)
        {
            string s = Resolve(token);
            // Resolve without a part index returns the whole line, so its '|' separators give the
            // part count.
            return s.Length == 0 ? 0 : s.Split('|').Length;
        }

        private static bool Has(List<string> list, string s)
        {
            foreach (string x in list) if (string.Equals(x, s, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // A bark "if" line that only World-scoped conditions (key:, time:) can evaluate. Used when
        // no player Saga is available at selection time.
        private static bool WorldOnly(List<string> conds)
        {
            foreach (string raw in conds)
            {
                string c = raw.Trim();
                bool neg = c.StartsWith("!");
                if (neg) c = c.Substring(1);
                bool res;
                if (c.StartsWith("key:", StringComparison.OrdinalIgnoreCase)) res = VillageClient.HasKeyLive(c.Substring(4).Trim());
                else if (c.StartsWith("time:", StringComparison.OrdinalIgnoreCase)) res = VillagerAI.PhaseNow() == c.Substring(5).Trim().ToLowerInvariant();
                else return false;   // Any other clause needs a Saga the selection call does not have
                if (neg) res = !res;
                if (!res) return false;
            }
            return true;
        }

        private static readonly Dictionary<string, int> LastLine = new Dictionary<string, int>();
    }

    internal static class Dialogue
    {
        // Tokens a villager's dialogue / greeting can use.
        public static string Fill(string text, Villager npc)
        {
            // Text without '{' has no tokens and is returned as is. Null becomes "".
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text ?? "";
            var s = new StringBuilder(text);
            var p = Player.m_localPlayer;
            s.Replace("{player}", p != null ? p.GetPlayerName() : "traveller");
            if (npc != null) { s.Replace("{npc}", npc.DisplayName); s.Replace("{role}", npc.Role.Title); }
            // Places are resolved from the speaker's position, then the local player's, then the
            // world origin.
            Vector3 at = npc != null ? npc.transform.position : (p != null ? p.transform.position : Vector3.zero);
            s.Replace("{village}", Village.NameAt(at));
            // A dialogue can name another villager of a given role. {role} is the
            // asker's own role, this is someone else's. Falls back to the role's
            // title when no one of that role is near.
            foreach (string r in new[] { "jarl", "skald", "gothi", "smith", "merchant",
                                         "hunter", "brewer", "fisher", "farmer", "guard" })
            {
                string tok = "{" + r + "}";
                // The role search runs only for tokens the text contains. Each search walks every
                // villager.
                if (text.IndexOf(tok, StringComparison.Ordinal) >= 0)
                    s.Replace(tok, NameOfRole(r, at));
            }
            // {tier} is the player's reputation tier.
            s.Replace("{tier}", Loc.T("tier_" + Cond.Tier(VillageClient.Saga.Rep)));
            // {patron} is the local player's patron god.
            string god = Integrations.LocalPatron();
            s.Replace("{patron}", god.Length > 0 ? Loc.T("god_" + god) : Loc.T("no_patron"));
            return s.ToString();
        }

        // The ready villager of that role nearest `near` (within 150 m), falling back to the role's
        // title in the local language when no one of that role is here.
        public static string NameOfRole(string role, Vector3 near)
        {
            // 22500 is 150 m squared, compared against sqrMagnitude, so no square root is taken.
            Villager best = null; float bestD = 22500f;
            for (int i = 0; i < Villager.All.Count; i++)
            {
                var v = Villager.All[i];
                // Villagers that are destroyed or not yet ready are skipped.
                if (v == null || !v.Ready) continue;
                if (!string.Equals(v.Id.Role, role, StringComparison.OrdinalIgnoreCase)) continue;
                float d = (v.transform.position - near).sqrMagnitude;
                if (d < bestD) { bestD = d; best = v; }
            }
            return best != null ? best.DisplayName
                : Loc.T("the_role", Content.Current.Role(role).Title);
        }
    }
}
