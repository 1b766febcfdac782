/*
 * Builds the player-facing strings for quests: titles, objective lines with progress and done
 * markers, reward summaries, and short reference tokens expanded into names. Target names come
 * from game prefabs through the game's localization, and text templates come from Loc. Progress
 * and done state come from VillageClient.Saga, and the checks go through Cond.ObjectiveDone.
 * Content.Current supplies contract templates, roles, tales, buildings and levels. Resolve sends
 * quest and contract references through QuestFromRef, which can build a throwaway contract quest
 * so that Title and Plain can render it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace VikingsVillage
{
    // Player-facing text for quests: titles, objective lines and reward lists.
    internal static class QuestText
    {
        /// <summary>
        /// A contract takes its title from the template whose Id matches q.Template and falls back
        /// to q.Title. The {amount} and {target} placeholders are then filled from the first
        /// objective. For example, "Slay {amount} {target}" with 5 Boar renders the localized boar
        /// name after 5.
        /// </summary>
        public static string Title(QuestDef q)
        {
            if (q == null)
            {
                return "";
            }
            if (!q.IsContract)
            {
                return q.Title;
            }
            ObjectiveDef first = q.Objectives.Count > 0 ? q.Objectives[0] : null;
            string title = q.Title;
            foreach (ContractDef t in Content.Current.Contracts)
            {
                if (t.Id == q.Template)
                {
                    title = t.Title;
                    break;
                }
            }
            if (first != null)
            {
                title = title.Replace("{amount}", first.Amount.ToString()).Replace("{target}", TargetName(first));
            }
            return title;
        }

        public static string TargetName(ObjectiveDef o)
        {
            // Only the first '|'-separated alternative is named. A trailing '*' is removed from
            // the prefab, and for kill objectives it adds the "any kind" wording.
            string prefab = o.Target.Split('|')[0].Trim();
            bool anyKind = prefab.EndsWith("*");
            prefab = prefab.TrimEnd('*');
            string name = prefab;
            if (o.Type == "fetch")
            {
                ItemDrop drop = ItemRecord.PrefabDrop(prefab);
                if (drop != null)
                {
                    name = Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
                }
            }
            else if (o.Type == "kill")
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                Character ch = go != null ? go.GetComponent<Character>() : null;
                if (ch != null)
                {
                    name = Localization.instance.Localize(ch.m_name);
                }
                if (anyKind)
                {
                    name = Loc.T("obj_any_kind", name);
                }
            }
            else if (o.Type == "biome")
            {
                string biome = Localization.instance.Localize("$biome_" + prefab.ToLowerInvariant());
                // A localized result starting with '[' is taken as an unresolved key, and the
                // prefab name is kept instead.
                if (!biome.StartsWith("["))
                {
                    name = biome;
                }
            }
            else if (o.Type == "talk")
            {
                name = Content.Current.Role(prefab).Title;
            }
            return name;
        }

        public static string Objective(ObjectiveDef o, int index, QuestState st, bool showProgress)
        {
            Saga saga = VillageClient.Saga;
            CondCtx ctx = VillageClient.Ctx("");
            // countFetch is true here, so a fetch objective shows as done only when the inventory
            // holds enough.
            bool done = st != null && Cond.ObjectiveDone(o, index, st, saga, ctx, true);
            string text = Plain(o);
            if (showProgress && st != null)
            {
                if (o.Type == "kill")
                {
                    // Counts are capped at Amount, so 7 kills against 5 shows "5/5".
                    text = text + "  " + Math.Min(st.P(index), o.Amount) + "/" + o.Amount;
                }
                else if (o.Type == "fetch")
                {
                    text = text + "  " + Math.Min(VillageClient.ItemCount(o.Target), o.Amount) + "/" + o.Amount;
                }
            }
            else if (o.Amount > 1)
            {
                if (o.Type == "kill" || o.Type == "fetch")
                {
                    text = text + " ×" + o.Amount;
                }
            }
            // Unity rich-text colour tags. Met objectives get a '+' marker and a different colour
            // from open ones.
            return (done ? "<color=#8FD16A><b>+</b> " : "<color=#E8DCC0>• ") + text + "</color>";
        }

        public static string Plain(ObjectiveDef o)
        {
            // An authored label replaces the generated wording for every objective type.
            if (o.Label.Length > 0)
            {
                return Dialogue.Fill(o.Label, null);
            }
            string target = TargetName(o);
            switch (o.Type)
            {
                case "kill":
                    return Loc.T("obj_kill", target);
                case "fetch":
                    return Loc.T("obj_fetch", target);
                case "visit":
                    return Loc.T("obj_visit", target);
                case "biome":
                    return Loc.T("obj_biome", target);
                case "key":
                    return Loc.T("obj_key", target);
                case "talk":
                {
                    // Names are resolved relative to the local player's position, or the world
                    // origin when there is no player.
                    Vector3 pos = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                    List<string> names = new List<string>();
                    foreach (string role in o.TalkRoles)
                    {
                        names.Add(Dialogue.NameOfRole(role, pos));
                    }
                    return Loc.T("obj_talk", string.Join(" / ", names.ToArray()));
                }
                default:
                    return target;
            }
        }

        // Expands "#q:<id>", "#c:<contract ref>", "#t:<tale>", "#r:<role>",
        // "#u:<building>", "#l:<level>" and "#o:<index>:<quest ref>" into
        // display text. Anything else, or anything that fails, stays as given.
        public static string Resolve(string text)
        {
            // Only text shaped like "#x:..." is expanded. Anything else is returned untouched.
            if (string.IsNullOrEmpty(text) || text[0] != '#' || text.Length < 3 || text[2] != ':')
            {
                return text;
            }
            try
            {
                Content c = Content.Current;
                string arg = text.Substring(3);
                switch (text[1])
                {
                    case 'c':
                    // The whole text, prefix included, is passed on, because QuestFromRef chooses
                    // its path from the "#q:" or "#c:" prefix.
                    case 'q':
                    {
                        QuestDef q = QuestFromRef(text);
                        return q != null ? Title(q) : arg;
                    }
                    case 't':
                    {
                        TaleDef tale = c.Tale(arg);
                        return tale != null ? Dialogue.Fill(tale.Title, null) : arg;
                    }
                    case 'r':
                        return c.Role(arg).Title;
                    case 'u':
                    {
                        BuildingDef building = c.Building(arg);
                        return building != null ? building.Title : arg;
                    }
                    case 'l':
                    {
                        int n;
                        VillageLevelDef level = int.TryParse(arg, out n) ? c.Level(n) : null;
                        return level != null ? level.Title : arg;
                    }
                    case 'o':
                    {
                        // For example, "#o:1:#q:fish" names objective 1 of the quest "fish". An
                        // index out of range yields an empty string rather than the original text.
                        int sep = arg.IndexOf(':');
                        int index;
                        if (sep < 0 || !int.TryParse(arg.Substring(0, sep), out index))
                        {
                            return arg;
                        }
                        QuestDef q = QuestFromRef(arg.Substring(sep + 1));
                        return q != null && index >= 0 && index < q.Objectives.Count ? Plain(q.Objectives[index]) : "";
                    }
                }
            }
            catch
            {
            }
            return text;
        }

        private static QuestDef QuestFromRef(string r)
        {
            if (r.StartsWith("#q:"))
            {
                // Saga.Def is tried first so that contracts held by this character resolve. The
                // direct content lookup is kept as a second attempt.
                return VillageClient.Saga.Def(r.Substring(3), Content.Current) ?? Content.Current.Quest(r.Substring(3));
            }
            if (!r.StartsWith("#c:"))
            {
                return null;
            }
            // The layout is "#c:<template>:<kind>:<target>:<amount>". For example,
            // "#c:hunt:kill:Boar:5" builds a kill-5-Boar contract whose title comes from the
            // "hunt" template. Missing parts default to kind "kill" and an amount of 1.
            string[] parts = r.Substring(3).Split(':');
            ContractInst x = new ContractInst
            {
                Template = parts.Length > 0 ? parts[0] : "",
                Kind = parts.Length > 1 ? parts[1] : "kill",
                Target = parts.Length > 2 ? parts[2] : ""
            };
            int amount = 1;
            if (parts.Length > 3)
            {
                int.TryParse(parts[3], out amount);
            }
            x.Amount = amount;
            return x.ToQuest();
        }

        public static string Objectives(QuestDef q, QuestState st, bool showProgress)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < q.Objectives.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append('\n');
                }
                sb.Append(Objective(q.Objectives[i], i, st, showProgress));
            }
            return sb.ToString();
        }

        public static string Rewards(QuestDef q)
        {
            RewardDef r = q.Reward;
            StringBuilder sb = new StringBuilder();
            if (r.Coins > 0)
            {
                // The coin line's wording depends on whether coins go to the bank.
                Add(sb, Loc.T(VillageClient.CoinsToBank ? "rw_coins_bank" : "rw_coins", r.Coins));
            }
            foreach (ItemStack item in r.Items)
            {
                ItemDrop drop = ItemRecord.PrefabDrop(item.Prefab);
                Add(sb, (drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : item.Prefab)
                    + (item.Amount > 1 ? " ×" + item.Amount : ""));
            }
            if (r.Rep > 0)
            {
                Add(sb, Loc.T("rw_rep", r.Rep));
            }
            // Favor and guild XP appear only when the matching mod is detected. Tales whose id
            // does not resolve are left out.
            if (r.Favor > 0 && Integrations.HasMod("gods"))
            {
                Add(sb, Loc.T("rw_favor", r.Favor));
            }
            if (r.GuildXp > 0 && Integrations.HasMod("guilds"))
            {
                Add(sb, Loc.T("rw_guildxp", r.GuildXp));
            }
            foreach (string id in r.Tales)
            {
                TaleDef tale = Content.Current.Tale(id);
                if (tale != null)
                {
                    Add(sb, Loc.T("rw_tale", tale.Title));
                }
            }
            // Any number of player keys produces a single generic unlock line.
            if (r.PlayerKeys.Count > 0)
            {
                Add(sb, Loc.T("rw_unlock"));
            }
            // When no part was added, the "no reward" text is shown instead of an empty string.
            if (sb.Length != 0)
            {
                return sb.ToString();
            }
            return Loc.T("rw_none");
        }

        /// <summary>
        /// Separates entries with " · ", but only after the first entry, so no separator leads the
        /// list.
        /// </summary>
        private static void Add(StringBuilder sb, string s)
        {
            if (sb.Length > 0)
            {
                sb.Append(" · ");
            }
            sb.Append(s);
        }
    }
}
