/*
 * Keeps each village's level and each building foundation's delivery progress on the server,
 * stores them in a per-world text file and sends them to clients. On the server, EnsureLoaded
 * reads the file lazily once per world, and ScanPlots merges the VV_Plot objects found in the
 * world into that state, giving each one to the nearest stone within that stone's radius.
 * RPC_PlotGive, Deliver, Proclaim and SetLevel change the state and then call Save and Broadcast.
 * Pack writes the villages and then the plots, and RPC_Levels on the client reads them back in
 * that order into Known and KnownPlots, which the client helpers read. Unload resets the loaded
 * flag so the next world's EnsureLoaded reads that world's file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jotunn.Managers;
using UnityEngine;

namespace VikingsVillage
{
    /// <summary>Village levels. The server keeps every village's level and delivery progress;
    /// clients receive the result and send deliveries.</summary>
    internal static class VillageLevels
    {
        /// <summary>
        /// Routed call name that carries the full snapshot built by Pack to clients, where
        /// RPC_Levels reads it.
        /// </summary>
        public const string LevelsRpc = "VV_Levels";
        public const string PlotRpc = "VV_PlotGive";

        /// <summary>
        /// Per-village record keyed by the stone's vv_key. Delivered holds only progress toward the
        /// next level and is cleared whenever the level changes. Prefab keys ignore case, so "Wood"
        /// and "wood" count as one.
        /// </summary>
        internal class VState
        {
            public long Key;
            public int Level = 1;
            public string Name = "";
            public readonly Dictionary<string, int> Delivered = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Returns 0 for a prefab never delivered, so callers can subtract from it without
            /// checking first.
            /// </summary>
            public int Got(string prefab) { int n; return Delivered.TryGetValue(prefab, out n) ? n : 0; }
        }

        /// <summary>One building foundation: which building it is climbing toward, and what the
        /// villagers have carried over to it so far.</summary>
        internal class PState
        {
            /// <summary>
            /// Key is the vv_key stored on the foundation's world object.
            /// </summary>
            public long Key;
            public string Building = "";
            /// <summary>
            /// Tier is the village level this foundation counts toward in Proclaim. Note that a
            /// failed int.TryParse into it sets it to 0, not 2.
            /// </summary>
            public int Tier = 2;
            /// <summary>
            /// Stone key of the owning village, or 0 when no stone was in range at the last scan.
            /// </summary>
            public long Village;
            public bool Built;
            public readonly Dictionary<string, int> Delivered = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public int Got(string prefab) { int n; return Delivered.TryGetValue(prefab, out n) ? n : 0; }
        }

        /// <summary>
        /// ServerPlots is the server's authoritative copy. KnownPlots is the client's copy,
        /// replaced whole by each RPC_Levels.
        /// </summary>
        private static readonly Dictionary<long, PState> ServerPlots = new Dictionary<long, PState>();
        public static readonly Dictionary<long, PState> KnownPlots = new Dictionary<long, PState>();

        private static readonly Dictionary<long, VState> Server = new Dictionary<long, VState>();
        /// <summary>
        /// Reusable buffer that ScanAll refills in ScanPlots; its contents last only until the next
        /// scan.
        /// </summary>
        private static readonly List<ZDO> Scan = new List<ZDO>();
        private static bool _loaded;
        private static string _file;
        /// <summary>
        /// Known is the client's view of the villages. HasData tells "nothing received yet" apart
        /// from "no villages", which LevelOf reports as -1.
        /// </summary>
        public static readonly Dictionary<long, VState> Known = new Dictionary<long, VState>();
        public static bool HasData;

        private static Content C { get { return Content.Current; } }

        /// <summary>
        /// Clearing HasData makes LevelOf return -1 until the next snapshot arrives.
        /// </summary>
        public static void ResetClient() { Known.Clear(); KnownPlots.Clear(); HasData = false; }

        /// <summary>The world closed: the next world reads its own file.</summary>
        public static void Unload() { _loaded = false; Server.Clear(); ServerPlots.Clear(); }

        private static void EnsureLoaded()
        {
            // On a client this returns without loading, so _loaded stays false and Save does
            // nothing there.
            if (_loaded || !Rpc.IsServer) return;
            // The flag is set before reading, so a read that throws is not retried; whatever was
            // parsed up to the exception is kept.
            _loaded = true;
            Server.Clear();
            _file = VillageServer.WorldFile(".villages.txt");
            // With no file the state starts empty; _file is already set, so the first Save creates
            // the file.
            if (!File.Exists(_file)) return;
            try
            {
                foreach (var line in File.ReadAllLines(_file, Encoding.UTF8))
                {
                    // Skips blank lines and '#' lines, including the header line Save writes.
                    if (line.Length == 0 || line[0] == '#') continue;
                    if (line.StartsWith("P|", StringComparison.Ordinal))
                    {
                        // P|key|building|tier|village|built|items
                        var pp = line.Split('|');
                        long pk;
                        // Lines with fewer than six fields or a non-numeric key are dropped.
                        // Example: "P|42|hall|2|7|1|wood=10" gives key 42, building hall, tier 2,
                        // village 7, built, and 10 wood delivered.
                        if (pp.Length < 6 || !long.TryParse(pp[1], out pk)) continue;
                        var ps = new PState { Key = pk, Building = pp[2], Built = pp[5] == "1" };
                        int.TryParse(pp[3], out ps.Tier);
                        long.TryParse(pp[4], out ps.Village);
                        if (pp.Length > 6) ReadItems(pp[6], ps.Delivered);
                        ServerPlots[pk] = ps;
                        continue;
                    }
                    // Any line without the "P|" prefix is a village line: key|level|name|items.
                    var part = line.Split('|');
                    long key;
                    if (part.Length < 3 || !long.TryParse(part[0], out key)) continue;
                    var s = new VState { Key = key, Name = part[2] };
                    // A failed parse leaves Level at 0, and Math.Max lifts it to 1. So "x" becomes
                    // 1, and so do 0 and negative values.
                    int.TryParse(part[1], out s.Level); s.Level = Math.Max(1, s.Level);
                    // The item field is optional. Entries with unparsable or non-positive counts
                    // are skipped, and for a repeated prefab the last entry wins.
                    if (part.Length > 3)
                        foreach (var kv in part[3].Split(','))
                        {
                            var p = kv.Split('=');
                            int n;
                            if (p.Length == 2 && int.TryParse(p[1], out n) && n > 0) s.Delivered[p[0]] = n;
                        }
                    // When two lines share a key, the later one replaces the earlier.
                    Server[key] = s;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Village levels: " + e.Message); }
        }

        private static void Save()
        {
            // Does nothing until EnsureLoaded has set both the flag and the path, so clients never
            // write.
            if (!_loaded || string.IsNullOrEmpty(_file)) return;
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# Vikings Village — village levels: key|level|name|delivered (prefab=count,...)");
                foreach (var s in Server.Values)
                {
                    var items = new List<string>();
                    foreach (var kv in s.Delivered) items.Add(kv.Key + "=" + kv.Value);
                    // A '|' in a name is turned into '/' so that splitting the line yields the
                    // same columns on reload. Prefab and building names are written unchanged.
                    sb.AppendLine(s.Key + "|" + s.Level + "|" + (s.Name ?? "").Replace("|", "/") + "|" + string.Join(",", items.ToArray()));
                }
                foreach (var p in ServerPlots.Values)
                    sb.AppendLine("P|" + p.Key + "|" + p.Building + "|" + p.Tier + "|" + p.Village + "|" + (p.Built ? "1" : "0")
                                  + "|" + WriteItems(p.Delivered));
                // Rewrites the whole file each time, with villages first and plots after.
                File.WriteAllText(_file, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not save village levels: " + e.Message); }
        }

        private static void ReadItems(string s, Dictionary<string, int> into)
        {
            // A null string is treated as empty. The single empty entry then fails the two-part
            // check and is skipped.
            foreach (var kv in (s ?? "").Split(','))
            {
                var p = kv.Split('=');
                int n;
                if (p.Length == 2 && int.TryParse(p[1], out n) && n > 0) into[p[0]] = n;
            }
        }

        /// <summary>
        /// Writes the prefab=count,... form that ReadItems parses; an empty dictionary gives an
        /// empty string.
        /// </summary>
        private static string WriteItems(Dictionary<string, int> d)
        {
            var list = new List<string>();
            foreach (var kv in d) list.Add(kv.Key + "=" + kv.Value);
            return string.Join(",", list.ToArray());
        }

        /// <summary>Every object of this prefab, wherever it is in the world — also the ones that are not
        /// loaded, so giving a village a level does not wait for someone to walk over to the stone.</summary>
        internal static void ScanAll(string prefab, List<ZDO> into)
        {
            // Clears the list first, so the caller gets only this scan's objects.
            into.Clear();
            if (ZDOMan.instance == null) return;
            int cursor = 0, guard = 0;
            // Calls the iterative lookup, advancing the cursor, until it reports completion. The
            // guard stops after about 10000 calls, leaving whatever was collected so far.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, into, ref cursor) && ++guard < 10000) { }
        }

        /// <summary>Re-reads the building foundations and works out which village owns them — to the nearest
        /// stone standing close enough to that village.</summary>
        private static void ScanPlots()
        {
            // Loads first so the scan merges into the file's plot state rather than being replaced
            // by it. Plots no longer found in the world stay in ServerPlots.
            EnsureLoaded();
            var stones = new List<ZDO>();
            ScanAll(Markers.PrefabName("stone"), stones);
            ScanAll("VV_Plot", Scan);
            foreach (var z in Scan)
            {
                long key = z.GetLong("vv_key", 0L);
                var spec = z.GetString("vv_plot", "").Split(':');
                // Skips objects without a vv_key or whose vv_plot isn't "building:tier". For
                // example, "hall:3" gives Building hall and Tier 3.
                if (key == 0L || spec.Length < 2) continue;
                PState p;
                if (!ServerPlots.TryGetValue(key, out p)) { p = new PState { Key = key }; ServerPlots[key] = p; }
                p.Building = spec[0]; int.TryParse(spec[1], out p.Tier);
                // The ZDO flag can only set Built, never clear it, so completion recorded by a
                // delivery or read from the file persists.
                if (z.GetBool("vv_plot_done", false)) p.Built = true;

                long who = 0L;
                float best = float.MaxValue;
                foreach (var st in stones)
                {
                    // Each stone has its own radius (vv_vrad, default 50), clamped to 10..200 and
                    // compared as a square to avoid a square root. With radius 50 the limit is
                    // 2500, so a plot 40 m away (1600) qualifies.
                    float lim = Mathf.Clamp(st.GetFloat("vv_vrad", 50f), 10f, 200f);
                    float d = (st.GetPosition() - z.GetPosition()).sqrMagnitude;
                    // The nearest qualifying stone wins, and on a tie the first found is kept.
                    // Ownership is worked out again on every scan, so moving a stone can change
                    // which village owns a plot.
                    if (d <= lim * lim && d < best) { best = d; who = st.GetLong("vv_key", 0L); }
                }
                p.Village = who;
            }
        }

        /// <summary>Server only: rescans the building foundations and, when their number changed,
        /// saves and shares the result.</summary>
        public static void Tick()
        {
            if (!Rpc.IsServer) return;
            EnsureLoaded();
            int before = ServerPlots.Count;
            ScanPlots();
            // Only a change in the number of plots triggers a save and broadcast here. Changes to
            // the owner or tier of existing plots go out with the next Pack, which rescans.
            if (ServerPlots.Count != before) { Save(); Broadcast(); }
        }

        /// <summary>A player hands in items for a building foundation. Only what the building still
        /// lacks counts — the rest is sent back.</summary>
        public static void RPC_PlotGive(long sender, ZPackage pkg)
        {
            if (!Rpc.IsServer) return;
            ZDOID plot = pkg.ReadZDOID();
            // Reads at most 64 item records from the package.
            int n = Math.Min(pkg.ReadInt(), 64);
            var items = new List<ItemRecord>();
            for (int i = 0; i < n; i++) items.Add(ItemRecord.Read(pkg));

            long sid; string sname;
            var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(plot) : null;
            // An unresolved sender, a missing object, or an object that isn't a VV_Plot gets every
            // item sent back with no message.
            if (!Rpc.Resolve(sender, out sid, out sname) || zdo == null
                || zdo.GetPrefab() != "VV_Plot".GetStableHashCode())
            { VillageServer.Deliver(sender, items, null); return; }

            bool near = false;
            // The sender must be online and within 20 m of the foundation, since 400 is 20
            // squared.
            foreach (var o in Rpc.Online()) if (o.Uid == sender && (o.Pos - zdo.GetPosition()).sqrMagnitude < 400f) near = true;
            if (!near) { VillageServer.Deliver(sender, items, null); VillageServer.Result(sender, false, "act_too_far"); return; }

            // Rescans so this plot is in ServerPlots with its current owner and tier before the
            // lookup.
            ScanPlots();
            PState p;
            BuildingDef def;
            // Building names starting with '@' take their definition from the plot's own ZDO;
            // other names come from the content table. No state, no definition, or an already
            // built plot returns all items with "plot_done".
            if (!ServerPlots.TryGetValue(zdo.GetLong("vv_key", 0L), out p)
                || (def = p.Building.StartsWith("@") ? VillagePlot.DefFromZdo(zdo, p.Building) : C.Building(p.Building)) == null || p.Built)
            { VillageServer.Deliver(sender, items, null); VillageServer.Result(sender, false, "plot_done"); return; }

            var s = VillageServer.Get(sid, sname);
            var back = new List<ItemRecord>();
            // Take updates p.Delivered in place and fills back with the surplus, which goes back
            // to the sender even when nothing was taken.
            int taken = Take(def.Deliver, p.Delivered, items, back);
            VillageServer.Deliver(sender, back, null);
            if (taken == 0) { VillageServer.Result(sender, false, "dev_nothing"); return; }

            // Get adds an entry for the owning village if the server had none; a plot with no
            // owner skips the lookup.
            VState v = p.Village != 0 ? Get(p.Village, "") : null;
            string vname = v != null ? v.Name : "";
            // The server learns a village's name from the jarl; until then the stone names it.
            if (vname.Length == 0) vname = Village.NameAt(zdo.GetPosition());
            VillageServer.Audit(s.Name, s.Pid, "delivered " + taken + " items for " + p.Building + " (" + vname + ")");
            // '@' buildings show their definition's title; other buildings are passed on as "#u:"
            // plus the building name.
            VillageServer.Result(sender, true, "plot_delivered", taken, p.Building.StartsWith("@") ? def.Title : "#u:" + p.Building);

            var notes = new List<string>();
            // Reputation is taken × multiplier ÷ RepEvery, rounded. For example, 30 items at
            // multiplier 1 with RepEvery 10 gives 3.
            int rep = Mathf.RoundToInt(taken * Plugin.RewardMultiplier.Value / def.RepEvery);
            if (rep > 0) VillageServer.GrantRep(sender, s, rep, notes, true);
            if (notes.Count > 0) VillageServer.Deliver(sender, null, notes);

            bool done = true;
            // The plot is finished only when every requirement line is met by the delivered count.
            foreach (var it in def.Deliver) if (p.Got(it.Prefab) < it.Amount) { done = false; break; }
            if (done)
            {
                p.Built = true;
                VillageServer.AnnounceAll("announce_plot", vname, p.Building.StartsWith("@") ? def.Title : "#u:" + p.Building);
                VillageServer.Audit(s.Name, s.Pid, p.Building + " completed in " + vname);
            }
            // Saves and broadcasts even when the plot isn't finished yet, so clients see partial
            // progress.
            Save(); Broadcast();
        }

        /// <summary>Counts the handed-in items against what is still needed; the surplus goes into
        /// <paramref name="back"/>.</summary>
        private static int Take(List<ItemStack> need, Dictionary<string, int> got, List<ItemRecord> items, List<ItemRecord> back)
        {
            int taken = 0;
            foreach (var it in items)
            {
                int want = 0;
                // want is the sum of all requirement amounts for this prefab, ignoring case; a
                // prefab that isn't needed gets want 0, and its whole stack goes back.
                foreach (var d in need) if (string.Equals(d.Prefab, it.Prefab, StringComparison.OrdinalIgnoreCase)) want += d.Amount;
                int have; got.TryGetValue(it.Prefab, out have);
                // With 20 wood needed, 15 already in and a stack of 10: use = min(5, 10) = 5, and
                // a clone of 5 is returned. Because got is updated per stack, a second stack of
                // the same prefab sees the new total.
                int use = Math.Max(0, Math.Min(want - have, it.Stack));
                if (use > 0) { got[it.Prefab] = have + use; taken += use; }
                if (it.Stack - use > 0) back.Add(it.Clone(it.Stack - use));
            }
            return taken;
        }

        /// <summary>Raises the village to the next level once every foundation of that tier is built.</summary>
        public static void Proclaim(long sender, Saga s, long key, string name)
        {
            // Creates the village entry if it is missing and stores the given name if it isn't
            // empty.
            var st = Get(key, name);
            var def = C.Level(st.Level + 1);
            if (def == null) { VillageServer.Result(sender, false, "dev_max"); return; }
            ScanPlots();
            int have = 0, done = 0;
            foreach (var p in ServerPlots.Values)
                if (p.Village == key && p.Tier == def.Level) { have++; if (p.Built) done++; }
            // Needs at least one foundation, with all of them built. The message carries how many
            // remain, which is 0 when the tier has no foundations at all.
            if (have == 0 || done < have) { VillageServer.Result(sender, false, "dev_plots_missing", have - done); return; }
            st.Level = def.Level;
            // Delivered tracks only progress toward the next level, so it starts empty at the new
            // one.
            st.Delivered.Clear();
            VillageServer.Audit(s.Name, s.Pid, st.Name + " proclaimed " + st.Level);
            VillageServer.AnnounceAll("announce_level", st.Name, "#l:" + st.Level);
            Save(); Broadcast();
        }

        /// <summary>Whether the village has any foundation of this tier.</summary>
        private static bool HasPlots(long village, int tier)
        {
            // Deliver uses this to send villages whose next level has foundations to those
            // foundations instead.
            foreach (var p in ServerPlots.Values) if (p.Village == village && p.Tier == tier) return true;
            return false;
        }

        private static VState Get(long key, string name)
        {
            EnsureLoaded();
            VState s;
            // A new village starts at level 1; an empty name keeps any name already stored.
            if (!Server.TryGetValue(key, out s)) { s = new VState { Key = key }; Server[key] = s; }
            if (!string.IsNullOrEmpty(name)) s.Name = name;
            return s;
        }

        private static ZPackage Pack()
        {
            // Rescans before packing so the plot section reflects the world now. The write order
            // here must match the read order in RPC_Levels.
            EnsureLoaded();
            ScanPlots();
            var pkg = new ZPackage();
            pkg.Write(Server.Count);
            foreach (var s in Server.Values)
            {
                pkg.Write(s.Key); pkg.Write(s.Level); pkg.Write(s.Name ?? "");
                pkg.Write(s.Delivered.Count);
                foreach (var kv in s.Delivered) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            }
            pkg.Write(ServerPlots.Count);
            foreach (var pl in ServerPlots.Values)
            {
                pkg.Write(pl.Key); pkg.Write(pl.Building ?? ""); pkg.Write(pl.Tier);
                pkg.Write(pl.Village); pkg.Write(pl.Built);
                pkg.Write(pl.Delivered.Count);
                foreach (var kv in pl.Delivered) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            }
            return pkg;
        }

        public static void SendTo(long target)
        {
            // Target 0 is skipped because Broadcast uses 0 to reach every peer.
            if (!Rpc.IsServer || ZRoutedRpc.instance == null || target == 0L) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(target, LevelsRpc, Pack());
        }

        private static void Broadcast()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, LevelsRpc, Pack());
        }

        /// <summary>Delivers items toward a village's next level when that level has no foundations.
        /// Whatever the village does not need any more is sent back.</summary>
        public static void Deliver(long sender, Saga s, long key, string name, List<ItemRecord> items)
        {
            var back = new List<ItemRecord>();
            // Key 0 means there is no village to deliver to, so everything goes back.
            if (key == 0L) { VillageServer.Deliver(sender, items, null); VillageServer.Result(sender, false, "dev_no_village"); return; }
            VState st = Get(key, name);
            var def = C.Level(st.Level + 1);
            if (def == null) { VillageServer.Deliver(sender, items, null); VillageServer.Result(sender, false, "dev_max"); return; }
            ScanPlots();
            // When the next level has foundations, direct delivery is refused and the sender gets
            // a fresh snapshot so it can show those foundations.
            if (HasPlots(key, def.Level)) { VillageServer.Deliver(sender, items, null); VillageServer.Result(sender, false, "dev_use_plots"); SendTo(sender); return; }
            int total = 0;
            foreach (var it in items)
            {
                int want = 0;
                foreach (var d in def.Deliver) if (string.Equals(d.Prefab, it.Prefab, StringComparison.OrdinalIgnoreCase)) want += d.Amount;
                // Counts the same way as Take, but against the village's own progress. Got is read
                // again for each stack, so repeated stacks can't exceed what is needed.
                int use = Math.Max(0, Math.Min(want - st.Got(it.Prefab), it.Stack));
                if (use > 0) { st.Delivered[it.Prefab] = st.Got(it.Prefab) + use; total += use; }
                if (it.Stack - use > 0) back.Add(it.Clone(it.Stack - use));
            }
            VillageServer.Deliver(sender, back, null);
            if (total == 0) { VillageServer.Result(sender, false, "dev_nothing"); return; }

            VillageServer.Audit(s.Name, s.Pid, "delivered " + total + " items to " + st.Name);
            VillageServer.Result(sender, true, "dev_delivered", total, st.Name);

            var notes = new List<string>();
            int rep = Mathf.RoundToInt(total * Plugin.RewardMultiplier.Value / def.RepEvery);
            if (rep > 0) VillageServer.GrantRep(sender, s, rep, notes, true);
            if (notes.Count > 0) VillageServer.Deliver(sender, null, notes);

            bool full = true;
            foreach (var it in def.Deliver) if (st.Got(it.Prefab) < it.Amount) { full = false; break; }
            // The level is reached directly once every requirement is met, and progress resets for
            // the following level.
            if (full)
            {
                st.Level = def.Level;
                st.Delivered.Clear();
                VillageServer.Audit(s.Name, s.Pid, st.Name + " reached level " + st.Level);
                VillageServer.AnnounceAll("announce_level", st.Name, "#l:" + st.Level);
            }
            Save(); Broadcast();
        }

        /// <summary>Console: set a village's level directly, discarding progress toward the next one.</summary>
        public static void SetLevel(long sender, long key, string name, int level)
        {
            var st = Get(key, name);
            // Clamped to 1..MaxLevel, and a MaxLevel below 1 counts as 1. For example, level 9
            // with MaxLevel 5 becomes 5.
            st.Level = Mathf.Clamp(level, 1, Math.Max(1, C.MaxLevel));
            st.Delivered.Clear();
            Save(); Broadcast();
            VillageServer.Result(sender, true, "dev_set", st.Name, "#l:" + st.Level);
        }

        public static void RPC_Levels(long sender, ZPackage pkg)
        {
            try
            {
                // Replaces the client view entirely. If reading throws partway, Known holds only
                // what was read and HasData keeps its previous value.
                Known.Clear();
                int villages = pkg.ReadInt();
                for (int i = 0; i < villages; i++)
                {
                    var s = new VState { Key = pkg.ReadLong(), Level = pkg.ReadInt(), Name = pkg.ReadString() };
                    int n = pkg.ReadInt();
                    for (int k = 0; k < n; k++) { var prefab = pkg.ReadString(); s.Delivered[prefab] = pkg.ReadInt(); }
                    Known[s.Key] = s;
                }
                KnownPlots.Clear();
                // The plot section is read only if bytes remain, so a package with villages only
                // leaves KnownPlots empty.
                if (pkg.GetPos() < pkg.Size())
                {
                    int plots = pkg.ReadInt();
                    for (int i = 0; i < plots; i++)
                    {
                        var pl = new PState { Key = pkg.ReadLong(), Building = pkg.ReadString(), Tier = pkg.ReadInt(),
                                              Village = pkg.ReadLong(), Built = pkg.ReadBool() };
                        int n = pkg.ReadInt();
                        for (int k = 0; k < n; k++) { var prefab = pkg.ReadString(); pl.Delivered[prefab] = pkg.ReadInt(); }
                        KnownPlots[pl.Key] = pl;
                    }
                }
                HasData = true;
                // The dialogue UI is notified only after both sections are read and HasData is
                // set.
                DialogueUI.OnLevelsChanged();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Bad village levels from server: " + e.Message); }
        }

        // ---------- client helpers ----------

        public static long KeyOf(VillageMarker stone)
        {
            // A null stone or a stone without a ZDO gives key 0.
            var z = stone != null ? stone.Zdo : null;
            return z != null ? z.GetLong("vv_key", 0L) : 0L;
        }

        /// <summary>-1 until the levels arrived from the server; otherwise the village's level (1 if it is unknown).</summary>
        public static int LevelOf(VillageMarker stone)
        {
            if (stone == null || !HasData) return -1;
            long key = KeyOf(stone);
            VState s;
            // An unknown village or key 0 reports level 1, which is the starting level a new
            // village gets.
            return key != 0L && Known.TryGetValue(key, out s) ? s.Level : 1;
        }

        public static VState StateOf(VillageMarker stone)
        {
            long key = KeyOf(stone);
            VState s;
            // Unlike LevelOf, this does not check HasData; it returns null for any village not in
            // the snapshot.
            return key != 0L && Known.TryGetValue(key, out s) ? s : null;
        }

        public static PState PlotState(long key)
        {
            PState p;
            return key != 0L && KnownPlots.TryGetValue(key, out p) ? p : null;
        }

        public static List<PState> PlotsOf(long village, int tier)
        {
            var list = new List<PState>();
            // Builds a new list from the client snapshot on each call.
            foreach (var p in KnownPlots.Values) if (p.Village == village && p.Tier == tier) list.Add(p);
            return list;
        }

        public static string Title(int level)
        {
            var def = C.Level(level);
            // Levels with no definition have an empty title.
            return def != null ? def.Title : "";
        }
    }
}
