/*
 * Holds an NPC's name, role, seed, sex flag, age band and trait, copies them to and from a ZDO
 * under the vv_ keys, and creates new residents from a role definition and an integer seed.
 * Generate draws everything from one Random seeded with that seed, so the same seed and Content
 * give the same identity. Write also sets a flag that IsSet checks, which tells a stored identity
 * apart from a ZDO that was never written.
 */
using System;
using System.Linq;

namespace VikingsVillage
{
    /// <summary>Who an NPC is — stored in ZDO so it survives restarts and despawns.</summary>
    internal class Identity
    {
        public const string ZName = "vv_name";
        public const string ZRole = "vv_role";
        public const string ZSeed = "vv_seed";
        public const string ZFemale = "vv_female";
        public const string ZAge = "vv_age";
        public const string ZTrait = "vv_trait";
        public const string ZSet = "vv_set";

        public string Name = "";
        public string Role = "villager";
        public int Seed;
        public int Female;
        public int Age;          // 0 young, 1 adult, 2 elder
        public string Trait = "cheerful";

        public void Write(ZDO z)
        {
            z.Set(ZName, Name ?? "");
            z.Set(ZRole, Role ?? "villager");
            z.Set(ZSeed, Seed);
            z.Set(ZFemale, Female);
            z.Set(ZAge, Age);
            z.Set(ZTrait, Trait ?? "");
            // IsSet reads only this flag, so a ZDO counts as holding an identity once Write has
            // run, whatever its other values are.
            z.Set(ZSet, true);
        }

        public static Identity Read(ZDO z)
        {
            var id = new Identity();
            // A null ZDO yields a fresh instance with Age 0, while a ZDO that lacks the age key
            // reads as 1 below.
            if (z == null) return id;
            id.Name = z.GetString(ZName, "");
            id.Role = z.GetString(ZRole, "villager");
            id.Seed = z.GetInt(ZSeed, 0);
            id.Female = z.GetInt(ZFemale, 0);
            id.Age = z.GetInt(ZAge, 1);
            id.Trait = z.GetString(ZTrait, "cheerful");
            return id;
        }

        public static bool IsSet(ZDO z)
        {
            return z != null && z.GetBool(ZSet, false);
        }

        public string RoleTitle => Content.Current.Role(Role).Title;
        public bool IsChild => Content.Current.Role(Role).Child;

        public static readonly string[] Traits =
        {
            "cheerful", "grumpy", "pious", "gossip", "drunkard", "shy", "proud", "wise"
        };

        // ---------------- generate a fresh resident ----------------
        public static Identity Generate(string role, int seed)
        {
            var c = Content.Current;
            var def = c.Role(role);
            var r = new Random(seed);
            var id = new Identity();
            id.Role = def.Id;
            id.Seed = seed;

            // A role Female of 0 or more forces the sex. A negative value rolls, and 45% come out
            // female. The draw happens only in that case, so later draws shift with the role.
            id.Female = def.Female >= 0 ? def.Female : (r.NextDouble() < 0.45 ? 1 : 0);

            if (def.Child)
            {
                id.Age = 0;
            }
            else
            {
                double a = r.NextDouble();
                // Non-child roles split 25% young, 50% adult and 25% elder, so a draw of 0.6 gives
                // 1.
                id.Age = a < 0.25 ? 0 : a < 0.75 ? 1 : 2;
            }

            id.Trait = Traits[r.Next(Traits.Length)];
            // Only elders keep wise, and child roles cannot be drunkard, wise or pious. Each of
            // these falls back to cheerful.
            if (id.Trait == "wise" && id.Age < 2) id.Trait = "cheerful";
            if (def.Child && (id.Trait == "drunkard" || id.Trait == "wise" || id.Trait == "pious"))
                id.Trait = "cheerful";

            id.Name = MakeName(c, r, id.Female == 1, def.Child);
            return id;
        }

        public static string MakeName(Content c, Random r, bool female, bool child)
        {
            var firsts = female ? c.FemaleNames : c.MaleNames;
            // Child roles use the child list 30% of the time when it has entries. Whichever list
            // is chosen must not be empty.
            if (child && c.ChildNames.Count > 0 && r.NextDouble() < 0.3) firsts = c.ChildNames;
            string first = firsts[r.Next(firsts.Count)];
            if (child) return first;

            double roll = r.NextDouble();
            // For adults, a roll below 0.5 gives a patronymic, 0.5 to 0.85 gives a byname, and the
            // rest keep a single name. With no male names, a roll of 0.3 falls through to the
            // byname branch.
            if (roll < 0.5 && c.MaleNames.Count > 0)
            {
                // patronymic after a random male name, Icelandic style
                string father = c.MaleNames[r.Next(c.MaleNames.Count)];
                return first + " " + Patronymic(father, female);
            }
            if (roll < 0.85 && c.Bynames.Count > 0)
            {
                return first + " " + c.Bynames[r.Next(c.Bynames.Count)];
            }
            return first;
        }

        public static string Patronymic(string father, bool female)
        {
            string r = father;
            // Thorir has more than three letters and ends in ir, so it drops the final r and gains
            // s, giving Thorisson or Thorisdottir. Einar only gains s, giving Einarsson.
            if (r.Length > 3 && r.EndsWith("ir")) r = r.Substring(0, r.Length - 1);
            if (!r.EndsWith("s")) r = r + "s";
            return r + (female ? "dottir" : "son");
        }
    }
}
