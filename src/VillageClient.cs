/*
 * Keeps the client side of the village quest system in step with the server. Until it hears back,
 * Update keeps asking for quest content and for this player's saga state; once replies arrive, the
 * RPC handlers replace Saga or Content.Current and tell the UIs. Each player action removes the
 * items it needs from the inventory and sends them with the request. While that request is out, a
 * busy window blocks further actions, and a state or result reply closes it. Kill counts and held
 * progression keys are sent to the server in batches. NPC hover markers are worked out from the
 * saga and content and cached.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace VikingsVillage
{
    // The game side. Wire format:
    //   VV_Act       client->server: int mode, ZDOID npc, string a, string b, int index, int n, items*n
    //                  mode 1 = dialogue option, 2 = accept quest, 3 = turn in (items=taken), 4 = abandon
    //   VV_Result    server->client: bool ok, string loc key, (int n, string param...)
    //   VV_Kill      client->server: int n, (string enemyName, int count)*n     own kills
    internal static class VillageClient
    {
        /// <summary>
        /// The player's quest progress as last sent by the server; RPC_State replaces the whole
        /// object rather than editing it.
        /// </summary>
        public static Saga Saga = new Saga();
        public static bool HasData;
        /// <summary>
        /// Set once content has arrived, or at once on the server itself; until then Update keeps
        /// re-requesting it.
        /// </summary>
        public static bool HasContent;
        public static bool CoinsToBank;
        /// <summary>
        /// A Time.time deadline; each send moves it 4 seconds ahead, and a state reply or most
        /// result replies set it back to 0.
        /// </summary>
        public static float BusyUntil;
        /// <summary>
        /// Goes up by one on each state package accepted, so readers can tell the saga has changed.
        /// </summary>
        public static int StateVersion;
        /// <summary>
        /// These timers count down by frame time; because they start at zero, the first eligible
        /// Update sends its request at once.
        /// </summary>
        private static float _requestTimer, _contentTimer, _keysTimer, _killTimer;
        /// <summary>
        /// Kill counts per enemy name that have not yet been sent; emptied on each flush.
        /// </summary>
        private static readonly Dictionary<string, int> Kills = new Dictionary<string, int>();
        /// <summary>
        /// Keys already reported this session, compared case-insensitively, so each key is sent at
        /// most once until Reset.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> SentKeys = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Boss defeat keys are always candidates in ReportKeys, whether or not any quest refers to
        /// them.
        /// </summary>
        private static readonly string[] BossKeys = new[] { "defeated_eikthyr", "defeated_gdking",
            "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen",
            "defeated_fader" };

        public static bool Busy { get { return Time.time < BusyUntil; } }

        /// <summary>
        /// Puts the client back in its pre-connection state, so the next Updates request content
        /// and state again; content falls back to the plugin's local copy.
        /// </summary>
        public static void Reset()
        {
            Saga = new Saga(); HasData = false; HasContent = false; BusyUntil = 0f;
            _requestTimer = 0f; _contentTimer = 0f; Kills.Clear(); SentKeys.Clear();
            MarkerCache.Clear();
            Content.Current = Plugin.LocalContent;
            Newcomer.Reset();
            VillageLevels.ResetClient();
            Caravan.ResetClient();
        }

        public static void Update()
        {
            // Nothing runs until there is a local player, a routed RPC instance and a known server
            // id.
            if (Player.m_localPlayer == null || ZRoutedRpc.instance == null || Rpc.ServerId() == 0L) return;
            float dt = Time.deltaTime;
            if (!HasContent)
            {
                _contentTimer -= dt;
                // Asks again every 8 seconds until a content reply arrives.
                if (_contentTimer <= 0f) { _contentTimer = 8f; Rpc.ToServer("VV_ContentReq"); }
            }
            if (!HasData)
            {
                _requestTimer -= dt;
                // Asks again every 5 seconds until a state reply arrives.
                if (_requestTimer <= 0f) { _requestTimer = 5f; Rpc.ToServer("VV_Request"); }
            }
            _killTimer -= dt;
            // A flush happens at most every 2 seconds, and only when kills are waiting. Kills are
            // cleared before sending, so any counted afterwards go into the next batch.
            if (_killTimer <= 0f && Kills.Count > 0)
            {
                _killTimer = 2f;
                var pkg = new ZPackage();
                pkg.Write(Kills.Count);
                foreach (var kv in Kills) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
                Kills.Clear();
                Rpc.ToServer("VV_Kill", pkg);
            }
            // Keeps asking for admin status until an answer is recorded.
            if (!Rpc.AdminAnswered) Rpc.LocalIsAdmin();
            Newcomer.Update();
            _keysTimer -= dt;
            // Keys are only reported once state exists, because ReportKeys filters against
            // Saga.Keys; after that it checks every 20 seconds.
            if (_keysTimer <= 0f && HasData)
            {
                _keysTimer = 20f;
                ReportKeys();
            }
        }

        /// <summary>
        /// Kills are counted only while state is known and some active quest has a kill objective;
        /// all other kills are dropped. Lowering the timer to at most 1 second means a fresh kill
        /// is sent within about a second; for example, a timer at 1.8 becomes 1.
        /// </summary>
        public static void OnKill(string enemyName)
        {
            if (string.IsNullOrEmpty(enemyName) || !HasData) return;
            if (!AnyKillObjective()) return;
            int c;
            Kills.TryGetValue(enemyName, out c);
            Kills[enemyName] = c + 1;
            _killTimer = Mathf.Min(_killTimer, 1f);
        }

        private static bool AnyKillObjective()
        {
            // Looks only at active quests; quests whose definitions are missing from the current
            // content are skipped.
            foreach (var q in Saga.Quests.Values)
                if (q.Status == QuestState.Active)
                {
                    QuestDef d = Saga.Def(q.Id, Content.Current);
                    if (d != null) foreach (var o in d.Objectives) if (o.Type == "kill") return true;
                }
            return false;
        }

        private static void ReportKeys()
        {
            // The candidates are the boss keys, every "key:" reference in quest and tale
            // requirements, and the targets of key objectives.
            var set = new System.Collections.Generic.HashSet<string>(BossKeys, StringComparer.OrdinalIgnoreCase);
            Content c = Content.Current;
            foreach (var q in c.QuestList)
            {
                foreach (string r in q.Requires) AddKeyRef(set, r);
                foreach (var o in q.Objectives) if (o.Type == "key") set.Add(o.Target);
            }
            foreach (var t in c.TaleList)
                foreach (string r in t.Requires) AddKeyRef(set, r);

            var toSend = new System.Collections.Generic.List<string>();
            foreach (string k in set)
                if (!SentKeys.Contains(k) && !Saga.Keys.Contains(k) && HasKeyLive(k)) toSend.Add(k);
            if (toSend.Count == 0) return;

            var pkg = new ZPackage();
            pkg.Write(toSend.Count);
            // Each key is marked as sent as it is written, so later passes skip it.
            foreach (string k in toSend) { pkg.Write(k); SentKeys.Add(k); }
            Rpc.ToServer("VV_Keys", pkg);
        }

        private static void AddKeyRef(System.Collections.Generic.HashSet<string> set, string cond)
        {
            // Whitespace is trimmed and leading "!" removed, so negated conditions also add their
            // key. For example, " !key:foo " becomes "key:foo" and then "foo". The prefix check is
            // case-sensitive, and any other kind of condition adds nothing.
            string s = cond.Trim().TrimStart('!');
            if (s.StartsWith("key:", StringComparison.Ordinal)) set.Add(s.Substring(4).Trim());
        }

        // Defeat flags are checked as global keys first; the HaveUniqueKey term catches player keys.
        public static bool HasKeyLive(string key)
        {
            // Any exception from the game calls counts as not having the key.
            if (string.IsNullOrEmpty(key)) return false;
            try
            {
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) return true;
                Player p = Player.m_localPlayer;
                if (p != null && p.HaveUniqueKey(key)) return true;
            }
            catch { }
            return false;
        }

        public static CondCtx Ctx(string npcRole)
        {
            // Builds the context that conditions are checked against for one NPC role; a null role
            // becomes empty.
            var ctx = new CondCtx();
            ctx.NpcRole = npcRole ?? "";
            ctx.Patron = Integrations.LocalPatron();
            ctx.InGuild = Integrations.LocalInGuild();
            string ph = VillagerAI.PhaseNow();
            // Rain is climate, not when a quest window opens.
            ctx.TimeOfDay = ph == "rain" ? "day" : ph;
            // Passing live delegates lets conditions read the current inventory and keys when they
            // are checked.
            ctx.ItemCount = ItemCount;
            ctx.HasKeyLive = HasKeyLive;
            return ctx;
        }

        /// <summary>
        /// Adds up the stack sizes of unequipped items whose drop prefab name matches exactly. The
        /// take loops in this class skip equipped items in the same way, so counting and removing
        /// agree.
        /// </summary>
        public static int ItemCount(string prefab)
        {
            Player p = Player.m_localPlayer;
            if (p == null || string.IsNullOrEmpty(prefab)) return 0;
            int n = 0;
            foreach (var it in p.GetInventory().GetAllItems())
                if (!it.m_equipped && it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) n += it.m_stack;
            return n;
        }

        // Memoised per role for one second, so repeated hovertext reads do not re-run
        // the condition evaluator.
        private static readonly Dictionary<string, string> MarkerCache = new Dictionary<string, string>();
        /// <summary>
        /// Starts well in the past so the first call counts as past the one-second window.
        /// </summary>
        private static float _markerAt = -10f;

        public static string MarkerFor(string role)
        {
            // With no state or no role, no marker is shown.
            if (!HasData || string.IsNullOrEmpty(role)) return "";
            // The cache is emptied when more than a second has passed since the last emptying. If
            // it was emptied at t=10.0, calls up to 11.0 reuse it and a call at 11.01 empties it.
            // Content, state and Reset also empty it.
            if (Time.time - _markerAt > 1f) { MarkerCache.Clear(); _markerAt = Time.time; }
            string m;
            if (MarkerCache.TryGetValue(role, out m)) return m;
            m = ComputeMarker(role);
            MarkerCache[role] = m;
            return m;
        }

        /// <summary>
        /// Works out the marker priority: "?+" (a ready newcomer quest) returns at once, then "!+"
        /// (an available newcomer offer), then "?", then "!". A "?" found in the first loop fills
        /// best, so a later plain "!" cannot replace it, but "!+" still wins.
        /// </summary>
        private static string ComputeMarker(string role)
        {
            Content c = Content.Current;
            CondCtx ctx = Ctx(role);
            string best = "";
            foreach (var q in Saga.Quests.Values)
                if (q.Status == QuestState.Active)
                {
                    QuestDef d = Saga.Def(q.Id, c);
                    if (d == null) continue;
                    string m = d.Chain == "newcomer" ? "?+" : "?";
                    // This NPC takes the turn-in if its role matches the quest's turn-in role,
                    // ignoring case, or if the quest is a contract and the role is "jarl".
                    bool turn = string.Equals(d.TurnInRole, role, StringComparison.OrdinalIgnoreCase)
                             || (d.IsContract && role == "jarl");
                    bool ready = turn && Cond.IsReady(q.Id, Saga, c, ctx, true);
                    // If the quest is not ready to turn in here, any talk objective aimed at this
                    // role with progress below 1 also counts as ready.
                    for (int i = 0; i < d.Objectives.Count && !ready; i++)
                    {
                        var o = d.Objectives[i];
                        if (o.Type == "talk" && q.P(i) < 1 && o.TalksTo(role)) ready = true;
                    }
                    if (!ready) continue;
                    if (m == "?+") return m;
                    if (best.Length == 0) best = m;
                }
            // Offers are non-hidden quests whose giver is this role and which Cond.Available
            // allows.
            foreach (var d in c.QuestList)
                if (!d.Hidden && string.Equals(d.Giver, role, StringComparison.OrdinalIgnoreCase)
                    && Cond.Available(d, Saga, c, ctx))
                {
                    if (d.Chain == "newcomer") return "!+";
                    if (best.Length == 0) best = "!";
                }
            return best;
        }

        // ---------------------------------------------------------------- acting
        private static string Send(int mode, ZDOID npc, string a, string b, int idx, List<ItemRecord> items)
        {
            if (!HasData) return Loc.T("c_connecting");
            if (Busy) return Loc.T("c_busy");
            var pkg = new ZPackage();
            pkg.Write(mode);
            pkg.Write(npc);
            pkg.Write(a ?? "");
            pkg.Write(b ?? "");
            pkg.Write(idx);
            pkg.Write(items == null ? 0 : items.Count);
            if (items != null) foreach (var it in items) it.Write(pkg);
            BusyUntil = Time.time + 4f;
            Rpc.ToServer("VV_Act", pkg);
            return null;
        }

        public static string Option(ZDOID npc, string dialogue, string node, int index, string fetchQuest)
        {
            // These checks come before TakeFetchItems, so a refused action does not take items out
            // of the inventory.
            if (!HasData) return Loc.T("c_connecting");
            if (Busy) return Loc.T("c_busy");
            List<ItemRecord> taken = null;
            if (!string.IsNullOrEmpty(fetchQuest))
            {
                string err;
                taken = TakeFetchItems(fetchQuest, out err);
                // On a shortfall nothing has been removed yet, and the error is returned in place
                // of sending.
                if (err != null) return err;
            }
            return Send(ActMode.Option, npc, dialogue, node, index, taken);
        }

        /// <summary>
        /// These actions send only ids, with index 0 and no items.
        /// </summary>
        public static string Accept(ZDOID npc, string quest) { return Send(ActMode.Accept, npc, quest, "", 0, null); }
        public static string Abandon(string quest) { return Send(ActMode.Abandon, ZDOID.None, quest, "", 0, null); }
        public static string Tale(ZDOID npc, string tale) { return Send(ActMode.Tale, npc, tale, "", 0, null); }
        public static string Contract(ZDOID npcOrBoard, string id) { return Send(ActMode.Contract, npcOrBoard, id, "", 0, null); }
        public static string Talk(ZDOID npc, string quest) { return Send(ActMode.Talk, npc, quest, "", 0, null); }

        public static string TurnIn(ZDOID npc, string quest)
        {
            if (!HasData) return Loc.T("c_connecting");
            if (Busy) return Loc.T("c_busy");
            string err;
            // All fetch items for the quest leave the inventory before sending; if the quest or
            // player is unknown, an empty list is sent.
            List<ItemRecord> taken = TakeFetchItems(quest, out err);
            if (err != null) return err;
            return Send(ActMode.TurnIn, npc, quest, "", 0, taken);
        }

        // Gift a plot owner: the items leave the inventory and travel with the request.
        public static string GivePlot(VillagePlot plot)
        {
            // Each delivery line needs its required amount minus what the plot has already
            // received. For example, with 20 wood needed, 15 received and stacks of 3 and 10, it
            // takes 3 and then 2. Partial deliveries go through; it sends directly rather than
            // through Send but opens the same busy window.
            if (!HasData) return Loc.T("c_connecting");
            if (Busy) return Loc.T("c_busy");
            BuildingDef def = plot != null ? plot.Def : null;
            ZDO z = plot != null ? plot.Zdo : null;
            Player p = Player.m_localPlayer;
            // With no plot definition, plot object or player, it answers with the plot-finished
            // message.
            if (def == null || z == null || p == null) return Loc.T("plot_done");
            VillageLevels.PState ps = VillageLevels.PlotState(plot.Key);
            List<ItemRecord> taken = new List<ItemRecord>();
            Inventory inv = p.GetInventory();
            foreach (ItemStack n in def.Deliver)
            {
                int rem = n.Amount - (ps != null ? ps.Got(n.Prefab) : 0);
                // Goes over a copy, because RemoveItem changes the inventory's own list.
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (rem <= 0) break;
                    if (it.m_equipped || it.m_dropPrefab == null || it.m_dropPrefab.name != n.Prefab) continue;
                    int take = Math.Min(rem, it.m_stack);
                    taken.Add(ItemRecord.FromItem(it, take));
                    inv.RemoveItem(it, take);
                    rem -= take;
                }
            }
            if (taken.Count == 0) return Loc.T("dev_nothing");
            var pkg = new ZPackage();
            pkg.Write(z.m_uid);
            pkg.Write(taken.Count);
            foreach (ItemRecord r in taken) r.Write(pkg);
            BusyUntil = Time.time + 4f;
            Rpc.ToServer("VV_PlotGive", pkg);
            return null;
        }

        /// <summary>
        /// Sends the quest id straight away, without checking for state or the busy window.
        /// </summary>
        public static void Pin(string quest) { Rpc.ToServer("VV_Pin", quest); }

        /// <summary>
        /// All or nothing. Fetch amounts are first added up per item; objectives for 5 and 3 of one
        /// item need 8. Every total is checked before anything is removed. If 8 are needed and 6
        /// held, err reports 2 missing with the item's display name, and null is returned.
        /// </summary>
        private static List<ItemRecord> TakeFetchItems(string questId, out string err)
        {
            err = null;
            var taken = new List<ItemRecord>();
            QuestDef d = Saga.Def(questId, Content.Current);
            Player p = Player.m_localPlayer;
            if (d == null || p == null) return taken;
            var need = new Dictionary<string, int>();
            foreach (var o in d.Objectives)
                if (o.Type == "fetch") { int c; need.TryGetValue(o.Target, out c); need[o.Target] = c + o.Amount; }
            foreach (var kv in need)
            {
                int have = ItemCount(kv.Key);
                if (have < kv.Value)
                {
                    ItemDrop dr = ItemRecord.PrefabDrop(kv.Key);
                    err = Loc.T("act_missing_items", kv.Value - have, dr != null ? Localization.instance.Localize(dr.m_itemData.m_shared.m_name) : kv.Key);
                    return null;
                }
            }
            Inventory inv = p.GetInventory();
            foreach (var kv in need)
            {
                int remaining = kv.Value;
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (remaining <= 0) break;
                    if (it.m_equipped || it.m_dropPrefab == null || it.m_dropPrefab.name != kv.Key) continue;
                    int take = Math.Min(remaining, it.m_stack);
                    taken.Add(ItemRecord.FromItem(it, take));
                    inv.RemoveItem(it, take);
                    remaining -= take;
                }
            }
            return taken;
        }

        // Purchases and village upkeep ----------------------------------------------
        public static string Develop(ZDOID npc, VillageMarker stone)
        {
            // The level comes from the village state and defaults to 1 when there is none; the
            // next level's delivery list is fed the same way as GivePlot, so partial deliveries
            // are allowed.
            if (!HasData) return Loc.T("c_connecting");
            if (Busy) return Loc.T("c_busy");
            long key = VillageLevels.KeyOf(stone);
            // A key of 0 means the marker belongs to no known village.
            if (key == 0) return Loc.T("dev_no_village");
            VillageLevels.VState vs = VillageLevels.StateOf(stone);
            int current = vs != null ? vs.Level : 1;
            VillageLevelDef next = Content.Current.Level(current + 1);
            if (next == null) return Loc.T("dev_max");
            Player p = Player.m_localPlayer;
            if (p == null) return null;
            var taken = new List<ItemRecord>();
            Inventory inv = p.GetInventory();
            foreach (ItemStack n in next.Deliver)
            {
                int rem = n.Amount - (vs != null ? vs.Got(n.Prefab) : 0);
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (rem <= 0) break;
                    if (it.m_equipped || it.m_dropPrefab == null || it.m_dropPrefab.name != n.Prefab) continue;
                    int take = Math.Min(rem, it.m_stack);
                    taken.Add(ItemRecord.FromItem(it, take));
                    inv.RemoveItem(it, take);
                    rem -= take;
                }
            }
            if (taken.Count == 0) return Loc.T("dev_nothing");
            // The village key goes as text in the first string and the village name in the second;
            // index 0 marks a delivery.
            return Send(ActMode.Develop, npc, key.ToString(), stone.VillageName, 0, taken);
        }

        public static string Proclaim(ZDOID npc, VillageMarker stone)
        {
            // Uses the same develop mode with index 1 and no items; the state and busy checks
            // happen in Send.
            long key = VillageLevels.KeyOf(stone);
            if (key == 0) return Loc.T("dev_no_village");
            return Send(ActMode.Develop, npc, key.ToString(), stone.VillageName, 1, null);
        }

        // ---------------------------------------------------------------- receiving
        public static void RPC_Content(long sender, ZPackage pkg)
        {
            // The package holds a version string and a gzip blob. On the server the content is
            // marked present without being parsed.
            try
            {
                string v = pkg.ReadString();
                byte[] blob = pkg.ReadByteArray();
                if (Rpc.IsServer) { HasContent = true; return; }
                string decoded = Rpc.Gunzip(blob);
                var files = new List<KeyValuePair<string, string>>();
                foreach (string f in decoded.Split('\u0001'))
                {
                    if (f.Length == 0) continue;
                    int i = f.IndexOf('\u0002');
                    if (i < 0) continue;
                    files.Add(new KeyValuePair<string, string>(f.Substring(0, i), f.Substring(i + 1)));
                }
                Content c = Content.Parse(files);
                Content.Current = c;
                HasContent = true;
                MarkerCache.Clear();
                // A version mismatch is only logged; the content is still used.
                if (v != "0.2.4") Plugin.Log.LogWarning("Server runs Vikings Village " + v + ", you have 0.2.4.");
                Plugin.Log.LogInfo("Village content received: " + c.Quests.Count + " quests, " + c.Tales.Count + " tales.");
                DialogueUI.OnContentChanged();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Bad village content from server: " + e.Message); }
        }

        public static void RPC_State(long sender, ZPackage pkg)
        {
            try
            {
                // Fields are read in the server's write order; the values of the first int and the
                // second string are read but not used.
                pkg.ReadInt();
                Cond.SetTiers(pkg.ReadString());
                pkg.ReadString();
                CoinsToBank = pkg.ReadBool();
                Saga s = Saga.Read(pkg);
                s.OfferedSide = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++) s.OfferedSide.Add(pkg.ReadString());
                // The pin flag is read only if bytes remain, so a package that ends after the
                // offered list parses with no pin.
                bool pin = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
                Vector3 pos = pin ? pkg.ReadVector3() : Vector3.zero;
                // The saga is replaced only after every field has been read, so a bad package
                // leaves the old state in place.
                Saga = s;
                Newcomer.SetPin(pin, pos);
                HasData = true;
                BusyUntil = 0f;
                StateVersion++;
                MarkerCache.Clear();
                DialogueUI.OnStateChanged();
                JournalUI.OnStateChanged();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Bad village state from server: " + e.Message); }
        }

        public static void RPC_Result(long sender, ZPackage pkg)
        {
            // Parameters pass through QuestText.Resolve before they are put into the localized
            // template.
            bool ok = pkg.ReadBool();
            string key = pkg.ReadString();
            int pc = pkg.ReadInt();
            var ps = new object[pc];
            for (int i = 0; i < pc; i++) ps[i] = QuestText.Resolve(pkg.ReadString());
            // Most results end the busy window; the raw-text and admin-done keys leave it running.
            if (key != "s_raw" && key != "admin_done") BusyUntil = 0f;
            // The key is turned into text by Loc.T, then by the game's Localize, then by
            // Dialogue.Fill with no context.
            string text = Dialogue.Fill(Localization.instance.Localize(Loc.T(key, ps)), null);
            if (Console.instance != null && Console.IsVisible()) Console.instance.Print(text);
            DialogueUI.SetStatus(text, ok);
            JournalUI.SetStatus(text, ok);
            if (MessageHud.instance != null)
            {
                // Quest completion, reputation tier and quest start show in the center of the
                // screen; everything else shows top left.
                bool good = key == "quest_done" || key == "rep_tier" || key == "quest_started";
                MessageHud.instance.ShowMessage(good ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text, 0, null, false, true);
            }
        }

        public static void RPC_Announce(long sender, ZPackage pkg)
        {
            // Parameters are handled the same way as in RPC_Result; the text goes to the HUD and,
            // tinted, to chat.
            string key = pkg.ReadString();
            int pc = pkg.ReadInt();
            var ps = new object[pc];
            for (int i = 0; i < pc; i++) ps[i] = QuestText.Resolve(pkg.ReadString());
            string text = Localization.instance.Localize(Loc.T(key, ps));
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
            if (Chat.instance != null) ((Terminal)Chat.instance).AddString("<color=#FFD27A>" + text + "</color>");
        }

        /// <summary>
        /// Reads the item records and then the unique keys. Every record is read even without a
        /// player, so the read position is right for the key list.
        /// </summary>
        public static void RPC_Deliver(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            int n = pkg.ReadInt();
            bool dropped = false;
            for (int i = 0; i < n; i++)
            {
                ItemRecord rec = ItemRecord.Read(pkg);
                if (p == null) { Plugin.Log.LogError("Village delivery without a character — lost " + rec.Prefab + " x" + rec.Stack); continue; }
                ItemDrop.ItemData it = rec.ToItemData();
                if (it == null) { Plugin.Log.LogError("Unknown delivered prefab: " + rec.Prefab + " x" + rec.Stack); continue; }
                // Remembers if any item had to be dropped, so the inventory-full message is shown
                // once at the end.
                dropped |= Give(p, it);
            }
            int uk = pkg.ReadInt();
            for (int i = 0; i < uk; i++)
            {
                string key = pkg.ReadString();
                // Keys are added only if the player does not have them yet.
                if (p != null && !p.HaveUniqueKey(key)) p.AddUniqueKey(key);
            }
            if (dropped && MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.T("inv_full_drop"), 0, null, false, true);
        }

        /// <summary>Put the reward in the pack; what does not fit lands at the player's feet.</summary>
        public static bool Give(Player p, ItemDrop.ItemData item)
        {
            // The item is handed over in chunks of at most its max stack size, which is never
            // below 1. For example, 250 with a max of 100 gives clones of 100 and 100, then the
            // original item carrying 50.
            int max = Math.Max(1, item.m_shared.m_maxStackSize);
            bool dropped = false;
            int remaining = item.m_stack;
            while (remaining > 0)
            {
                ItemDrop.ItemData part = remaining > max ? item.Clone() : item;
                part.m_stack = Math.Min(remaining, max);
                remaining -= part.m_stack;
                Inventory inv = p.GetInventory();
                // A chunk that cannot be added is dropped 0.7 units in front of the player and 1
                // unit up, and the method returns true if any chunk was dropped.
                if (!inv.CanAddItem(part) || !inv.AddItem(part))
                {
                    Vector3 pos = p.transform.position + p.transform.forward * 0.7f + Vector3.up;
                    ItemDrop.DropItem(part, part.m_stack, pos, Quaternion.identity);
                    dropped = true;
                }
            }
            return dropped;
        }
    }
}
