/*
 * Keeps the authoritative village quest state on the server and answers client RPCs about it.
 * Content is parsed from embedded files plus admin YAML, and one Saga per player id is held in
 * memory and persisted to a file named after the world. Most action handlers follow the same path:
 * bail out unless running as server, call EnsureLoaded, resolve the sender to a player id and
 * Saga, change it, set _dirty, then push a fresh state with SendState. Tick counts calls and on
 * fixed multiples checks visited places, rotates offered side quests, ticks village levels and
 * saves dirty state. Outcomes go back to clients as routed RPCs carrying a message key and string
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace VikingsVillage
{
	/// <summary>
	///   Server-side village logic: the content, the saves, and everything that decides truth.
	/// </summary>
	internal static class VillageServer
	{
		/// <summary>
		/// Written as the first int of the save file; EnsureLoaded reads that int and discards it.
		/// </summary>
		private const int SaveVersion = 1;
		public static string Dir => Path.Combine(Paths.ConfigPath, "VikingsVillage");

		/// <summary>
		/// _loaded makes EnsureLoaded run once until Unload. _dirty is set by every change to a
		/// saga and cleared by Save; Tick flushes it every 30 ticks.
		/// </summary>
		private static bool _loaded, _dirty;
		/// <summary>
		/// Both paths are set in EnsureLoaded from the sanitised world name. While they are empty,
		/// Save and Audit do nothing.
		/// </summary>
		private static string _path, _logPath;
		private static readonly Dictionary<long, Saga> Sagas = new Dictionary<long, Saga>();
		/// <summary>
		/// The raw (name, text) pairs last handed to Content.Parse. Packed also builds from this
		/// list, and while it is empty EnsureLoaded calls LoadContent.
		/// </summary>
		private static List<KeyValuePair<string, string>> _files = new List<KeyValuePair<string, string>>();
		/// <summary>
		/// Gzipped copy of _files sent to clients; built lazily by Packed and reset on every
		/// content load.
		/// </summary>
		private static byte[] _contentPacked;
		private static int _seconds;
		private static readonly System.Random Rnd = new System.Random();
		/// <summary>
		/// Case-insensitive cache of prefab name to display token. It is cleared on reload because
		/// the tokens come from whatever content and prefabs were in place.
		/// </summary>
		private static readonly Dictionary<string, string> TokenCache =
			new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Per player id, the comma-joined side quest ids last sent by SendState; RotateOffers
		/// compares against it to decide whether a resend is needed.
		/// </summary>
		private static readonly Dictionary<long, string> OfferSent = new Dictionary<long, string>();

		/// <summary>Boss trophies, a catalogue line for each.</summary>
		private static readonly string[] TierKeys =
		{
			"defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
			"defeated_goblinking", "defeated_queen", "defeated_fader",
		};

		private static Content C => Content.Current;

		// ────────────────────────────────────────── content

		/// <summary>Read the embedded files, stamp a copy of the defaults into the config folder, add anything the admin wrote there.</summary>
		public static void LoadContent()
		{
			// Embedded files come first, so custom files always follow them in the list given to
			// Parse.
			var files = Content.EmbeddedFiles();
			// Any IO failure in this block only skips the custom step. The embedded files, and any
			// custom files already added, are still parsed below.
			try
			{
				string defaults = Path.Combine(Dir, "defaults");
				string custom = Path.Combine(Dir, "custom");
				Directory.CreateDirectory(defaults);
				Directory.CreateDirectory(custom);
				// Defaults are overwritten on every load, so edits made in that folder do not
				// survive; only the custom folder is read back.
				foreach (var f in files) File.WriteAllText(Path.Combine(defaults, f.Key), f.Value, Encoding.UTF8);
				string readme = Path.Combine(custom, "README.txt");
				// The readme is written only when missing, so an admin's edits to it are kept.
				if (!File.Exists(readme)) File.WriteAllText(readme, Loc.CustomReadme(), Encoding.UTF8);
				var extra = new List<string>(Directory.GetFiles(custom, "*.yml"));
				extra.AddRange(Directory.GetFiles(custom, "*.yaml"));
				// The .yml and .yaml lists are merged, then sorted case-insensitively. This gives
				// Parse the same order whatever order the file system enumerates them in.
				extra.Sort(StringComparer.OrdinalIgnoreCase);
				foreach (string path in extra)
					files.Add(new KeyValuePair<string, string>("custom/" + Path.GetFileName(path), File.ReadAllText(path, Encoding.UTF8)));
			}
			catch (Exception e) { Plugin.Log.LogWarning("Could not read custom content: " + e.Message); }

			// Parse collects problems in Errors instead of throwing; each one is logged as a
			// warning below.
			Content c = Content.Parse(files);
			foreach (string e in c.Errors) Plugin.Log.LogWarning("Content: " + e);
			Plugin.Log.LogInfo("Village content: " + c.Roles.Count + " roles, " + c.Dialogues.Count + " dialogues, " + c.Quests.Count + " quests, " + c.Tales.Count + " tales, " + c.Barks.Count + " bark pools, " + c.Contracts.Count + " contracts" + (c.Errors.Count > 0 ? " (" + c.Errors.Count + " warnings)" : "") + ".");
			// The new list, the cache resets and the swap of Content.Current all happen only after
			// a successful parse. Clearing the packed bytes and the token cache keeps either from
			// serving data derived from the old content.
			_files = files;
			_contentPacked = null;
			TokenCache.Clear();
			Content.Current = c;
		}

		private static byte[] Packed()
		{
			if (_contentPacked != null) return _contentPacked;
			var sb = new StringBuilder();
			// Each file becomes a \x1 marker, its name, a \x2 marker, then its text, all in one
			// string before gzipping.
			foreach (var f in _files) sb.Append('\x1').Append(f.Key).Append('\x2').Append(f.Value);
			_contentPacked = Rpc.Gzip(sb.ToString());
			return _contentPacked;
		}

		public static void RPC_ContentRequest(long sender)
		{
			if (!Rpc.IsServer) return;
			EnsureLoaded();
			SendContent(sender);
		}

		private static void SendContent(long target)
		{
			var pkg = new ZPackage();
			pkg.Write("0.2.4");
			pkg.Write(Packed());
			ZRoutedRpc.instance.InvokeRoutedRPC(target, "VV_Content", pkg);
		}

		public static void RPC_Reload(long sender)
		{
			if (!Rpc.IsServer) return;
			// Only admins may reload; anyone else gets the admin_only result and nothing changes.
			if (!Rpc.IsAdminSender(sender)) { Result(sender, false, "admin_only"); return; }
			LoadContent();
			// Every online peer gets the new content at once, not only the admin who asked.
			foreach (var p in Rpc.Online()) SendContent(p.Uid);
			Result(sender, true, "admin_reloaded", C.Quests.Count, C.Tales.Count, C.Errors.Count);
			// Admin actions are logged with pid 0.
			Audit("ADMIN", 0, "content reloaded");
		}

		// ────────────────────────────────────────── sagas

		public static void EnsureLoaded()
		{
			// _loaded is set before any reading. A failed or partial load therefore is not retried
			// on the next Tick; the server runs with whatever sagas were read, or none.
			if (_loaded || !Rpc.IsServer) return;
			_loaded = true;
			Sagas.Clear();
			// Content is parsed here first if nothing has loaded it yet, since sagas are read
			// against it.
			if (_files.Count == 0) LoadContent();
			string world = ZNet.instance.GetWorldName();
			if (string.IsNullOrEmpty(world)) world = "world";
			// Characters not allowed in file names become underscores; for example "a/b" becomes
			// "a_b".
			foreach (char c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
			Directory.CreateDirectory(Dir);
			_path = Path.Combine(Dir, world + ".dat");
			_logPath = Path.Combine(Dir, world + ".log");
			Cond.SetTiers(Plugin.RepTiers.Value);

			// No save file means a fresh world: the saga table simply stays empty.
			if (!File.Exists(_path)) return;
			try
			{
				var pkg = new ZPackage(File.ReadAllBytes(_path));
				// This skips the version int written by Save.
				pkg.ReadInt();
				int n = pkg.ReadInt();
				// A saga id that appears twice keeps the later entry.
				for (int i = 0; i < n; i++) { var s = Saga.Read(pkg); Sagas[s.Pid] = s; }
				Plugin.Log.LogInfo("Village sagas loaded: " + Sagas.Count + " players.");
			}
			catch (Exception e)
			{
				// On any read error the partial table is thrown away and the file is copied aside.
				// The next Save will back the broken file up to .bak and then replace it.
				Sagas.Clear();
				string backup = _path + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
				Plugin.Log.LogError("Could not load " + _path + " — copy saved as " + backup + ". " + e);
				try { File.Copy(_path, backup, true); } catch { }
			}
		}

		private static void Save()
		{
			if (!_loaded || string.IsNullOrEmpty(_path)) return;
			// The flag is cleared before writing and restored in the catch, so a failed write is
			// tried again at the next periodic save.
			_dirty = false;
			try
			{
				var pkg = new ZPackage();
				pkg.Write(SaveVersion);
				pkg.Write(Sagas.Count);
				foreach (var s in Sagas.Values) s.Write(pkg);
				// The new bytes go to a temp file first. The previous save is then copied to .bak
				// before the temp file is copied over the real path.
				string tmp = _path + ".tmp";
				File.WriteAllBytes(tmp, pkg.GetArray());
				if (File.Exists(_path)) File.Copy(_path, _path + ".bak", true);
				File.Copy(tmp, _path, true);
				File.Delete(tmp);
			}
			catch (Exception e) { _dirty = true; Plugin.Log.LogError("Village save error: " + e); }
		}

		public static void Unload()
		{
			// Unload saves whenever sagas were loaded, whether or not they are dirty, then drops
			// them.
			if (_loaded) Save();
			_loaded = false;
			Sagas.Clear();
			VillageLevels.Unload();
		}

		internal static void MarkDirty() { _dirty = true; }

		/// <summary>A world-scoped file name, so the journal and the village log travel with the world.</summary>
		internal static string WorldFile(string suffix)
		{
			// Unlike EnsureLoaded, this tolerates a missing ZNet and falls back to the name
			// "world".
			string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
			if (string.IsNullOrEmpty(world)) world = "world";
			foreach (char c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
			Directory.CreateDirectory(Dir);
			return Path.Combine(Dir, world + suffix);
		}

		internal static void RollDay(Saga s)
		{
			// Daily counters reset only when Saga.Today differs from the stored day, so repeated
			// calls on the same day do nothing.
			int d = Saga.Today;
			if (s.Day == d) return;
			s.Day = d;
			s.RepToday = 0;
			s.SideToday = 0;
			_dirty = true;
		}

		/// <summary>Give reputation, capped per day; say the tier-up the first time each tier is reached; return what was actually given.</summary>
		internal static int GrantRep(long sender, Saga s, int amount, List<string> keys, bool capped)
		{
			if (amount == 0) return 0;
			RollDay(s);
			// Only positive grants are capped. A negative amount neither consumes nor checks the
			// daily allowance.
			if (capped && amount > 0)
			{
				// Example: a limit of 100 with RepToday at 80 and an amount of 50 gives left 20.
				// The amount is cut to 20 and RepToday becomes 100, so the next capped grant
				// returns 0 with rep_daily_cap.
				int left = Math.Max(0, Plugin.DailyRepLimit.Value - s.RepToday);
				if (left <= 0) { Result(sender, false, "rep_daily_cap", Plugin.DailyRepLimit.Value); return 0; }
				if (amount > left) amount = left;
				s.RepToday += amount;
			}
			int before = Cond.Tier(s.Rep);
			// Reputation is floored at 0. The tier is read before and after so that crossings can
			// be reported.
			s.Rep = Math.Max(0, s.Rep + amount);
			int after = Cond.Tier(s.Rep);
			Result(sender, true, "reward_rep", amount);
			// Each tier crossed is reported once. Going from tier 1 to 3 adds VV_Rep2 and VV_Rep3,
			// and only tier 3 is announced server-wide. A drop in tier runs no iterations.
			for (int t = before + 1; t <= after; t++)
			{
				if (keys != null) keys.Add("VV_Rep" + t);
				Result(sender, true, "rep_tier", "@tier_" + t);
				if (t >= 3) AnnounceAll("announce_tier", s.Name, "@tier_" + t);
			}
			_dirty = true;
			return amount;
		}

		internal static void Audit(string who, long pid, string what)
		{
			// Nothing is logged before EnsureLoaded has set the log path.
			if (string.IsNullOrEmpty(_logPath)) return;
			// Timestamps are UTC. Write failures are swallowed so that logging never breaks an
			// action.
			try { File.AppendAllText(_logPath, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "Z | " + who + " (" + pid + ") | " + what + Environment.NewLine); }
			catch { }
		}

		internal static Saga Get(long pid, string name)
		{
			Saga s;
			// Sagas are created on first use, and the stored name follows the player's current
			// name whenever a non-empty one is given.
			if (!Sagas.TryGetValue(pid, out s)) { s = new Saga { Pid = pid }; Sagas[pid] = s; _dirty = true; }
			if (!string.IsNullOrEmpty(name) && s.Name != name) { s.Name = name; _dirty = true; }
			return s;
		}

		private static CondCtx Ctx(Saga s, string npcRole)
		{
			// Builds the condition context for one saga and NPC role. The rain phase is reported
			// as "day", and global keys are read live from ZoneSystem.
			return new CondCtx
			{
				IsServer = true,
				NpcRole = npcRole ?? "",
				Patron = Integrations.PatronOf(s.Pid),
				InGuild = Integrations.GuildTag(s.Pid).Length > 0,
				TimeOfDay = VillagerAI.PhaseNow() == "rain" ? "day" : VillagerAI.PhaseNow(),
				HasKeyLive = k => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(k),
			};
		}

		// ────────────────────────────────────────── messaging

		internal static void Result(long target, bool ok, string key, params object[] args)
		{
			// A target of 0 means no recipient, so callers can pass an offline player's missing
			// uid without checking.
			if (target == 0) return;
			var pkg = new ZPackage();
			pkg.Write(ok);
			pkg.Write(key);
			pkg.Write(args.Length);
			// Every argument is sent as a string formatted with invariant culture; null becomes an
			// empty string.
			foreach (object a in args) pkg.Write(a == null ? "" : Convert.ToString(a, CultureInfo.InvariantCulture));
			ZRoutedRpc.instance.InvokeRoutedRPC(target, "VV_Result", pkg);
		}

		internal static void AnnounceAll(string key, params object[] args)
		{
			// Same layout as Result, without the ok flag: the key, a count, then each argument as
			// a string.
			var pkg = new ZPackage();
			pkg.Write(key);
			pkg.Write(args.Length);
			foreach (object a in args) pkg.Write(a == null ? "" : Convert.ToString(a, CultureInfo.InvariantCulture));
			ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VV_Announce", pkg); // target 0 = everyone
		}

		// ────────────────────────────────────────── contracts (the daily order board)

		/// <summary>Which side quests a player has been offered today. Deterministic from the day and the player; never more than the cap.</summary>
		private static HashSet<string> OfferedSide(Saga s)
		{
			// The stored set is cleared before ranking. SendState stores the returned set back on
			// the saga afterwards.
			s.OfferedSide = null;
			// Counts active side quests that are neither story quests nor contracts; these use up
			// offer slots.
			int ongoing = 0;
			foreach (var st in s.Quests.Values)
				if (st.Status == QuestState.Active && st.Contract == null)
				{
					var d = C.Quest(st.Id);
					if (d != null && !d.Story) ongoing++;
				}
			var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			RollDay(s);
			// Example: 3 offered slots, a daily limit of 5, SideToday 4 and 1 ongoing give min(2,
			// 0) = 0, so nothing is offered.
			int left = Math.Min(Plugin.SideQuestsOffered.Value - ongoing, Plugin.DailySideQuests.Value - s.SideToday - ongoing);
			if (left <= 0) return set;
			// Time is cut into buckets of at least 5 minutes. The offers can therefore change
			// within a day whenever the bucket number changes.
			long period = (long)(Math.Max(5f, Plugin.SideQuestRotationMinutes.Value) * TimeSpan.TicksPerMinute);
			long slot = DateTime.UtcNow.Ticks / period;
			var ctx = Ctx(s, "");
			var ranked = new List<KeyValuePair<int, string>>();
			foreach (var q in C.QuestList)
			{
				if (q.Hidden || q.Story || q.Giver.Length == 0) continue;
				if (!Cond.Available(q, s, C, ctx)) continue;
				// The sort key mixes the player id, the time bucket and the quest id hash. The
				// same player, bucket and content rank the same way within a process, and the
				// lowest `left` keys are offered.
				int key = unchecked((int)((s.Pid * 31L + slot * 7919L) ^ (q.Id.GetHashCode() * 486187739L)));
				ranked.Add(new KeyValuePair<int, string>(key, q.Id));
			}
			ranked.Sort((a, b) => a.Key.CompareTo(b.Key));
			for (int i = 0; i < ranked.Count && i < left; i++) set.Add(ranked[i].Value);
			return set;
		}

		// ────────────────────────────────────────── state

		internal static void SendState(long target, Saga s)
		{
			if (target == 0 || s == null) return;
			// Contracts are refreshed first so a turned day clears stale contracts before the saga
			// is written out.
			RefreshContracts(s);
			s.OfferedSide = OfferedSide(s);
			// Records what was sent, for RotateOffers to compare.
			OfferSent[s.Pid] = string.Join(",", new List<string>(s.OfferedSide).ToArray());
			var pkg = new ZPackage();
			// The package holds a format int of 1, the tier setting, the content hash, whether
			// coins go to the bank, the saga, the offered ids, then a pin flag with an optional
			// position.
			pkg.Write(1);
			pkg.Write(Plugin.RepTiers.Value);
			pkg.Write(C.Hash);
			pkg.Write(Integrations.BankReady && Plugin.CoinsToBank.Value);
			s.Write(pkg);
			pkg.Write(s.OfferedSide.Count);
			foreach (string id in s.OfferedSide) pkg.Write(id);
			Vector3 pin = Vector3.zero;
			// A pin is sent only when the option is on, the newcomer_done flag is absent and a
			// jarl home is found.
			bool has = Plugin.NewcomerMapPin.Value && !s.Flags.Contains("newcomer_done") && NewcomerPin(target, out pin);
			pkg.Write(has);
			if (has) pkg.Write(pin);
			ZRoutedRpc.instance.InvokeRoutedRPC(target, "VV_State", pkg);
		}

		// ────────────────────────────────────────── hand-over

		internal static void Deliver(long target, List<ItemRecord> items, List<string> playerKeys)
		{
			if (target == 0) return;
			// Nothing is sent when there are neither items nor keys.
			if ((items == null || items.Count == 0) && (playerKeys == null || playerKeys.Count == 0)) return;
			var pkg = new ZPackage();
			pkg.Write(items == null ? 0 : items.Count);
			if (items != null) foreach (var r in items) r.Write(pkg);
			pkg.Write(playerKeys == null ? 0 : playerKeys.Count);
			if (playerKeys != null) foreach (string k in playerKeys) pkg.Write(k);
			ZRoutedRpc.instance.InvokeRoutedRPC(target, "VV_Deliver", pkg);
		}

		// ────────────────────────────────────────── who an NPC is, and where they are

		/// <summary>Resolve the NPC the client is talking to; it is only accepted within reach of the sender.</summary>
		private static bool NpcRole(ZDOID npc, long sender, out string role)
		{
			role = "";
			// An empty id means the action is not at an NPC. It is accepted with an empty role,
			// which later checks treat as "no NPC".
			if (npc.IsNone()) return true;
			ZDO zdo = ZDOMan.instance.GetZDO(npc);
			if (zdo == null) return false;
			// The board prefab maps to the role "board"; any other object uses its stored vv_role
			// string.
			role = zdo.GetPrefab() == "VV_Board".GetStableHashCode() ? "board" : zdo.GetString("vv_role", "");
			// The limit is 15 units. If the sender's position cannot be found, the distance check
			// is skipped.
			if (Rpc.PositionOf(sender, out Vector3 me) && (zdo.GetPosition() - me).sqrMagnitude > 15f * 15f) return false;
			return true;
		}

		/// <summary>A prefab's shared display name ("$enemy_goblin").</summary>
		private static string Token(string prefab)
		{
			// A trailing * marks a wildcard, so "Troll*" and "Troll" share one cache entry.
			prefab = prefab.TrimEnd('*');
			if (TokenCache.TryGetValue(prefab, out string t)) return t;
			// Names that already start with $ are used as tokens unchanged.
			t = prefab.StartsWith("$") ? prefab : "";
			if (t.Length == 0 && ZNetScene.instance != null)
			{
				var go = ZNetScene.instance.GetPrefab(prefab);
				var ch = go != null ? go.GetComponent<Character>() : null;
				if (ch != null) t = ch.m_name;
			}
			// Fallback when no Character prefab is found: for example "Boar" becomes
			// "$enemy_boar".
			if (t.Length == 0) t = "$enemy_" + prefab.ToLowerInvariant();
			TokenCache[prefab] = t;
			return t;
		}

		private static bool KillMatches(ObjectiveDef o, string token)
		{
			if (o.Type != "kill") return false;
			// Targets may list alternatives separated by |. An alternative ending in * matches
			// reported tokens by prefix; one without matches them exactly, ignoring case.
			foreach (string p in o.Target.Split('|'))
			{
				string t = p.Trim();
				if (t.Length == 0) continue;
				string want = Token(t);
				bool match = t.EndsWith("*") ? token.StartsWith(want, StringComparison.OrdinalIgnoreCase) : string.Equals(token, want, StringComparison.OrdinalIgnoreCase);
				if (match) return true;
			}
			return false;
		}

		// ────────────────────────────────────────── the server's clock

		public static void Tick()
		{
			// Ticks before the first successful load keep retrying EnsureLoaded; off the server it
			// never loads and Tick returns.
			if (!_loaded) EnsureLoaded();
			if (!_loaded) return;
			_seconds++;
			// Place checks run every 2 ticks and offer rotation every 60. Village levels run at 15
			// past each 30, half a cycle away from saves, which run at each multiple of 30 when
			// dirty.
			if (_seconds % 2 == 0) CheckPlaces();
			if (_seconds % 60 == 0) RotateOffers();
			if (_seconds % 30 == 15) VillageLevels.Tick();
			if (_seconds % 30 == 0 && _dirty) Save();
		}

		/// <summary>Push a fresh state to anyone whose offered side quests have changed.</summary>
		private static void RotateOffers()
		{
			foreach (var p in Rpc.Online())
			{
				// Online players without a saga are skipped until they first make a request.
				if (!Sagas.TryGetValue(p.Pid, out Saga s)) continue;
				string now = string.Join(",", new List<string>(OfferedSide(s)).ToArray());
				// A resend happens only when the offered set differs from, or was never, recorded.
				if (!OfferSent.TryGetValue(p.Pid, out string was) || was != now) SendState(p.Uid, s);
			}
		}

		private static void CheckPlaces()
		{
			foreach (var p in Rpc.Online())
			{
				if (!Sagas.TryGetValue(p.Pid, out Saga s)) continue;
				// The values are copied because SendState inside the loop refreshes contracts,
				// which can remove quests from this dictionary.
				foreach (var st in new List<QuestState>(s.Quests.Values))
				{
					if (st.Status != QuestState.Active) continue;
					var def = s.Def(st.Id, C);
					if (def == null) continue;
					for (int i = 0; i < def.Objectives.Count; i++)
					{
						var o = def.Objectives[i];
						if (o.Type != "visit" && o.Type != "biome") continue;
						// Visit and biome objectives are one-shot: progress 1 means done.
						if (st.P(i) >= 1) continue;
						bool inside = o.Type == "biome" ? InBiome(p.Pos, o.Target) : NearLocation(p.Pos, o.Target, o.Radius);
						if (!inside) continue;
						// Saved progress arrays can be shorter than the current objective list, so
						// the array is grown before indexing.
						Grow(st, def);
						st.Progress[i] = 1;
						_dirty = true;
						Result(p.Uid, true, "obj_done", QRef(def), ORef(def, i));
						Audit(s.Name, s.Pid, def.Id + ": reached " + o.Type + " " + o.Target);
						SendState(p.Uid, s);
					}
				}
			}
		}

		private static bool InBiome(Vector3 p, string biome)
		{
			if (WorldGenerator.instance == null) return false;
			// The biome enum name is compared, ignoring case, with each |-separated alternative.
			string b = WorldGenerator.instance.GetBiome(p).ToString();
			foreach (string w in biome.Split('|'))
				if (string.Equals(b, w.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}

		/// <summary>Whether a location whose prefab name starts with one of the given prefixes lies within the radius.</summary>
		private static bool NearLocation(Vector3 p, string prefix, float radius)
		{
			if (ZoneSystem.instance == null) return false;
			// Distance is horizontal only (x and z) and compared squared, so height does not
			// count.
			float r2 = radius * radius;
			foreach (var loc in ZoneSystem.instance.m_locationInstances.Values)
			{
				if (loc.m_location == null) continue;
				float dx = loc.m_position.x - p.x, dz = loc.m_position.z - p.z;
				if (dx * dx + dz * dz > r2) continue;
				foreach (string w in prefix.Split('|'))
					if (loc.m_location.m_prefabName.StartsWith(w.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
			}
			return false;
		}

		private static void Grow(QuestState st, QuestDef q)
		{
			// The array is never shrunk. When it is grown, existing progress is kept and new slots
			// start at 0.
			if (st.Progress.Length >= q.Objectives.Count) return;
			int[] grown = new int[q.Objectives.Count];
			Array.Copy(st.Progress, grown, st.Progress.Length);
			st.Progress = grown;
		}

		/// <summary>How a journal line names a quest: a real id by #q:, or the recipe of a repeatable one by #c:.</summary>
		private static string QRef(QuestDef q)
		{
			if (q == null) return "";
			// Example: a story quest with id intro becomes "#q:intro".
			if (!q.IsContract) return "#q:" + q.Id;
			var o = q.Objectives.Count > 0 ? q.Objectives[0] : null;
			// Example: a contract from template hunt with a first objective of kill Boar 5 becomes
			// "#c:hunt:kill:Boar:5"; with no objectives the tail is "kill::1".
			return "#c:" + q.Template + ":" + (o != null ? o.Type + ":" + o.Target + ":" + o.Amount : "kill::1");
		}

		/// <summary>
		/// Example: objective 2 of quest intro becomes "#o:2:#q:intro".
		/// </summary>
		private static string ORef(QuestDef q, int index) { return "#o:" + index + ":" + QRef(q); }

		public static string ObjectiveText(ObjectiveDef o)
		{
			return o.Label.Length > 0 ? o.Label : (o.Type + " " + o.Target);
		}

		// ────────────────────────────────────────── actions

		public static void RPC_Request(long sender)
		{
			if (!Rpc.IsServer) return;
			EnsureLoaded();
			long pid;
			string name;
			// Senders that cannot be resolved to a player are ignored without a reply.
			if (!Rpc.Resolve(sender, out pid, out name)) return;
			SendState(sender, Get(pid, name));
			// The initial request also pushes village levels and caravan raids to the sender.
			VillageLevels.SendTo(sender);
			Caravan.SendRaids(sender);
		}

		public static void RPC_Pin(long sender, string questId)
		{
			if (!Rpc.IsServer) return;
			EnsureLoaded();
			long pid;
			string name;
			if (!Rpc.Resolve(sender, out pid, out name)) return;
			var s = Get(pid, name);
			// Pinning toggles. Only active quests can be added, and when more than 3 are pinned
			// the oldest is dropped first.
			if (s.Pins.Contains(questId)) s.Pins.Remove(questId);
			else if (s.IsActive(questId)) { s.Pins.Add(questId); while (s.Pins.Count > 3) s.Pins.RemoveAt(0); }
			_dirty = true;
			SendState(sender, s);
		}

		public static void RPC_Keys(long sender, ZPackage pkg)
		{
			if (!Rpc.IsServer) return;
			EnsureLoaded();
			long pid;
			string name;
			if (!Rpc.Resolve(sender, out pid, out name)) return;
			var s = Get(pid, name);
			// At most 200 keys are read from one package, and only keys of 1 to 63 characters are
			// kept.
			int n = Math.Min(pkg.ReadInt(), 200);
			bool changed = false;
			for (int i = 0; i < n; i++)
			{
				string k = pkg.ReadString();
				if (k.Length > 0 && k.Length < 64 && s.Keys.Add(k)) changed = true;
			}
			// State is resent only if a new key was actually added.
			if (!changed) return;
			_dirty = true;
			SendState(sender, s);
		}

		/// <summary>Kill counts, one per distinct creature, with how many died since the last count.</summary>
		public static void RPC_Kill(long sender, ZPackage pkg)
		{
			if (!Rpc.IsServer) return;
			EnsureLoaded();
			long pid;
			string name;
			if (!Rpc.Resolve(sender, out pid, out name)) return;
			var s = Get(pid, name);
			// At most 50 entries are read, and each delta is clamped to 0..20.
			int n = Math.Min(pkg.ReadInt(), 50);
			bool any = false;
			for (int i = 0; i < n; i++)
			{
				string token = pkg.ReadString();
				int delta = Mathf.Clamp(pkg.ReadInt(), 0, 20);
				// One reported token can advance several objectives across all active quests.
				foreach (var st in s.Quests.Values)
				{
					if (st.Status != QuestState.Active) continue;
					var def = s.Def(st.Id, C);
					if (def == null) continue;
					for (int o = 0; o < def.Objectives.Count; o++)
					{
						var ob = def.Objectives[o];
						// Progress is capped at the objective's amount. Example: amount 10,
						// progress 8 and delta 5 give 10, and obj_done is sent.
						if (!KillMatches(ob, token) || st.P(o) >= ob.Amount) continue;
						Grow(st, def);
						st.Progress[o] = Math.Min(ob.Amount, st.Progress[o] + delta);
						any = true;
						if (st.Progress[o] >= ob.Amount) Result(sender, true, "obj_done", QRef(def), ORef(def, o));
					}
				}
			}
			if (!any) return;
			_dirty = true;
			SendState(sender, s);
		}

		/// <summary>One action of a player at an NPC: a dialogue option, accepting, turning in, abandoning, a tale, a contract, a talk or a village upgrade.</summary>
		public static void RPC_Act(long sender, ZPackage pkg)
		{
			if (!Rpc.IsServer) return;
			EnsureLoaded();
			// The whole package, items included, is read before any check, so every early exit
			// below can hand the items back.
			int act = pkg.ReadInt();
			ZDOID npc = pkg.ReadZDOID();
			string a = pkg.ReadString();
			string b = pkg.ReadString();
			int index = pkg.ReadInt();
			var items = new List<ItemRecord>();
			// At most 64 item records are read.
			int n = Math.Min(pkg.ReadInt(), 64);
			for (int i = 0; i < n; i++) items.Add(ItemRecord.Read(pkg));

			long pid;
			string name;
			// When the sender cannot be resolved, the items offered are returned untouched.
			if (!Rpc.Resolve(sender, out pid, out name)) { Deliver(sender, items, null); return; }
			var s = Get(pid, name);
			string role;
			// An unknown or distant NPC returns the items and reports act_too_far.
			if (!NpcRole(npc, sender, out role)) { Deliver(sender, items, null); Result(sender, false, "act_too_far"); return; }
			var ctx = Ctx(s, role);
			try
			{
				switch (act)
				{
					case ActMode.Option: DoOption(sender, s, ctx, a, b, index, items); break;
					case ActMode.Accept: Accept(sender, s, ctx, a, true); break;
					// TurnIn returns unused items itself, so the list is dropped here to avoid a
					// second delivery.
					case ActMode.TurnIn: TurnIn(sender, s, ctx, a, items); items = null; break;
					case ActMode.Abandon: Abandon(sender, s, a); break;
					case ActMode.Tale: Tale(sender, s, ctx, a); break;
					case ActMode.Contract: TakeContract(sender, s, ctx, a); break;
					case ActMode.Talk: TalkTo(sender, s, ctx, a); break;
					case ActMode.Develop:
						{
							long lid;
							// Village development works only at the jarl and needs a numeric
							// village id. Index 1 proclaims; any other index delivers goods.
							if (role != "jarl" || !long.TryParse(a, out lid)) Result(sender, false, "act_cond");
							else if (index == 1) VillageLevels.Proclaim(sender, s, lid, b);
							else { VillageLevels.Deliver(sender, s, lid, b, items ?? new List<ItemRecord>()); items = null; }
							break;
						}
				}
			}
			catch (Exception e) { Plugin.Log.LogError("Village action failed: " + e); }
			// Items still held after the switch go back to the player, including when an action
			// threw.
			if (items != null && items.Count > 0) Deliver(sender, items, null);
			// The state is always resent, even after failure, so the client view is corrected.
			SendState(sender, s);
		}

		private static void DoOption(long sender, Saga s, CondCtx ctx, string dialogueId, string nodeId, int index, List<ItemRecord> items)
		{
			var dialogue = C.Dialogue(dialogueId);
			NodeDef node;
			// An unknown dialogue, unknown node or out-of-range option ends the action silently.
			if (dialogue == null || !dialogue.Nodes.TryGetValue(nodeId, out node)) return;
			if (index < 0 || index >= node.Options.Count) return;
			var o = node.Options[index];
			if (!Cond.All(o.If, s, C, ctx)) { Result(sender, false, "act_cond"); return; }
			// Each Do entry is "kind:arg"; for example "flag: met_smith" gives kind "flag" and arg
			// "met_smith". Unknown kinds are skipped.
			foreach (string d in o.Do)
			{
				int colon = d.IndexOf(':');
				string kind = (colon < 0 ? d : d.Substring(0, colon)).Trim().ToLowerInvariant();
				string arg = colon < 0 ? "" : d.Substring(colon + 1).Trim();
				switch (kind)
				{
					case "start": Accept(sender, s, ctx, arg, false); break;
					case "complete":
						{
							// Items are moved out so later actions, and the final return in
							// RPC_Act, do not hand them back a second time.
							var taken = new List<ItemRecord>(items);
							items.Clear();
							TurnIn(sender, s, ctx, arg, taken);
							break;
						}
					case "abandon": Abandon(sender, s, arg); break;
					case "flag": if (s.Flags.Add(arg)) { _dirty = true; Audit(s.Name, s.Pid, "flag " + arg); } break;
					case "unflag": if (s.Flags.Remove(arg)) _dirty = true; break;
					case "tale": Tale(sender, s, ctx, arg); break;
					case "talk": TalkTo(sender, s, ctx, arg); break;
				}
			}
		}

		private static void Accept(long sender, Saga s, CondCtx ctx, string questId, bool fromHub)
		{
			QuestDef q = C.Quest(questId);
			if (q == null) { Result(sender, false, "act_no_quest"); return; }
			// Starting a quest from the hub requires it to be visible and given by this NPC's
			// role. Starts triggered by dialogue skip this check.
			if (fromHub && (q.Hidden || !string.Equals(q.Giver, ctx.NpcRole, StringComparison.OrdinalIgnoreCase)))
			{ Result(sender, false, "act_cond"); return; }
			// Only side quests are held to the daily side limit.
			if (!q.Story && !q.IsContract)
			{
				RollDay(s);
				if (s.SideToday >= Plugin.DailySideQuests.Value)
				{ Result(sender, false, "daily_side_limit", Plugin.DailySideQuests.Value); return; }
			}
			// For hub starts, the offered set is computed and held on the saga only while
			// availability is checked, then cleared again.
			if (fromHub) s.OfferedSide = OfferedSide(s);
			bool ok = Cond.Available(q, s, C, ctx);
			s.OfferedSide = null;
			if (!ok) { Result(sender, false, "act_cond"); return; }
			var st = s.Get(q.Id);
			// A finished quest reuses its state: status, progress and start time are reset, while
			// the completion count is kept.
			if (st == null) { st = new QuestState { Id = q.Id }; s.Quests[q.Id] = st; }
			st.Status = QuestState.Active;
			st.Progress = new int[q.Objectives.Count];
			st.Started = DateTime.UtcNow.Ticks;
			// New quests are pinned automatically only while fewer than 3 are pinned.
			if (s.Pins.Count < 3 && !s.Pins.Contains(q.Id)) s.Pins.Add(q.Id);
			_dirty = true;
			Audit(s.Name, s.Pid, "accepted " + q.Id);
			Result(sender, true, "quest_started", QRef(q));
		}

		private static void Abandon(long sender, Saga s, string questId)
		{
			var st = s.Get(questId);
			if (st == null || st.Status != QuestState.Active) return;
			// The definition is looked up before the state may be removed, so the reply can still
			// name the quest.
			var q = s.Def(questId, C);
			// A quest completed before goes back to completed; otherwise it is forgotten.
			if (st.Completions > 0) st.Status = QuestState.Done; else s.Quests.Remove(questId);
			s.Pins.Remove(questId);
			_dirty = true;
			Audit(s.Name, s.Pid, "abandoned " + questId);
			Result(sender, true, "quest_abandoned", q != null ? QRef(q) : questId);
		}

		private static void TalkTo(long sender, Saga s, CondCtx ctx, string questId)
		{
			var st = s.Get(questId);
			var q = s.Def(questId, C);
			if (st == null || q == null || st.Status != QuestState.Active) return;
			for (int i = 0; i < q.Objectives.Count; i++)
			{
				var o = q.Objectives[i];
				// Only talk objectives naming the current NPC's role are settled. Several can be
				// settled in one visit.
				if (o.Type != "talk" || st.P(i) >= 1 || !o.TalksTo(ctx.NpcRole)) continue;
				Grow(st, q);
				st.Progress[i] = 1;
				_dirty = true;
				Result(sender, true, "obj_done", QRef(q), ORef(q, i));
			}
		}

		private static void Tale(long sender, Saga s, CondCtx ctx, string taleId)
		{
			TaleDef t = C.Tale(taleId);
			if (t == null) return;
			// When at an NPC, the tale must belong to that teller; with no NPC the teller check is
			// skipped.
			if (ctx.NpcRole.Length > 0 && !string.Equals(t.Teller, ctx.NpcRole, StringComparison.OrdinalIgnoreCase)) return;
			if (!Cond.All(t.Requires, s, C, ctx)) return;
			// A tale already heard changes nothing and sends no message.
			if (!s.Tales.Add(t.Id)) return;
			_dirty = true;
			Audit(s.Name, s.Pid, "heard tale " + t.Id);
			Result(sender, true, "tale_learned", "#t:" + t.Id, s.Tales.Count, C.Tales.Count);
			// Everyone is told when a player has heard every tale in the content.
			if (s.Tales.Count == C.Tales.Count && C.Tales.Count > 0) AnnounceAll("announce_all_tales", s.Name);
		}

		/// <summary>Pay out only what the objectives asked for, hand back the rest, and only say yes once the goods are down.</summary>
		private static void TurnIn(long sender, Saga s, CondCtx ctx, string questId, List<ItemRecord> items)
		{
			var st = s.Get(questId);
			var q = s.Def(questId, C);
			if (st == null || q == null || st.Status != QuestState.Active)
			{
				// Every refusal in TurnIn hands back all the items offered before replying.
				Deliver(sender, items, null);
				Result(sender, false, "act_no_quest");
				return;
			}
			string turnInRole = q.TurnInRole;
			// Contracts can be turned in at the board, the jarl or their own role. Other quests
			// need some NPC, and the matching role when the quest names one.
			bool here = q.IsContract
				? (ctx.NpcRole == "board" || ctx.NpcRole == "jarl" || string.Equals(turnInRole, ctx.NpcRole, StringComparison.OrdinalIgnoreCase))
				: (ctx.NpcRole.Length > 0 && (turnInRole.Length == 0 || string.Equals(turnInRole, ctx.NpcRole, StringComparison.OrdinalIgnoreCase)));
			if (!here)
			{
				Deliver(sender, items, null);
				Result(sender, false, "act_wrong_npc", "#r:" + turnInRole);
				return;
			}
			// Every objective except fetch must already be complete. The first one that is not is
			// reported, and nothing is taken.
			for (int i = 0; i < q.Objectives.Count; i++)
			{
				var o = q.Objectives[i];
				if (o.Type == "fetch") continue;
				if (Cond.ObjectiveDone(o, i, st, s, ctx, false)) continue;
				Deliver(sender, items, null);
				Result(sender, false, "act_not_ready", ORef(q, i));
				return;
			}
			// Fetch amounts are summed per prefab; for example, objectives for Wood 10 and Wood 5
			// need Wood 15.
			var need = new Dictionary<string, int>();
			foreach (var o in q.Objectives)
				if (o.Type == "fetch") { int was; need.TryGetValue(o.Target, out was); need[o.Target] = was + o.Amount; }
			var have = new Dictionary<string, int>();
			foreach (var r in items) { int was; have.TryGetValue(r.Prefab, out was); have[r.Prefab] = was + r.Stack; }
			foreach (var kv in need)
			{
				int got; have.TryGetValue(kv.Key, out got);
				// Turn-in is all or nothing: the first shortfall returns every item and reports
				// how many are missing.
				if (got < kv.Value) { Deliver(sender, items, null); Result(sender, false, "act_missing_items", kv.Value - got, ItemName(kv.Key)); return; }
			}
			// Example: with 15 Wood needed and stacks of 10 and 8, the first stack is spent whole
			// and the second spends 5, returning a clone of 3.
			var back = new List<ItemRecord>();
			var left = new Dictionary<string, int>(need);
			foreach (var r in items)
			{
				int owed; left.TryGetValue(r.Prefab, out owed);
				int spend = Math.Min(owed, r.Stack);
				if (spend > 0) left[r.Prefab] = owed - spend;
				if (r.Stack - spend > 0) back.Add(r.Clone(r.Stack - spend));
			}
			// The change is handed back before the completion is recorded.
			Deliver(sender, back, null);
			st.Status = QuestState.Done;
			st.Completions++;
			st.LastDay = Saga.Today;
			s.QuestsDone++;
			// Only side quests count toward the daily side total.
			if (!q.Story && !q.IsContract) { RollDay(s); s.SideToday++; }
			s.Pins.Remove(q.Id);
			if (q.IsContract) s.Quests.Remove(q.Id); // the board has a few orders a day; they are not a saga
			_dirty = true;
			Audit(s.Name, s.Pid, "completed " + q.Id + (q.IsContract ? " (contract)" : ""));
			Result(sender, true, "quest_done", QRef(q));
			// Rewards are paid after the quest is marked done and removed from the pins.
			Reward(sender, s, q, ctx);
			if (q.Chain == "saga" && q.Chapter > 0 && Plugin.AnnounceSaga.Value) AnnounceAll("announce_saga", s.Name, QRef(q));
			if (q.Reward.Flags.Contains("newcomer_done") && Plugin.AnnounceSaga.Value) AnnounceAll("announce_newcomer", s.Name);
			// Completions are saved at once instead of waiting for the periodic save.
			Save();
		}

		private static void Reward(long sender, Saga s, QuestDef q, CondCtx ctx)
		{
			RewardDef r = q.Reward;
			float mult = Plugin.RewardMultiplier.Value;
			var items = new List<ItemRecord>();
			// Coins are scaled and rounded; 25 coins at a multiplier of 1.5 give 37.5, which
			// rounds to 38.
			int coins = Mathf.RoundToInt(r.Coins * mult);
			if (coins > 0)
			{
				// When banking is on and the credit succeeds, coins go to the bank. Otherwise they
				// are delivered as a Coins item.
				if (Plugin.CoinsToBank.Value && Integrations.BankCredit(s.Pid, s.Name, coins, "Vikings Village: " + q.Title))
					Result(sender, true, "reward_bank", coins);
				else { items.Add(new ItemRecord { Prefab = "Coins", Stack = coins }); Result(sender, true, "reward_coins", coins); }
			}
			foreach (var st in r.Items) items.Add(new ItemRecord { Prefab = st.Prefab, Stack = st.Amount });

			// Player keys collect the reward keys plus any VV_Rep tier keys that GrantRep adds.
			// Side quests count against the daily reputation cap.
			var keys = new List<string>(r.PlayerKeys);
			foreach (string f in r.Flags) s.Flags.Add(f);
			foreach (string t in r.Tales)
			{
				// Tale ids missing from the content are skipped; tales already known send no
				// message.
				if (!C.Tales.ContainsKey(t)) continue;
				if (s.Tales.Add(t)) Result(sender, true, "tale_learned", "#t:" + t, s.Tales.Count, C.Tales.Count);
			}
			// Story quests are not held to the daily reputation cap.
			if (r.Rep != 0) GrantRep(sender, s, Mathf.RoundToInt(r.Rep * mult), keys, !q.Story);

			if (r.Favor > 0 && Plugin.GodsRewards.Value)
			{
				// The amount actually added, as returned, is what gets reported.
				float gave = Integrations.AddFavor(s.Pid, s.Name, r.Favor * mult, "Vikings Village quest " + q.Id);
				if (gave > 0f) Result(sender, true, "reward_favor", Mathf.RoundToInt(gave), "@god_" + ctx.Patron);
			}
			if (r.GuildXp > 0 && Plugin.GuildRewards.Value)
			{
				long gx = Integrations.AddGuildXp(s.Pid, (long)Mathf.Round(r.GuildXp * mult), "Vikings Village quest " + q.Id);
				if (gx > 0) Result(sender, true, "reward_guildxp", gx);
			}

			// All items and keys from the reward go out in one delivery.
			Deliver(sender, items, keys);
		}

		private static string ItemName(string prefab)
		{
			// Shows the item's shared display name when the prefab drop is known, else the raw
			// prefab name.
			var drop = ItemRecord.PrefabDrop(prefab);
			return drop != null ? drop.m_itemData.m_shared.m_name : prefab;
		}

		// ────────────────────────────────────────── the contract board

		/// <summary>Which tier of the world the player is in, from the boss trophies: 0 .. 7.</summary>
		private static int ProgressTier(Saga s)
		{
			// The tier is the highest listed key held by the player or set globally, not a count.
			// Holding only defeated_bonemass gives 3.
			int tier = 0;
			for (int i = 0; i < TierKeys.Length; i++)
				if (s.Keys.Contains(TierKeys[i]) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(TierKeys[i])))
					tier = i + 1;
			return tier;
		}

		/// <summary>Draw today's standing orders for a player: deterministic, so it survives relogs, and rolled again when the day turns.</summary>
		private static void RefreshContracts(Saga s)
		{
			int today = Saga.Today;
			// The draw happens once per day per saga. Contracts taken from the list are removed
			// from it, and the rest stay until the day turns.
			if (s.ContractDay == today) return;
			s.ContractDay = today;
			s.ContractTier = ProgressTier(s);
			s.Offered.Clear();
			_dirty = true;
			var pool = new List<ContractDef>();
			// The pool holds contracts at or below the player's tier that have at least one
			// target.
			foreach (var c in C.Contracts) if (c.Tier <= s.ContractTier && c.Targets.Count > 0) pool.Add(c);
			if (pool.Count == 0) return;
			// The seed folds the player id's two halves and the day, so the same player and day
			// always draw the same orders.
			var rnd = new System.Random((int)(s.Pid ^ (s.Pid >> 32)) * 31 + today);
			int n = Math.Min(Plugin.ContractsPerDay.Value, pool.Count);
			var pick = new List<ContractDef>(pool);
			for (int i = 0; i < n && pick.Count > 0; i++)
			{
				float total = 0f;
				// Each candidate weighs 1 + 1.5 × tier; tiers 0 and 2 weigh 1 and 4, a total of 5.
				foreach (var c in pick) total += 1f + c.Tier * 1.5f;
				float roll = (float)rnd.NextDouble() * total;
				// The last candidate is the default in case float rounding leaves the roll above
				// zero.
				ContractDef chosen = pick[pick.Count - 1];
				foreach (var c in pick) { roll -= 1f + c.Tier * 1.5f; if (roll <= 0f) { chosen = c; break; } }
				pick.Remove(chosen);
				// A target spec is "target:min-max", so "Boar:3-6" asks for 3 to 6. Plain "Boar"
				// asks for 1, and "Boar:4" asks for exactly 4.
				string spec = chosen.Targets[rnd.Next(chosen.Targets.Count)];
				int minA = 1, maxA = 1; string target = spec;
				int colon = spec.IndexOf(':');
				if (colon >= 0)
				{
					target = spec.Substring(0, colon);
					string[] range = spec.Substring(colon + 1).Split('-');
					int.TryParse(range[0], out minA); maxA = minA;
					if (range.Length > 1) int.TryParse(range[1], out maxA);
				}
				// Min and max are accepted in either order, and the amount is at least 1.
				int amount = Math.Max(1, rnd.Next(Math.Min(minA, maxA), Math.Max(minA, maxA) + 1));
				// Coins scale by amount over the average. With 20 coins, a range of 3-6 (average
				// 4.5) and an amount of 6, the pay is 20 × 1.33 ≈ 26.7, which rounds to 27.
				float avg = (minA + maxA) / 2f;
				var inst = new ContractInst
				{
					Id = "c:" + today + ":" + i,
					Template = chosen.Id,
					Kind = chosen.Kind,
					Target = target,
					Amount = amount,
					Coins = Mathf.Max(1, Mathf.RoundToInt(chosen.Coins * (avg > 0f ? amount / avg : 1f))),
					Rep = chosen.Rep,
					Giver = chosen.Giver,
					Title = chosen.Title,
				};
				s.Offered.Add(inst);
			}
			// Contracts taken on an earlier day are dropped.
			var stale = new List<string>();
			// Contract ids carry their day as "c:<day>:<index>", so any id without today's prefix
			// is stale.
			foreach (var st in s.Quests.Values)
				if (st.Contract != null && st.Contract.Id.StartsWith("c:") && !st.Contract.Id.StartsWith("c:" + today + ":"))
					stale.Add(st.Id);
			foreach (string id in stale) { s.Quests.Remove(id); s.Pins.Remove(id); }
		}

		private static void TakeContract(long sender, Saga s, CondCtx ctx, string id)
		{
			RefreshContracts(s);
			// Only an order on today's list can be taken.
			var c = s.Offered.Find(x => x.Id == id);
			if (c == null) { Result(sender, false, "act_no_quest"); return; }
			int taken = 0;
			// Active contracts already held count against the same per-day number used for
			// drawing.
			foreach (var st in s.Quests.Values) if (st.Contract != null && st.Status == QuestState.Active) taken++;
			if (taken >= Plugin.ContractsPerDay.Value)
			{ Result(sender, false, "contract_limit"); return; }
			s.Offered.Remove(c);
			// A contract is a one-objective quest, so its progress array has a single slot.
			s.Quests[c.Id] = new QuestState { Id = c.Id, Status = QuestState.Active, Progress = new int[1], Started = DateTime.UtcNow.Ticks, Contract = c };
			if (s.Pins.Count < 3) s.Pins.Add(c.Id);
			_dirty = true;
			Audit(s.Name, s.Pid, "took contract " + c.Template + " " + c.Kind + " " + c.Target + " x" + c.Amount);
			Result(sender, true, "quest_started", QRef(c.ToQuest()));
			// The flag's return value is ignored here, because RPC_Act resends the state anyway.
			SetEventFlag(sender, s, "ev_contract");
		}

		// ────────────────────────────────────────── events reported by the client

		/// <summary>The world flags a client may report for itself.</summary>
		private static readonly HashSet<string> ClientEvents = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ev_journal", "ev_market", "ev_shrine", "ev_guild" };

		public static void RPC_Event(long sender, string ev)
		{
			if (!Rpc.IsServer) return;
			EnsureLoaded();
			// Input is trimmed, lower-cased and prefixed, so "Market " becomes "ev_market";
			// anything outside the allowed set is dropped.
			string flag = "ev_" + (ev ?? "").Trim().ToLowerInvariant();
			if (!ClientEvents.Contains(flag)) return;
			long pid;
			string name;
			if (!Rpc.Resolve(sender, out pid, out name)) return;
			var s = Get(pid, name);
			if (SetEventFlag(sender, s, flag)) SendState(sender, s);
		}

		/// <summary>Set one of the client-reported world flags, settle any open "flag" objective waiting on it, and say whether the state changed so the caller re-sends the board.</summary>
		private static bool SetEventFlag(long sender, Saga s, string flag)
		{
			// Only the first report of a flag changes anything.
			if (!s.Flags.Add(flag)) return false;
			_dirty = true;
			Audit(s.Name, s.Pid, "event " + flag);
			foreach (var st in s.Quests.Values)
			{
				if (st.Status != QuestState.Active) continue;
				var def = s.Def(st.Id, C);
				if (def == null) continue;
				for (int i = 0; i < def.Objectives.Count; i++)
					if (def.Objectives[i].Type == "flag" && string.Equals(def.Objectives[i].Target, flag, StringComparison.OrdinalIgnoreCase))
						Result(sender, true, "obj_done", QRef(def), ORef(def, i));
			}
			return true;
		}

		/// <summary>The nearest jarl's home, for a newcomer's first pin.</summary>
		private static bool NewcomerPin(long target, out Vector3 pin)
		{
			pin = Vector3.zero;
			Vector3 from;
			// The host's own session uses the local player's position; other peers use their
			// reference position.
			if (ZNet.instance != null && target == ZDOMan.GetSessionID() && Player.m_localPlayer != null)
				from = Player.m_localPlayer.transform.position;
			else { var peer = ZNet.instance != null ? ZNet.instance.GetPeer(target) : null; if (peer == null) return false; from = peer.m_refPos; }
			return VillageIndex.NearestHome("jarl", from, out pin);
		}

		// ────────────────────────────────────────── admin

		public static void RPC_Admin(long sender, string line)
		{
			if (!Rpc.IsServer) return;
			EnsureLoaded();
			if (!Rpc.IsAdminSender(sender)) { Result(sender, false, "admin_only"); return; }
			// Arguments are split on spaces, with empty entries removed.
			string[] v = (line ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			string sub = v.Length > 0 ? v[0].ToLowerInvariant() : "";
			if (sub == "level")
			{
				long lid;
				int want;
				if (v.Length < 3 || !long.TryParse(v[1], out lid) || !int.TryParse(v[2], out want))
				{ Result(sender, false, "s_raw", "vv level <1-3> (stand in the village)"); return; }
				// Words after the level are joined back into one name string.
				VillageLevels.SetLevel(sender, lid, v.Length > 3 ? string.Join(" ", v, 3, v.Length - 3) : "", want);
				return;
			}
			if (sub == "players")
			{
				int n = 0;
				foreach (var sg in Sagas.Values)
				{
					int active = 0;
					foreach (var st in sg.Quests.Values) if (st.Status == QuestState.Active) active++;
					Result(sender, true, "s_raw", sg.Name + ": rep " + sg.Rep + " (" + Loc.T("tier_" + Cond.Tier(sg.Rep)) + "), done " + sg.QuestsDone + ", active " + active + ", tales " + sg.Tales.Count);
					// The listing stops after 40 sagas.
					if (++n >= 40) break;
				}
				if (n == 0) Result(sender, true, "s_raw", "No sagas yet.");
				return;
			}
			string usage = "vv players | rep <player> <n> | give <player> <quest> | finish <player> <quest> | flag <player> <flag> | reset <player> | reload";
			if (v.Length < 2 || (sub != "rep" && sub != "reset" && sub != "give" && sub != "finish" && sub != "flag"))
			{ Result(sender, false, "s_raw", usage); return; }

			Saga s = FindByName(v[1]);
			if (s == null) { Result(sender, false, "admin_no_player", v[1]); return; }
			// The uid is looked up before a reset so the refreshed saga can still be pushed.
			long target = UidOf(s.Pid);
			// A reset removes the saga and creates a fresh one under the same id and name.
			if (sub == "reset") { Sagas.Remove(s.Pid); s = Get(s.Pid, s.Name); }
			else if (sub == "rep") { int n; if (v.Length < 3 || !int.TryParse(v[2], out n)) { Result(sender, false, "s_raw", usage); return; } s.Rep = Math.Max(0, n); }
			else if (sub == "flag") { if (v.Length < 3) { Result(sender, false, "s_raw", usage); return; } if (!s.Flags.Add(v[2])) s.Flags.Remove(v[2]); }
			else
			{
				if (v.Length < 3) { Result(sender, false, "s_raw", usage); return; }
				var q = C.Quest(v[2]);
				if (q == null) { Result(sender, false, "act_no_quest"); return; }
				var st = s.Get(q.Id);
				if (st == null) { st = new QuestState { Id = q.Id }; s.Quests[q.Id] = st; }
				// Give restarts the quest with empty progress. Finish marks it done and applies
				// only its reward tales and flags: no items, coins or reputation.
				if (sub == "give") { st.Status = QuestState.Active; st.Progress = new int[q.Objectives.Count]; }
				else
				{
					st.Status = QuestState.Done; st.Completions++; st.LastDay = Saga.Today;
					foreach (string t in q.Reward.Tales) s.Tales.Add(t);
					foreach (string f in q.Reward.Flags) s.Flags.Add(f);
				}
			}
			_dirty = true;
			// Admin changes are saved at once.
			Save();
			Audit("ADMIN", 0, line);
			Result(sender, true, "admin_done");
			// The affected player gets new state only if online.
			if (target != 0) SendState(target, s);
		}

		private static long UidOf(long pid)
		{
			// Returns 0 when the player is offline; Result and SendState treat 0 as no recipient.
			foreach (var p in Rpc.Online()) if (p.Pid == pid) return p.Uid;
			return 0;
		}

		private static Saga FindByName(string name)
		{
			// Saved sagas are searched first. An online player without one then gets a saga
			// created by Get.
			foreach (var s in Sagas.Values) if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) return s;
			foreach (var p in Rpc.Online()) if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return Get(p.Pid, p.Name);
			return null;
		}
	}
}
