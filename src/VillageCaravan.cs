/*
 * Runs trade caravans and their ambushes for village stones, plus two small patches that keep
 * villagers out of level and rarity handling. The peer that owns a stone calls StoneTick every
 * tick, which either watches a running ambush through RaidTick or waits out the current caravan
 * and the timer before calling Spawn. Spawn places a trader and two escorts, writing their
 * destination, return point, leave time and raid id to their ZDOs, and for an ambush also places
 * tagged raiders and writes the raid state to the stone's ZDO. Raid start and end go to the server
 * by RPC_Raid, which keeps its own Active table, sets map pins on clients through RPC_RaidPin and
 * pays the players near a caravan that was held.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace VikingsVillage
{
    // Village level 2 and up: a trade caravan comes now and then. A trader and
    // two escorts walk to the village stone, stay a while and leave the way
    // they came. Some caravans are ambushed outside the village: if players
    // near it drive the raiders off, they are rewarded for it.
    internal static class Caravan
    {
        public const string Trader = "caravaneer";
        public const string Escort = "caravan_guard";

        /// <summary>
        /// ZDO keys on caravan members (flag, destination, return point, leave time, raid id), then
        /// keys on the stone's ZDO for the next caravan time and the active caravan's key.
        /// </summary>
        public const string ZFlag = "vv_cv";
        public const string ZTo = "vv_cv_to";
        public const string ZFrom = "vv_cv_from";
        public const string ZLeave = "vv_cv_leave";
        public const string ZRaid = "vv_cv_raid";
        public const string ZNext = "vv_cv_next";
        public const string ZActive = "vv_cv_key";

        /// <summary>
        /// Keys on the stone's ZDO for a running ambush; ZRaider instead tags each raider with its
        /// raid id so Raiders can find it again.
        /// </summary>
        public const string ZRaidId = "vv_raid";
        public const string ZRaidPos = "vv_raid_pos";
        public const string ZRaidEnd = "vv_raid_end";
        public const string ZRaidStart = "vv_raid_start";
        public const string ZRaider = "vv_raider";

        public const string NewsRpc = "VV_CaravanNews";
        public const string RaidRpc = "VV_Raid";
        public const string RaidPinRpc = "VV_RaidPin";

        /// <summary>
        /// Game time in ticks from ZNet when it exists, otherwise the UTC clock; every stored
        /// deadline (ZNext, ZLeave, ZRaidStart, ZRaidEnd) is set and compared through this one
        /// property.
        /// </summary>
        private static long Now
        {
            get
            {
                if (ZNet.instance != null) return ZNet.instance.GetTime().Ticks;
                return DateTime.UtcNow.Ticks;
            }
        }

        /// <summary>
        /// Minutes to ticks, e.g. 2.5 minutes gives 2.5 * 60 * 10,000,000 = 1,500,000,000 ticks.
        /// </summary>
        private static long Minutes(float m) { return (long)(m * 60f * TimeSpan.TicksPerSecond); }

        public static bool IsCaravan(ZDO z) { return z != null && z.GetBool(ZFlag); }

        // ---- server: decide things ------------------------------------------

        // Called by the stone's owner every tick.
        public static void StoneTick(VillageMarker stone)
        {
            // Only the stone's owner goes on, so one peer at a time writes the stone's caravan
            // state.
            if (stone == null || stone.NView == null || !stone.NView.IsOwner()) return;
            if (ZNetScene.instance == null) return;
            ZDO z = stone.Zdo;
            if (z == null) return;
            // A key of 0 means the stone has none yet; it gets one here even when caravans are
            // turned off.
            if (z.GetLong("vv_key", 0L) == 0)
                z.Set("vv_key", VillageIndex.NewKey());
            if (!Plugin.CaravanEnabled.Value) return;
            // without the content pack only the server sends caravans
            if (!VillageClient.HasContent && !Rpc.IsServer) return;

            // an ambush is running: watch it instead
            if (z.GetLong(ZRaidId, 0L) != 0) { RaidTick(stone, z); return; }

            int level = VillageLevels.LevelOf(stone);
            if (level < 2) return;

            long now = Now;
            // a caravan is out: it ends when its members have left
            long key = z.GetLong(ZActive, 0);
            // ZActive holds the key given to the current caravan's members; while any valid ZDO
            // with that key remains nothing new is planned, and once none is left the key is
            // cleared.
            if (key != 0)
            {
                bool membersLeft = false;
                foreach (ZDO v in VillageIndex.VillagersOf(key, 0))
                {
                    if (v == null || !v.IsValid()) continue;
                    membersLeft = true;
                    break;
                }
                if (membersLeft) return;
                z.Set(ZActive, 0L);
            }

            // Level 3 and up shortens the interval to 70%, e.g. 60 minutes becomes 42.
            float interval = Plugin.CaravanIntervalMinutes.Value * (level >= 3 ? 0.7f : 1f);
            long next = z.GetLong(ZNext, 0);
            // The first time round only a start time is set, 0.3 to 1 interval ahead, e.g. 18 to
            // 60 minutes for a 60 minute interval.
            if (next == 0) { z.Set(ZNext, now + Minutes(UnityEngine.Random.Range(0.3f, 1f) * interval)); return; }
            if (now < next) return;
            // nobody to report to: try again when someone is near
            if (!PlayersNear(stone.transform.position, stone.Radius + 40f)) return;

            bool raid = Plugin.RaidsEnabled.Value && UnityEngine.Random.value < Plugin.RaidChance.Value;
            // ZNext is only moved on after a spawn that worked, so a failed attempt is retried on
            // the next tick.
            if (!Spawn(stone, raid)) return; // ground not found: try again later
            z.Set(ZNext, now + Minutes(interval * UnityEngine.Random.Range(0.8f, 1.2f)));
        }

        /// <summary>
        /// Compares squared distances, so r is squared rather than taking a root per player.
        /// </summary>
        private static bool PlayersNear(Vector3 p, float r)
        {
            foreach (Player pl in Player.GetAllPlayers())
                if (pl != null && (pl.transform.position - p).sqrMagnitude < r * r) return true;
            return false;
        }

        /// <summary>
        /// Casts down from 200 m above the point; false when no ground is found or it lies less
        /// than 0.5 m above the water level, and ground then stays the input point.
        /// </summary>
        private static bool Dry(Vector3 p, out Vector3 ground)
        {
            ground = p;
            float h;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(p + Vector3.up * 200f, out h)) return false;
            if (h < ZoneSystem.instance.m_waterLevel + 0.5f) return false;
            ground = new Vector3(p.x, h, p.z);
            return true;
        }

        /// <summary>
        /// Tries twelve headings 30 degrees apart from a random start, one full circle; a heading
        /// is used when the point Radius + 20 m out is dry and, for an ambush, the point Radius +
        /// 50 m out is dry too, which becomes the strike point.
        /// </summary>
        public static bool Spawn(VillageMarker stone, bool raid)
        {
            ZDO village = stone.Zdo;
            if (village == null || ZNetScene.instance == null) return false;
            Vector3 centre = stone.transform.position;

            // out over the houses, in the fields, down to what is dry
            Vector3 landAt = Vector3.zero, strike = Vector3.zero;
            Vector3 dir = Vector3.forward;
            bool found = false;
            float a = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < 12 && !found; i++)
            {
                dir = Quaternion.Euler(0f, a + i * 30f, 0f) * Vector3.forward;
                if (!Dry(centre + dir * (stone.Radius + 20f), out landAt)) continue;
                if (raid && !Dry(centre + dir * (stone.Radius + 50f), out strike)) continue;
                found = true;
            }
            // Calling itself with raid false cannot recurse again, since that branch only runs for
            // raids.
            if (!found && raid) return Spawn(stone, false); // no room for an ambush: a plain caravan
            if (!found) return false;

            long key = VillageIndex.NewKey();
            long raidId = raid ? VillageIndex.NewKey() : 0L;
            // An ambush adds its length to the stay, e.g. 10 minutes stay and 5 raid minutes leave
            // the members a 15 minute leave time.
            long leave = Now + Minutes(Plugin.CaravanStayMinutes.Value + (raid ? Plugin.RaidMinutes.Value : 0f));
            // Horizontal vector at right angles to the heading, used to set the escorts beside the
            // trader.
            Vector3 side = Vector3.Cross(Vector3.up, dir);

            // traders, with an escort at each shoulder on the way out
            Vector3 to = centre + dir * 4f;
            // An ambushed caravan starts at the strike point and leaves to a point 15 m beyond it;
            // a plain one starts and ends at the landing point.
            Vector3 at = raid ? strike : landAt;
            Vector3 opposite = raid ? strike + dir * 15f : landAt;
            SpawnMember(Trader, at, to, opposite, leave, key, raidId);
            // Escorts start 2 m to each side and 1.5 m behind the trader, and stop 2.4 m to the
            // side and 1.2 m further out than the trader's spot 4 m from the stone.
            SpawnMember(Escort, at + side * 2f - dir * 1.5f, to + side * 2.4f + dir * 1.2f, opposite + side * 2f, leave, key, raidId);
            SpawnMember(Escort, at - side * 2f - dir * 1.5f, to - side * 2.4f + dir * 1.2f, opposite - side * 2f, leave, key, raidId);
            // Marking the caravan active makes StoneTick wait until its members are gone.
            village.Set(ZActive, key);

            if (raid)
            {
                SpawnRaiders(strike, raidId);
                village.Set(ZRaidId, raidId);
                village.Set(ZRaidPos, strike);
                village.Set(ZRaidStart, Now);
                village.Set(ZRaidEnd, Now + Minutes(Plugin.RaidMinutes.Value));
                // Kind 0 tells the server the ambush has started; the outcome is reported by
                // RaidTick.
                ReportRaid(0, raidId, strike, stone.VillageName);
                Plugin.Log.LogInfo("Trade caravan to " + stone.VillageName + " ambushed at " + strike + ".");
            }
            else
            {
                News(stone.VillageName, 0);
                Plugin.Log.LogInfo("Trade caravan on its way to " + stone.VillageName + ".");
            }
            return true;
        }

        private static void SpawnMember(string role, Vector3 at, Vector3 to, Vector3 back, long leave, long key, long raidId)
        {
            // A role with no prefab spawns nothing for that member.
            GameObject prefab = ZNetScene.instance.GetPrefab(VillagerPrefabs.PrefabFor(role));
            if (prefab == null) return;

            // Placed 0.3 m above the ground point, facing its destination at the stone.
            GameObject go = UnityEngine.Object.Instantiate(prefab, at + Vector3.up * 0.3f,
                Quaternion.LookRotation(to - at));
            ZNetView view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            ZDO z = view.GetZDO();
            // A random seed from 1 up gives each member its own identity, written to its ZDO
            // before the caravan keys.
            Identity.Generate(role, UnityEngine.Random.Range(1, int.MaxValue)).Write(z);
            z.Set("vv_key", key);
            z.Set(ZFlag, true);
            z.Set(ZTo, to);
            z.Set(ZFrom, back);
            z.Set(ZLeave, leave);
            z.Set(ZRaid, raidId);
            VillageIndex.Touch(z);
        }

        private static void SpawnRaiders(Vector3 at, long raidId)
        {
            // the further the world has come, the harder the raiders
            string[] pack;
            // The most advanced boss key is checked first, so a world that has beaten several
            // bosses gets the hardest matching pack.
            if (Key("defeated_goblinking")) pack = new[] { "Goblin", "GoblinArcher", "GoblinBrute" };
            else if (Key("defeated_dragon")) pack = new[] { "Goblin", "Goblin", "GoblinArcher" };
            else if (Key("defeated_bonemass")) pack = new[] { "Draugr", "Draugr", "Draugr_Elite" };
            else if (Key("defeated_gdking")) pack = new[] { "Skeleton", "Skeleton_Poison", "Greydwarf_Elite" };
            else if (Key("defeated_eikthyr")) pack = new[] { "Greydwarf", "Greydwarf", "Greydwarf_Shaman" };
            else pack = new[] { "Greyling", "Greyling", "Greydwarf" };

            // more raiders for a bigger party of men to turn
            int near = 0;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && (p.transform.position - at).sqrMagnitude < 120f * 120f) near++;

            // One extra raider per player beyond the first within 120 m, kept between the pack
            // size and 6, e.g. a three pack with three players near gives 5 and with five players
            // gives 6.
            int n = Mathf.Clamp(pack.Length + Math.Max(0, near - 1), pack.Length, 6);
            for (int i = 0; i < n; i++)
            {
                // Prefabs repeat through the pack by index; each raider gets its share of a
                // circle, moved by up to 20 degrees, 5 to 9 m out from the strike point.
                GameObject prefab = ZNetScene.instance.GetPrefab(pack[i % pack.Length]);
                if (prefab == null) continue;
                float b = (i * 360f / n + UnityEngine.Random.Range(-20f, 20f)) * Mathf.Deg2Rad;
                Vector3 spot = at + new Vector3(Mathf.Sin(b), 0f, Mathf.Cos(b)) * UnityEngine.Random.Range(5f, 9f);
                Vector3 g;
                // A spot that is not dry puts the raider at the strike point itself.
                if (!Dry(spot, out g)) g = at;
                GameObject go = UnityEngine.Object.Instantiate(prefab, g + Vector3.up * 0.5f,
                    Quaternion.LookRotation(at - g));
                ZNetView view = go.GetComponent<ZNetView>();
                // This tag is how Raiders tells this ambush's creatures from any others.
                if (view != null && view.IsValid()) view.GetZDO().Set(ZRaider, raidId);
                MonsterAI ai = go.GetComponent<MonsterAI>();
                if (ai != null) { ai.SetPatrolPoint(); ai.SetDespawnInDay(false); }
            }
        }

        // the ambush ends when the raiders are beaten with men nearby, or when
        // its time runs out
        private static void RaidTick(VillageMarker stone, ZDO z)
        {
            long raidId = z.GetLong(ZRaidId, 0);
            Vector3 at = z.GetVec3(ZRaidPos, stone.transform.position);
            long now = Now;

            bool fighters = PlayersNear(at, 60f);
            List<Character> raiders = Raiders(raidId, at);

            bool held = fighters && raiders.Count == 0 && now - z.GetLong(ZRaidStart, now) > TimeSpan.TicksPerSecond * 20;
            bool tooLong = !held && now > z.GetLong(ZRaidEnd, now);
            if (!held && !tooLong) return;

            foreach (Villager v in new List<Villager>(Villager.All))
            {
                if (v == null || v.NView == null || !v.NView.IsValid()) continue;
                ZDO vz = v.NView.GetZDO();
                // Only members of this ambush are freed: a held caravan stays another full stay
                // from now, a lost one leaves at once.
                if (vz.GetLong(ZRaid, 0L) != raidId) continue;
                v.NView.ClaimOwnership();
                vz.Set(ZRaid, 0L);
                vz.Set(ZLeave, held ? now + Minutes(Plugin.CaravanStayMinutes.Value) : now);
            }
            // Raiders are removed only on timeout; when held none were found within 90 m.
            if (tooLong)
                foreach (Character c in raiders)
                {
                    ZNetView view = c.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid()) continue;
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(c.gameObject);
                }

            // Clearing the raid id sends StoneTick back to the normal path, where ZActive still
            // holds the caravan until its members leave.
            z.Set(ZRaidId, 0L);
            ReportRaid(held ? 1 : 2, raidId, at, stone.VillageName);
        }

        /// <summary>
        /// Kind 0 is a start, 1 held and 2 lost; the package order must match the reads in
        /// RPC_Raid.
        /// </summary>
        private static void ReportRaid(int kind, long id, Vector3 at, string village)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(id);
            pkg.Write(at);
            pkg.Write(village ?? "");
            Rpc.ToServer(RaidRpc, pkg);
        }

        public static void RPC_Raid(long sender, ZPackage pkg)
        {
            if (!Rpc.IsServer) return;
            int kind = pkg.ReadInt();
            long id = pkg.ReadLong();
            Vector3 at = pkg.ReadVector3();
            string village = pkg.ReadString();
            // Reports not sent by the owner of a stone near the raid point are dropped.
            if (!FromItsStone(sender, at)) return;

            if (kind == 0)
            {
                // More than 20 open raids empties the table before adding; later reports for the
                // dropped raids find no entry and are ignored.
                if (Active.Count > 20) Active.Clear();
                Active[id] = new RaidInfo { Pos = at, Village = village, Start = Now };
                VillageServer.AnnounceAll("raid_start", village);
                Pin(0L, id, at, village, true);
                VillageServer.Audit("RAID", 0L, "caravan to " + village + " ambushed at " + at);
                return;
            }

            RaidInfo info;
            if (!Active.TryGetValue(id, out info)) return; // server restarted in between: nobody is rewarded twice
            // Removed before paying, so a second report with the same id finds nothing.
            Active.Remove(id);
            Pin(0L, id, info.Pos, info.Village, false);

            // The server checks the 20 seconds again against its own start time; anything but a
            // held report counts as lost.
            if (kind != 1 || Now - info.Start < TimeSpan.TicksPerSecond * 20)
            {
                VillageServer.AnnounceAll("raid_lost", info.Village);
                VillageServer.Audit("RAID", 0L, "caravan to " + info.Village + " robbed");
                return;
            }

            // held: the men near the caravan get what it was worth
            List<string> heroes = new List<string>();
            int bosses = 0;
            string[] bossKeys =
            {
                "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen"
            };
            foreach (string k in bossKeys)
                if (Key(k)) bosses++;
            // Coins grow by half per boss beaten, e.g. 100 base coins with two bosses and a
            // multiplier of 1 give 200.
            int coins = Mathf.RoundToInt(Plugin.RaidCoins.Value * (1f + 0.5f * bosses) * Plugin.RewardMultiplier.Value);
            int rep = Mathf.RoundToInt(Plugin.RaidRep.Value * Plugin.RewardMultiplier.Value);
            foreach (OnlinePlayer op in Rpc.Online())
            {
                // Only online players within 50 m of the raid point at the time of the report are
                // rewarded.
                if ((op.Pos - info.Pos).sqrMagnitude > 50f * 50f) continue;
                Saga saga = VillageServer.Get(op.Pid, op.Name);
                List<ItemRecord> items = new List<ItemRecord>();
                if (coins > 0)
                {
                    // credited at the bank when that is wanted and works,
                    // otherwise handed over as coins
                    if (Plugin.CoinsToBank.Value && Integrations.BankCredit(saga.Pid, saga.Name, coins, "Vikings Village: caravan defence"))
                        VillageServer.Result(op.Uid, true, "reward_bank", coins);
                    else
                    {
                        items.Add(new ItemRecord { Prefab = "Coins", Stack = coins });
                        VillageServer.Result(op.Uid, true, "reward_coins", coins);
                    }
                }
                List<string> turned = new List<string>();
                if (rep > 0) VillageServer.GrantRep(op.Uid, saga, rep, turned, true);
                VillageServer.Deliver(op.Uid, items, turned);
                VillageServer.SendState(op.Uid, saga);
                heroes.Add(op.Name);
            }
            // With nobody in range the win is still announced, under its own message.
            VillageServer.AnnounceAll(heroes.Count > 0 ? "raid_won" : "raid_won_nobody", info.Village, string.Join(", ", heroes.ToArray()));
            VillageServer.Audit("RAID", 0L, "caravan to " + info.Village + " saved by " + string.Join(", ", heroes.ToArray()));
        }

        // A raid is reported by the peer that runs a village stone (its owner, which alone runs
        // StoneTick), from within the stone's radius and the 90 m its raiders are looked for in.
        private static bool FromItsStone(long sender, Vector3 at)
        {
            List<ZDO> stones = new List<ZDO>();
            VillageLevels.ScanAll(Markers.PrefabName("stone"), stones);
            foreach (ZDO z in stones)
            {
                // The stone's radius, kept to 10 to 200 m with 50 m when unset, plus 90 m; a 50 m
                // stone accepts reports up to 140 m away.
                float reach = Mathf.Clamp(z.GetFloat(VillageMarker.ZVRadius, 50f), 10f, 200f) + 90f;
                if (z.GetOwner() == sender && (z.GetPosition() - at).sqrMagnitude < reach * reach) return true;
            }
            return false;
        }

        /// <summary>
        /// False when there is no ZoneSystem, so every key then reads as not beaten.
        /// </summary>
        private static bool Key(string k) { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(k); }

        /// <summary>
        /// Living characters within 90 m of the point that carry this raid's tag.
        /// </summary>
        private static List<Character> Raiders(long raidId, Vector3 at)
        {
            List<Character> alive = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if ((c.transform.position - at).sqrMagnitude > 90f * 90f) continue;
                ZNetView view = c.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.GetZDO().GetLong(ZRaider, 0L) == raidId)
                    alive.Add(c);
            }
            return alive;
        }

        // ---- client routing -------------------------------------------------

        private class RaidInfo
        {
            public Vector3 Pos;
            public long Start;
            public string Village = "";
        }

        /// <summary>
        /// Active is filled on the server by raid id; Pins holds the map pins a client has drawn,
        /// also by raid id.
        /// </summary>
        private static readonly Dictionary<long, RaidInfo> Active = new Dictionary<long, RaidInfo>();
        private static readonly Dictionary<long, Minimap.PinData> Pins = new Dictionary<long, Minimap.PinData>();

        /// <summary>
        /// A target of 0 sends the pin to every peer.
        /// </summary>
        private static void Pin(long target, long id, Vector3 at, string village, bool on)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(at);
            pkg.Write(village ?? "");
            pkg.Write(on);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RaidPinRpc, pkg);
        }

        public static void SendRaids(long target)
        {
            // Resends a pin for each open raid to one peer.
            foreach (KeyValuePair<long, RaidInfo> kv in Active)
                Pin(target, kv.Key, kv.Value.Pos, kv.Value.Village, true);
        }

        public static void RPC_RaidPin(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            Vector3 at = pkg.ReadVector3();
            string village = pkg.ReadString();
            bool on = pkg.ReadBool();
            if (Minimap.instance == null) return;

            Minimap.PinData pin;
            // Any pin for this id is removed first, so on replaces it and off only removes it.
            if (Pins.TryGetValue(id, out pin))
            {
                Minimap.instance.RemovePin(pin);
                Pins.Remove(id);
            }
            if (on) Pins[id] = Minimap.instance.AddPin(at, Minimap.PinType.EventArea, Loc.T("raid_pin", village), false, false, 0L, default(Splatform.PlatformUserID));
        }

        public static void ResetClient()
        {
            // Removes every pin from the map and forgets them.
            if (Minimap.instance != null)
                foreach (Minimap.PinData p in Pins.Values) Minimap.instance.RemovePin(p);
            Pins.Clear();
        }

        // ---- console --------------------------------------------------------

        public static string Force(Vector3 near, bool raid)
        {
            // The stone whose village holds the point, otherwise the nearest stone anywhere.
            VillageMarker stone = VillageMarker.StoneFor(near);
            if (stone == null)
            {
                float best = float.MaxValue;
                foreach (VillageMarker m in UnityEngine.Object.FindObjectsByType<VillageMarker>(FindObjectsSortMode.None))
                {
                    if (m == null || m.Kind != "stone") continue;
                    float dd = (m.transform.position - near).sqrMagnitude;
                    if (dd < best) { best = dd; stone = m; }
                }
            }
            if (stone == null || stone.NView == null || !stone.NView.IsValid()) return Loc.T("cv_no_village");
            // Taking ownership lets this peer write the stone's ZDO.
            stone.NView.ClaimOwnership();
            ZDO z = stone.Zdo;
            long active = z.GetLong(ZActive, 0);
            if ((active != 0 && VillageIndex.VillagersOf(active, 0).Count > 0) || z.GetLong(ZRaidId, 0) != 0)
                return Loc.T("cv_already", stone.VillageName);
            if (!Spawn(stone, raid)) return Loc.T("cv_no_path");
            // The next caravan is set a full unscaled interval ahead.
            z.Set(ZNext, Now + Minutes(Plugin.CaravanIntervalMinutes.Value));
            return Loc.T(raid ? "cv_forced_raid" : "cv_forced", stone.VillageName);
        }

        // ---- news -----------------------------------------------------------

        public static void News(string village, int kind)
        {
            if (ZRoutedRpc.instance == null) return;
            // Sent to every peer; kind 0 is coming, 1 arrived and any other leaving.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, NewsRpc, village ?? "", kind);
        }

        public static void RPC_News(long sender, string village, int kind)
        {
            // Peers without a local player or message display show nothing.
            if (Player.m_localPlayer == null || MessageHud.instance == null) return;
            string key = kind == 0 ? "cv_coming" : (kind == 1 ? "cv_arrived" : "cv_leaving");
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Loc.T(key, village));
        }
    }

    // Villagers carry no star level: any level above one is set back to one,
    // and other mods' level and rarity hooks skip them.
    [HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
    internal static class CompatPatches
    {
        /// <summary>
        /// Rewrites the argument before SetLevel runs, so a villager given level 3 gets 1.
        /// </summary>
        [HarmonyPrefix]
        private static void SetLevel(Character __instance, ref int level)
        {
            if (__instance is Villager && level > 1) level = 1;
        }
    }

    internal static class Compat
    {
        // other mods' methods that must not touch villagers; missing ones are skipped
        private static readonly string[] Targets =
        {
            "PassiveTree.CreatureRarity:Give",
            "PassiveTree.RarityRoll:RollStars",
            "PassiveTree.RarityRoll:Sync",
            "StarLevelSystem.modules.CreatureSetup.CreatureSetupQueue:Enqueue"
        };

        private static bool _done;

        public static void Apply(Harmony h)
        {
            // Applies the patches once, however often it is called.
            if (_done) return;
            _done = true;
            MethodInfo skip = typeof(Compat).GetMethod("SkipVillagers",
                BindingFlags.NonPublic | BindingFlags.Static);
            foreach (string name in Targets)
            {
                try
                {
                    // Each name is Type:Method; a target that cannot be found is skipped, and a
                    // failing patch is logged without stopping the others.
                    MethodInfo m = AccessTools.Method(name);
                    if (m == null) continue;
                    h.Patch(m, prefix: new HarmonyMethod(skip));
                    Plugin.Log.LogInfo("Villagers excluded from " + name + ".");
                }
                catch (Exception e) { Plugin.Log.LogWarning("Could not exclude villagers from " + name + ": " + e.Message); }
            }
        }

        /// <summary>
        /// A prefix returning false skips the patched method, here whenever any argument is a
        /// villager.
        /// </summary>
        private static bool SkipVillagers(object[] __args)
        {
            if (__args == null) return true;
            foreach (object a in __args)
                if (a is Villager) return false;
            return true;
        }
    }
}
