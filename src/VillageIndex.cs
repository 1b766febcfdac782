using System;
using System.Collections.Generic;
using UnityEngine;

namespace VikingsVillage
{
    /// Cached lookup of villagers, shops and homes. Build() walks the world's
    /// ZDOs for those prefabs; the result is reused for three seconds. Nothing
    /// here writes a ZDO.
    internal static class VillageIndex
    {
        /// <summary>
        /// Starting far in the past forces the first Build to run regardless of Time.time.
        /// </summary>
        private static float _builtAt = -100f;
        private static readonly Dictionary<long, List<ZDO>> ByKey = new Dictionary<long, List<ZDO>>();
        private static readonly Dictionary<int, List<ZDO>> LegacyBySeed = new Dictionary<int, List<ZDO>>();
        private static readonly Dictionary<long, ZDO> Homes = new Dictionary<long, ZDO>();
        private static readonly Dictionary<int, ZDO> HomesBySeed = new Dictionary<int, ZDO>();
        private static readonly List<ZDO> Buffer = new List<ZDO>();
        private static readonly System.Random Rnd = new System.Random();

        public static long NewKey()
        {
            // Random bits mixed with the time down to the tick; zero means "no key".
            long k = 0L;
            // Two 31-bit values shifted and xored give about 62 random bits before the tick mix;
            // the loop only repeats in the unlikely case the result is exactly zero.
            while (k == 0)
                k = ((long)Rnd.Next() << 31) ^ Rnd.Next() ^ DateTime.UtcNow.Ticks;
            return k;
        }

        // Safeguard against the iterative scan never reporting that it is done.
        private const int MaxPages = 10000;
        private static void Scan(string prefab, List<ZDO> into)
        {
            into.Clear();
            // The iterative form is called until it says the pass is over.
            int cursor = 0;
            int pages = 0;
            // The buffer is cleared above, so each prefab's pass starts from an empty list.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, into, ref cursor)) // GetAllZDOsWithPrefabIterative appends to `into` - clear is load-bearing
            {
                // After 10000 unfinished passes the scan stops and keeps whatever it collected so
                // far.
                if (++pages >= MaxPages) break;
            }
        }

        private static void Build()
        {
            // Rebuilds at most once every three seconds; calls in between read the previous
            // snapshot, so new objects may be missing until Touch or the next rebuild.
            if (Time.time - _builtAt < 3f || ZDOMan.instance == null) return;
            _builtAt = Time.time;
            ByKey.Clear();
            LegacyBySeed.Clear();
            Homes.Clear();
            HomesBySeed.Clear();

            var prefabs = new List<string> { "VV_Villager" };
            foreach (var id in Shops.Ids) prefabs.Add(Shops.PrefabName(id));
            foreach (var pf in prefabs)
            {
                Scan(pf, Buffer);
                foreach (var z in Buffer) Add(z);
            }
            // Home markers, by key and by seed.
            Scan(Markers.PrefabName("home"), Buffer);
            foreach (var m in Buffer)
            {
                long k = m.GetLong("vv_key", 0L);
                // A later home with the same key or seed overwrites the earlier one, so only one
                // home is kept per key and per seed.
                if (k != 0) Homes[k] = m;
                int seed = m.GetInt("vv_seed", 0);
                if (seed != 0) HomesBySeed[seed] = m;
            }
        }

        private static void Add(ZDO z)
        {
            // Keyed ZDOs go under their key; unkeyed ones are grouped by seed, including seed
            // zero.
            long k = z.GetLong("vv_key", 0L);
            List<ZDO> list;
            if (k != 0)
            {
                if (!ByKey.TryGetValue(k, out list)) ByKey[k] = list = new List<ZDO>();
            }
            else
            {
                int seed = z.GetInt("vv_seed", 0);
                if (!LegacyBySeed.TryGetValue(seed, out list)) LegacyBySeed[seed] = list = new List<ZDO>();
            }
            // Each ZDO is listed only once.
            if (!list.Contains(z)) list.Add(z);
        }

        /// <summary>
        /// Compares squared distances, which orders the same as distances without a square root;
        /// returns false and zero when no valid home has the role.
        /// </summary>
        public static bool NearestHome(string role, Vector3 from, out Vector3 pos)
        {
            Build();
            pos = Vector3.zero;
            float best = float.MaxValue;
            foreach (var m in Homes.Values)
            {
                if (m == null || !m.IsValid()) continue;
                // The resident's role as the home panel saves it once the identity is set, else the role bound by vv spawn or a blueprint.
                if (!string.Equals(m.GetString(Identity.IsSet(m) ? Identity.ZRole : "vv_mrole", ""), role, StringComparison.OrdinalIgnoreCase)) continue;
                float d = (m.GetPosition() - from).sqrMagnitude;
                if (d < best) { best = d; pos = m.GetPosition(); }
            }
            return best < float.MaxValue;
        }

        /// Adds a ZDO to the cached listing.
        public static void Touch(ZDO z)
        {
            Add(z);
        }

        public static List<ZDO> VillagersOf(long key, int seed)
        {
            Build();
            var list = new List<ZDO>();
            // A ZDO with a key is never in the seed table, so the two ranges do not overlap.
            if (key != 0 && ByKey.TryGetValue(key, out var a)) list.AddRange(a);
            if (seed != 0 && LegacyBySeed.TryGetValue(seed, out var b)) list.AddRange(b);
            // Invalid ZDOs are left out of the result.
            list.RemoveAll(z => z == null || !z.IsValid());
            return list;
        }

        public static ZDO HomeOf(long key, int seed)
        {
            Build();
            if (key != 0 && Homes.TryGetValue(key, out var a) && a.IsValid()) return a;
            // Seed lookup applies only when there is no key, so a keyed villager with a missing
            // home gets null rather than a seed match.
            if (key == 0 && seed != 0 && HomesBySeed.TryGetValue(seed, out var b) && b.IsValid()) return b;
            return null;
        }
    }

    /// Removes homes and villagers together.
    internal static class Removal
    {
        /// Destroys a loaded object through its view after claiming ownership;
        /// otherwise takes over and destroys the ZDO directly.
        internal static void Kill(ZDOID id)
        {
            if (id.IsNone() || ZDOMan.instance == null) return;

            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            if (go != null)
            {
                var v = go.GetComponent<ZNetView>();
                if (v != null && v.IsValid())
                {
                    // Ownership is claimed first so the destroy is carried out by this peer.
                    v.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                    return;
                }
            }

            var z = ZDOMan.instance.GetZDO(id);
            if (z == null) return;
            // Taking ownership of an unloaded ZDO lets this session destroy it.
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        /// Removes a home, its register listing and the people living in it.
        public static string RemoveHome(VillageMarker home)
        {
            if (home == null || home.Zdo == null) return "";
            var z = home.Zdo;
            var name = Identity.IsSet(z) ? Identity.Read(z).Name : "";
            foreach (var v in VillageIndex.VillagersOf(home.Key, z.GetInt("vv_seed", 0)))
                Kill(v.m_uid);
            Kill(z.m_uid);
            return name;
        }

        /// Removes one villager, their listing and the home they live in.
        public static string RemoveVillager(Villager v)
        {
            if (v == null || v.NView == null || !v.NView.IsValid()) return "";
            var name = v.DisplayName;
            var z = v.NView.GetZDO();
            long key = z.GetLong("vv_key", 0L);
            int seed = z.GetInt("vv_seed", 0);
            var home = VillageIndex.HomeOf(key, seed);

            // This list includes the villager itself, so its ZDO may be killed twice; Kill returns
            // early once it is gone.
            foreach (var r in VillageIndex.VillagersOf(key, seed))
                Kill(r.m_uid);
            Kill(z.m_uid);
            if (home != null) Kill(home.m_uid);
            return name;
        }
    }

    internal class Village
    {
        public VillageMarker Stone;
        public Vector3 Center;
        /// <summary>
        /// Villages without a stone use a 25 radius centred on the home position, or on the
        /// villager when it has no home.
        /// </summary>
        public float Radius = 25f;
        public Vector3 HomePos;
        public string Name = "";

        public static Village Of(Villager v)
        {
            var village = new Village();
            var pos = v.transform.position;

            // The home position is preferred so a wandering villager is still matched to its own
            // village.
            var home = v.HomeZdo();
            if (home != null) pos = home.GetPosition();
            village.HomePos = pos;

            var stone = VillageMarker.StoneFor(pos);
            if (stone != null)
            {
                village.Stone = stone;
                village.Center = stone.transform.position;
                village.Radius = stone.Radius;
                village.Name = stone.VillageName;
            }
            else
            {
                village.Center = pos;
                village.Radius = 25f;
                village.Name = Plugin.DefaultVillageName.Value;
            }
            return village;
        }

        public static string NameAt(Vector3 p)
        {
            var stone = VillageMarker.StoneFor(p);
            return stone != null ? stone.VillageName : Plugin.DefaultVillageName.Value;
        }
    }
}
