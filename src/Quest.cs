/*
 * Holds a character's quest data and converts it to and from a ZPackage. Saga owns the flag, tale
 * and key sets, the per-quest QuestState records, pins, reputation, the contract offers and the
 * daily counters. Each Read consumes fields in exactly the order its Write produced them, so any
 * change to one must be mirrored in the other. For Saga, the leading version number controls which
 * trailing fields exist. ContractInst stores a generated contract compactly and rebuilds a
 * one-objective QuestDef from it whenever Saga.Def or the text code needs one.
 */
using System;
using System.Collections.Generic;

namespace VikingsVillage
{
    // Per-character quest progress.
    internal class QuestState
    {
        /// <summary>
        /// Status holds one of these three values. Read stores whatever integer the package
        /// contains.
        /// </summary>
        public const int None = 0, Active = 1, Done = 2;
        public string Id = "";
        /// <summary>
        /// One counter per objective, indexed like QuestDef.Objectives and read through P.
        /// </summary>
        public int[] Progress = new int[0];
        public int Status;
        public long Started;
        public int Completions;
        /// <summary>
        /// A whole-day number comparable with Saga.Today. Available uses it for the daily and
        /// weekly repeat checks.
        /// </summary>
        public int LastDay;
        public ContractInst Contract;

        public void Write(ZPackage pkg)
        {
            pkg.Write(Id);
            pkg.Write(Status);
            pkg.Write(Progress.Length);
            foreach (int p in Progress)
            {
                pkg.Write(p);
            }
            pkg.Write(Started);
            pkg.Write(Completions);
            pkg.Write(LastDay);
            // A presence flag comes before the optional contract so that Read knows whether a
            // ContractInst follows.
            pkg.Write(Contract != null);
            if (Contract != null)
            {
                Contract.Write(pkg);
            }
        }

        public static QuestState Read(ZPackage pkg)
        {
            QuestState q = new QuestState { Id = pkg.ReadString(), Status = pkg.ReadInt() };
            int n = pkg.ReadInt();
            q.Progress = new int[n];
            for (int i = 0; i < n; i++)
            {
                q.Progress[i] = pkg.ReadInt();
            }
            q.Started = pkg.ReadLong();
            q.Completions = pkg.ReadInt();
            q.LastDay = pkg.ReadInt();
            if (pkg.ReadBool())
            {
                q.Contract = ContractInst.Read(pkg);
            }
            return q;
        }

        /// <summary>
        /// Returns 0 for any index outside the array, so callers can ask about objectives that have
        /// no stored counter yet.
        /// </summary>
        public int P(int i)
        {
            return i >= 0 && i < Progress.Length ? Progress[i] : 0;
        }
    }

    // A playable contract instance. Everything needed to show target and
    // payout is stored here.
    internal class ContractInst
    {
        public string Id = "";
        public string Template = "";
        public string Kind = "kill";
        public string Target = "";
        public int Amount = 1;
        public int Coins;
        public int Rep;
        public string Title = "";
        public string Giver = "jarl";

        public void Write(ZPackage pkg)
        {
            pkg.Write(Id);
            pkg.Write(Template);
            pkg.Write(Kind);
            pkg.Write(Target);
            pkg.Write(Amount);
            pkg.Write(Coins);
            pkg.Write(Rep);
            pkg.Write(Title);
            pkg.Write(Giver);
        }

        public static ContractInst Read(ZPackage pkg)
        {
            return new ContractInst
            {
                Id = pkg.ReadString(),
                Template = pkg.ReadString(),
                Kind = pkg.ReadString(),
                Target = pkg.ReadString(),
                Amount = pkg.ReadInt(),
                Coins = pkg.ReadInt(),
                Rep = pkg.ReadInt(),
                Title = pkg.ReadString(),
                Giver = pkg.ReadString()
            };
        }

        /// <summary>
        /// Builds a new QuestDef on every call, with a single objective made from Kind, Target and
        /// Amount. IsContract makes Cond.Available reject it, and Repeat "no" means it is offered
        /// once.
        /// </summary>
        public QuestDef ToQuest()
        {
            QuestDef q = new QuestDef
            {
                Id = Id,
                IsContract = true,
                Template = Template,
                Title = Title,
                Giver = Giver,
                Chain = "contract",
                Repeat = "no"
            };
            ObjectiveDef o = new ObjectiveDef { Type = Kind, Target = Target, Amount = Amount };
            q.Objectives.Add(o);
            q.Reward.Coins = Coins;
            q.Reward.Rep = Rep;
            return q;
        }
    }

    // Everything remembered per character. Version 2 added the daily counters.
    internal class Saga
    {
        /// <summary>
        /// Read uses this number to decide whether the Day, RepToday and SideToday fields follow.
        /// </summary>
        public const int Version = 2;
        public string Name = "";
        /// <summary>
        /// These sets, and the quest dictionary, compare keys ignoring case, so "Boar" and "boar"
        /// name the same flag or quest.
        /// </summary>
        public readonly HashSet<string> Flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, QuestState> Quests = new Dictionary<string, QuestState>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Tales = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Pins = new List<string>();
        public long Pid;
        public int Rep;
        public int ContractDay;
        public int ContractTier;
        public readonly List<ContractInst> Offered = new List<ContractInst>();
        public int QuestsDone;
        public int Day;
        public int RepToday;
        public int SideToday;
        // Side quests currently on offer; null means no restriction. Not saved.
        public HashSet<string> OfferedSide;

        /// <summary>
        /// Counts whole days of DateTime ticks in UTC, so the value changes at UTC midnight and not
        /// at local midnight.
        /// </summary>
        public static int Today
        {
            get { return (int)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerDay); }
        }

        public QuestState Get(string id)
        {
            QuestState q;
            return id != null && Quests.TryGetValue(id, out q) ? q : null;
        }

        public int Status(string id)
        {
            QuestState q = Get(id);
            return q != null ? q.Status : QuestState.None;
        }

        public bool IsActive(string id)
        {
            return Status(id) == QuestState.Active;
        }

        public bool EverDone(string id)
        {
            QuestState q = Get(id);
            return q != null && q.Completions > 0;
        }

        /// <summary>
        /// Lookup order is authored content first, then a contract attached to this character's
        /// quest state, then the current contract offers. Contract ids therefore resolve both
        /// before and after they are accepted.
        /// </summary>
        public QuestDef Def(string id, Content c)
        {
            QuestDef q = c.Quest(id);
            if (q != null)
            {
                return q;
            }
            QuestState s = Get(id);
            if (s != null && s.Contract != null)
            {
                return s.Contract.ToQuest();
            }
            foreach (ContractInst x in Offered)
            {
                if (x.Id == id)
                {
                    return x.ToQuest();
                }
            }
            return null;
        }

        public void Write(ZPackage pkg)
        {
            // The version goes first so that Read can tell which trailing fields exist.
            // OfferedSide is not written and comes back null, which means no side-quest
            // restriction.
            pkg.Write(Version);
            pkg.Write(Pid);
            pkg.Write(Name ?? "");
            pkg.Write(Rep);
            WriteSet(pkg, Flags);
            pkg.Write(Quests.Count);
            foreach (QuestState s in Quests.Values)
            {
                s.Write(pkg);
            }
            WriteSet(pkg, Tales);
            WriteSet(pkg, Keys);
            pkg.Write(Pins.Count);
            foreach (string p in Pins)
            {
                pkg.Write(p);
            }
            pkg.Write(ContractDay);
            pkg.Write(ContractTier);
            pkg.Write(Offered.Count);
            foreach (ContractInst x in Offered)
            {
                x.Write(pkg);
            }
            pkg.Write(QuestsDone);
            pkg.Write(Day);
            pkg.Write(RepToday);
            pkg.Write(SideToday);
        }

        public static Saga Read(ZPackage pkg)
        {
            Saga s = new Saga();
            int ver = pkg.ReadInt();
            s.Pid = pkg.ReadLong();
            s.Name = pkg.ReadString();
            s.Rep = pkg.ReadInt();
            ReadSet(pkg, s.Flags);
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                QuestState q = QuestState.Read(pkg);
                // Stored by Id, so a later entry with the same Id replaces an earlier one.
                s.Quests[q.Id] = q;
            }
            ReadSet(pkg, s.Tales);
            ReadSet(pkg, s.Keys);
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                s.Pins.Add(pkg.ReadString());
            }
            s.ContractDay = pkg.ReadInt();
            s.ContractTier = pkg.ReadInt();
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                s.Offered.Add(ContractInst.Read(pkg));
            }
            s.QuestsDone = pkg.ReadInt();
            // Packages below version 2 stop here, and Day, RepToday and SideToday stay at 0.
            if (ver >= 2)
            {
                s.Day = pkg.ReadInt();
                s.RepToday = pkg.ReadInt();
                s.SideToday = pkg.ReadInt();
            }
            return s;
        }

        private static void WriteSet(ZPackage pkg, HashSet<string> set)
        {
            pkg.Write(set.Count);
            foreach (string s in set)
            {
                pkg.Write(s);
            }
        }

        private static void ReadSet(ZPackage pkg, HashSet<string> set)
        {
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                set.Add(pkg.ReadString());
            }
        }
    }
}
