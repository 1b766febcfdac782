/*
 * Plain data classes for village content: roles, buildings, levels, dialogue trees, quests, tales,
 * barks and hunting contracts. Fields start as empty strings, empty lists or set defaults rather
 * than null, and only ObjectiveDef, QuestDef and RewardDef carry small derived values or lookups.
 */
using System;
using System.Collections.Generic;

namespace VikingsVillage
{
    /// <summary>
    /// One villager role: its shop, dialogue, work spots, night place, outfit lists with chances
    /// and combat values.
    /// </summary>
    internal class RoleDef
    {
        public string Id = "";
        public string Title = "";
        public bool Guard;
        public string Shop = "";
        public string Dialogue = "";
        // daytime work spots
        public List<string> Work = new List<string>();
        public string Night = "home";          // home | camp
        public bool Child;
        public List<string> Chest = new List<string>();
        public List<string> Legs = new List<string>();
        public List<string> Cape = new List<string>();
        /// <summary>
        /// Cape and helmet chances are fractions, e.g. 0.3 for three in ten.
        /// </summary>
        public float CapeChance = 0.3f;
        public List<string> Helmet = new List<string>();
        public float HelmetChance = 0.15f;
        public List<string> Weapon = new List<string>();
        public List<string> Shield = new List<string>();
        public float Health = 300f;
        public int Female = -1;
        public string Order = "";
        public int Level = 1;
    }

    /// <summary>
    /// A building with its tier, the items to deliver and how often delivery gives reputation.
    /// </summary>
    internal class BuildingDef
    {
        public string Id = "";
        public string Title = "";
        public int Tier = 2;
        public List<ItemStack> Deliver = new List<ItemStack>();
        public int RepEvery = 100;
    }

    /// <summary>
    /// One village level with its deliveries; Summary may be left empty.
    /// </summary>
    internal class VillageLevelDef
    {
        public int Level = 1;
        public string Title = "";
        public string Summary = "";      // optional
        public List<ItemStack> Deliver = new List<ItemStack>();
        public int RepEvery = 25;
    }

    /// <summary>
    /// One dialogue choice: If holds its conditions, Do its actions, and Goto the next node unless
    /// End closes the talk.
    /// </summary>
    internal class OptionDef
    {
        public int Index;
        public string Text = "";
        public bool End;
        public List<string> If = new List<string>();
        public List<string> Do = new List<string>();
        public string Goto = "";
    }

    internal class NodeDef
    {
        public string Id = "";
        public bool Hub;
        public List<string> Texts = new List<string>();
        public List<OptionDef> Options = new List<OptionDef>();
    }

    /// <summary>
    /// Nodes are looked up by id, with Start naming the first one.
    /// </summary>
    internal class DialogueDef
    {
        public string Id = "";
        public string Start = "start";
        public Dictionary<string, NodeDef> Nodes = new Dictionary<string, NodeDef>();
    }

    /// <summary>
    /// One quest objective; Target may hold several roles joined by a bar.
    /// </summary>
    internal class ObjectiveDef
    {
        public string Type = "";
        public string Target = "";
        public int Amount = 1;
        public string Label = "";
        public float Radius = 40f;
        public string Text = "";
        /// <summary>
        /// Split again on every read, dropping empty parts, e.g. "smith||jarl" gives smith and
        /// jarl.
        /// </summary>
        public string[] TalkRoles { get { return Target.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries); } }
        /// <summary>
        /// Null or empty roles never match; names are trimmed and compared without case.
        /// </summary>
        public bool TalksTo(string role)
        {
            if (string.IsNullOrEmpty(role)) return false;
            foreach (string r in TalkRoles) if (string.Equals(r.Trim(), role, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        public Dictionary<string, string> AltText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Text for a role from AltText, matched without case; a null role or one with no entry
        /// gets Text.
        /// </summary>
        public string TextFor(string role)
        {
            string t;
            return role != null && AltText.TryGetValue(role, out t) ? t : Text;
        }
    }

    internal class ItemStack
    {
        public string Prefab = "";
        public int Amount = 1;
    }

    /// <summary>
    /// A quest's reward; IsEmpty tells whether it grants anything among the fields it checks.
    /// </summary>
    internal class RewardDef
    {
        public int Coins;
        public List<ItemStack> Items = new List<ItemStack>();
        public int Rep;
        public int Favor;
        public List<string> PlayerKeys = new List<string>();
        public List<string> Flags = new List<string>();
        public List<string> Tales = new List<string>();
        public int GuildXp;              // XP in the player's own guild
        public bool IsEmpty { get { return Coins == 0 && Items.Count == 0 && Rep == 0 && Favor == 0 && GuildXp == 0 && PlayerKeys.Count == 0 && Tales.Count == 0; } }
    }

    internal class QuestDef
    {
        public string Id = "";
        public string Title = "";
        public bool Hidden;              // shown in the log only once unlocked
        public int Order;                // sort order inside its table
        public string Giver = "";        // serf role that offers it, if any
        public bool IsContract;
        /// <summary>
        /// Falls back to the giver when TurnIn is blank.
        /// </summary>
        public string TurnInRole { get { return string.IsNullOrEmpty(TurnIn) ? Giver : TurnIn; } }
        public string TurnIn = "";       // serf role to hand it back to, when not the giver; blank = the giver
        public string Chain = "";        // saga | newcomer | own tree name
        /// <summary>
        /// True only for the saga and newcomer chains.
        /// </summary>
        public bool Story { get { return Chain == "saga" || Chain == "newcomer"; } }
        public int Chapter;              // 1..n on the saga and newcomer paths
        public string Summary = "";
        public List<string> Requires = new List<string>();   // quest ids that must be turned in first
        public string Offer = "";
        public string Accept = "";
        public string Progress = "";
        public string Complete = "";
        public string Repeat = "no";     // no | daily | weekly | always
        public List<ObjectiveDef> Objectives = new List<ObjectiveDef>();
        public RewardDef Reward = new RewardDef();
        public string Template = "";
    }

    /// <summary>
    /// A tale told by the skald by default, shown once its required ids are met, page by page.
    /// </summary>
    internal class TaleDef
    {
        public string Id = "";
        public string Title = "";
        public string Teller = "skald";
        public string Blurb = "";
        public int Order;
        public List<string> Requires = new List<string>();
        public List<string> Pages = new List<string>();
    }

    // Voice of the village: what folk say walking past each other or out at
    // work.
    internal class BarkDef
    {
        public List<string> Roles = new List<string>();
        public List<string> Traits = new List<string>();
        public string When = "any";      // day | night | any
        public string Kind = "ambient";
        public List<string> If = new List<string>();
        public List<string> Lines = new List<string>();
    }

    // Jarl's hunting notices for a village.
    internal class ContractDef
    {
        public int Tier;
        public string Id = "";        // e.g. greydwarves
        public string Kind = "kill";
        public string Title = "";
        public List<string> Targets = new List<string>();
        public int Coins = 20;
        public int Rep = 10;
        public string Giver = "jarl";
    }
}
