/*
 * Networked markers whose Kind is area, home, stone or gather, and which lay out a village. Stones
 * give a village its name and radius, each home keeps one villager alive, and areas and gather
 * spots send workers there by role. Every valid instance joins a static list that StoneFor,
 * NearestArea, InVillage and FindFree scan. Update hides markers from everyone except admins and
 * runs a timed tick: homes every 2 seconds through HomeTick and Spawn, stones every 5 seconds
 * through the caravan code. Settings, the home's villager identity, key and revision live on the
 * marker's ZDO. Admin edits claim ownership before writing, and HomeTick writes only while owning.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace VikingsVillage
{
    /// <summary>
    /// Awake tints the renderers from Kind, so the tint follows the value Kind has at that moment.
    /// </summary>
    public class VillageMarker : MonoBehaviour, Hoverable, Interactable
    {
        public string Kind = ""; // "area", "home", "stone", "gather"
        private ZNetView _nv;
        private Renderer[] _renderers = new Renderer[0];
        private float _visTimer;
        private bool _shown = true;
        /// <summary>
        /// One countdown serves both the home tick and the stone tick. _aliveFor adds up home ticks
        /// run while owning.
        /// </summary>
        private float _homeTimer;
        private float _aliveFor;
        /// <summary>
        /// Every marker with a valid network view, added in Start and removed in OnDestroy. All the
        /// static lookups scan this list.
        /// </summary>
        private static readonly List<VillageMarker> All = new List<VillageMarker>();

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _renderers = GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in _renderers)
            {
                // A property block recolours each renderer without creating per-renderer material
                // copies.
                MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                r.GetPropertyBlock(mpb);
                mpb.SetColor("_Color", Markers.Tint(Kind));
                r.SetPropertyBlock(mpb);
            }
        }

        private void Start()
        {
            // Markers with no valid network view never join All. Setting _visTimer to 0 makes the
            // first Update check visibility at once.
            if (_nv == null || !_nv.IsValid()) return;
            All.Add(this);
            _visTimer = 0f;
        }

        private void OnDestroy() { All.Remove(this); }

        public ZDO Zdo => _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
        public ZNetView NView => _nv;

        /// <summary>
        /// ZDO keys. ZKey and ZRev are also written on spawned villagers. ZSpawnedRev records which
        /// revision the home last spawned, and ZHad records that a villager existed.
        /// </summary>
        public const string ZRoleFilter = "vv_mrole";
        public const string ZVName = "vv_vname";
        public const string ZVRadius = "vv_vrad";
        public const string ZRespawn = "vv_respawn";
        public const string ZRev = "vv_rev";
        public const string ZSpawnedRev = "vv_srev";
        public const string ZKey = "vv_key";
        public const string ZHad = "vv_had";

        public string RoleFilter
        {
            get { ZDO z = Zdo; return z == null ? "" : z.GetString(ZRoleFilter, ""); }
        }

        public string VillageName
        {
            // An empty stored name falls back to the configured default.
            get { ZDO z = Zdo; string n = z == null ? "" : z.GetString(ZVName, ""); return n.Length > 0 ? n : Plugin.DefaultVillageName.Value; }
        }

        public float Radius
        {
            // The stored radius is clamped to 10..200, so 250 reads as 200 and 4 reads as 10. The
            // value is 50 when unset or when there is no ZDO.
            get { ZDO z = Zdo; return z == null ? 50f : Mathf.Clamp(z.GetFloat(ZVRadius, 50f), 10f, 200f); }
        }

        private void Update()
        {
            if (_nv == null || !_nv.IsValid()) return;

            // Visibility is checked every half second, and renderers are touched only when the
            // answer changes.
            _visTimer -= Time.deltaTime;
            if (_visTimer <= 0f)
            {
                _visTimer = 0.5f;
                bool show = ShouldShow();
                if (show != _shown)
                {
                    _shown = show;
                    foreach (Renderer rr in _renderers) { if (rr != null) rr.enabled = show; }
                }
            }

            if (Kind == "home")
            {
                _homeTimer -= Time.deltaTime;
                if (_homeTimer <= 0f)
                {
                    _homeTimer = 2f;
                    // Tick errors are logged and swallowed, so the exception never leaves Update.
                    try { HomeTick(); }
                    catch (Exception ex) { Plugin.Log.LogWarning("Village home: " + ex.Message); }
                }
            }
            else if (Kind == "stone")
            {
                _homeTimer -= Time.deltaTime;
                if (_homeTimer <= 0f)
                {
                    _homeTimer = 5f;
                    try { Caravan.StoneTick(this); }
                    catch (Exception ex) { Plugin.Log.LogWarning("Caravan: " + ex.Message); }
                }
            }
        }

        /// <summary>
        /// Markers show only to admins. With AlwaysShowMarkers they always show; otherwise they
        /// show while any equipped item has build pieces.
        /// </summary>
        private static bool ShouldShow()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            if (Plugin.AlwaysShowMarkers.Value && Rpc.LocalIsAdmin()) return true;

            bool hammer = false;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
            {
                if (it.m_shared.m_buildPieces != null) { hammer = true; break; }
            }
            return hammer && Rpc.LocalIsAdmin();
        }

        /// <summary>
        /// Returns the nearest stone whose radius covers p, or null when none does. Comparing
        /// squared distances avoids square roots.
        /// </summary>
        public static VillageMarker StoneFor(Vector3 p)
        {
            VillageMarker best = null;
            float bestD = float.MaxValue;
            foreach (VillageMarker m in All)
            {
                if (m == null || m.Kind != "stone") continue;
                float d = (m.transform.position - p).sqrMagnitude;
                float r = m.Radius;
                if (d <= r * r && d < bestD) { bestD = d; best = m; }
            }
            return best;
        }

        /// <summary>
        /// The named area for a worker to head for, preferring one whose filter matches its role;
        /// falls back to any area within maxDist.
        /// </summary>
        internal static VillageMarker NearestArea(string role, Vector3 from, float maxDist)
        {
            VillageMarker best = null;
            float bestD = maxDist * maxDist;
            bool bestMatched = false;
            foreach (VillageMarker m in All)
            {
                if (m == null || m.Kind != "area") continue;
                string f = m.RoleFilter;
                // An area with a filter is skipped unless the filter names this role, ignoring
                // case. Unfiltered areas accept any role.
                bool matched = f.Length > 0 && f.Equals(role, StringComparison.OrdinalIgnoreCase);
                if (f.Length > 0 && !matched) continue;
                float d = (m.transform.position - from).sqrMagnitude;
                if (d > maxDist * maxDist) continue;
                // A matching area beats an unfiltered one at any distance within maxDist; between
                // two of the same sort, the closer wins. Example: with an unfiltered area at 10 m
                // and a matching one at 30 m, the matching one is returned.
                if ((matched && !bestMatched) || (matched == bestMatched && d < bestD))
                {
                    best = m; bestD = d; bestMatched = matched;
                }
            }
            return best;
        }

        /// <summary>
        /// Markers of a given kind belonging to a village, in a deterministic order --
        /// the same slots exist on every client and the server.
        /// </summary>
        internal static List<VillageMarker> InVillage(string[] kinds, Village v)
        {
            List<VillageMarker> list = new List<VillageMarker>();
            // Markers up to 5 m beyond the village radius still count.
            float r = v.Radius + 5f;
            foreach (VillageMarker m in All)
            {
                if (m == null || Array.IndexOf(kinds, m.Kind) < 0) continue;
                if ((m.transform.position - v.Center).sqrMagnitude > r * r) continue;
                list.Add(m);
            }
            // Sorting by the hash of each marker's id makes the order independent of the order
            // markers joined All.
            list.Sort((a, b) => a.Zdo.m_uid.GetHashCode().CompareTo(b.Zdo.m_uid.GetHashCode()));
            return list;
        }

        /// <summary>
        /// A gather spot in the village that nobody else is already working.
        /// Among matching ones the closest to the village heart wins, with a little
        /// jitter so a few workers do not all settle on the exact same tree.
        /// </summary>
        internal static VillageMarker FindFree(string[] kinds, Village v, string role, VillagerAI who, Dictionary<VillageMarker, VillagerAI> claims)
        {
            VillageMarker best = null;
            float bestD = float.MaxValue;
            bool bestMatch = false;
            foreach (VillageMarker m in InVillage(kinds, v))
            {
                VillagerAI held;
                // Spots held by another villager are skipped. A spot held by who, or with a null
                // holder, stays open.
                if (claims.TryGetValue(m, out held) && held != null && held != who) continue;
                string f = m.RoleFilter;
                // A null role ignores filters entirely. Otherwise the filter rules are the same as
                // in NearestArea.
                bool match = role != null && f.Length > 0 && f.Equals(role, StringComparison.OrdinalIgnoreCase);
                if (role != null && f.Length > 0 && !match) continue;
                float d = (m.transform.position - v.HomePos).sqrMagnitude;
                // Jitter scales the squared distance by 0.6 to 1.4, so nearby spots can swap.
                // Spots at 10 m and 12 m give 100 and 144, and 100 × 1.4 = 140 can exceed 144 ×
                // 0.6 = 86.4.
                if (m.Kind == "gather") d *= UnityEngine.Random.Range(0.6f, 1.4f);
                if ((match && !bestMatch) || (match == bestMatch && d < bestD))
                {
                    best = m; bestD = d; bestMatch = match;
                }
            }
            return best;
        }

        // ---------------------------------------------------------------- home

        internal long Key => Zdo == null ? 0L : Zdo.GetLong(ZKey, 0L);

        /// <summary>
        /// Runs every 2 s, only on the home's owner, and only once content is loaded or on the
        /// server. It first gives the home an identity and key. After 12 s it keeps at most one
        /// villager, kills the rest, and then either spawns a replacement or schedules one.
        /// </summary>
        private void HomeTick()
        {
            if (!_nv.IsOwner() || ZNetScene.instance == null || ZDOMan.instance == null) return;
            if (!VillageClient.HasContent && !Rpc.IsServer) return;

            // Counts only ticks that pass the checks above, so the rest waits for six owned ticks
            // of 2 s.
            _aliveFor += 2f;
            ZDO home = Zdo;

            if (!Identity.IsSet(home))
            {
                string role = RoleFilter.Length > 0 ? RoleFilter : "villager";
                // A blank home gets a random identity for its role filter, or the villager role
                // when unfiltered. Bumping ZRev marks any existing villager as stale.
                Identity.Generate(role, UnityEngine.Random.Range(1, int.MaxValue)).Write(home);
                home.Set(ZRev, home.GetInt(ZRev, 0) + 1);
            }
            if (home.GetLong(ZKey, 0L) == 0L) home.Set(ZKey, VillageIndex.NewKey());

            if (_aliveFor < 12f) return;

            long key = home.GetLong(ZKey, 0L);
            int rev = home.GetInt(ZRev, 0);
            Identity ident = Identity.Read(home);
            int prefab = StringExtensionMethods.GetStableHashCode(VillagerPrefabs.PrefabFor(ident.Role));

            List<ZDO> villagers = VillageIndex.VillagersOf(key, ident.Seed);
            int level = Content.Current.Role(ident.Role).Level;
            // Roles above level 1 need a village stone of at least that level. A negative level
            // from LevelOf skips the gate. When the level is too low, every villager is killed and
            // the home reset, so it spawns on the first tick after the level is reached.
            if (level > 1)
            {
                int villageLevel = VillageLevels.LevelOf(StoneFor(transform.position));
                if (villageLevel >= 0 && villageLevel < level)
                {
                    foreach (ZDO z in villagers) Removal.Kill(z.m_uid);
                    home.Set(ZHad, false);
                    home.Set(ZRespawn, 0L);
                    return;
                }
            }
            ZDO theirs = null;
            foreach (ZDO z in villagers)
            {
                // The first villager with the right prefab and the current revision is kept.
                if (theirs == null && z.GetPrefab() == prefab && z.GetInt(ZRev, -1) == rev) theirs = z;
            }
            // Failing that, the first villager is kept if its prefab fits and the home last
            // spawned this same revision, even though its own ZRev differs or is unset.
            if (theirs == null && villagers.Count > 0 && villagers[0].GetPrefab() == prefab
                && home.GetInt(ZSpawnedRev, -1) == rev)
            {
                theirs = villagers[0];
            }

            foreach (ZDO z in villagers)
            {
                if (z == theirs) continue;
                Removal.Kill(z.m_uid);
            }

            long now = ZNet.instance.GetTime().Ticks;

            if (theirs != null)
            {
                // A kept villager with the wrong key is taken over and re-keyed.
                if (theirs.GetLong(ZKey, 0L) != key)
                {
                    theirs.SetOwner(ZDOMan.GetSessionID());
                    theirs.Set(ZKey, key);
                }
                home.Set(ZHad, true);
                home.Set(ZRespawn, 0L);
                return;
            }

            // Only stale villagers were found and removed: replace them right away.
            if (villagers.Count > 0)
            {
                Spawn(home, rev, key);
                return;
            }

            // A lost villager (ZHad set and no timer) schedules a respawn. Guard roles wait
            // GuardRespawnMinutes and others wait 1 minute, which is now + 600,000,000 ticks.
            // Clearing ZHad makes later ticks only wait for that time.
            if (home.GetBool(ZHad, false) && home.GetLong(ZRespawn, 0L) == 0L)
            {
                bool guard = Content.Current.Role(ident.Role).Guard;
                float delay = guard ? Plugin.GuardRespawnMinutes.Value : 1f;
                home.Set(ZRespawn, now + (long)(delay * 60f * TimeSpan.TicksPerSecond));
                home.Set(ZHad, false);
                return;
            }
            // A fresh home has ZRespawn 0 and spawns on its first eligible tick. MaxVillagers caps
            // how many villagers stand near the stone.
            if (home.GetLong(ZRespawn, 0L) > now) return;
            if (CountInVillage() >= Plugin.MaxVillagers.Value) return;

            Spawn(home, rev, key);
        }

        /// <summary>
        /// Counts live villagers within the stone radius plus 10 m, or within 40 m of this marker
        /// when no stone covers it.
        /// </summary>
        private int CountInVillage()
        {
            VillageMarker stone = StoneFor(transform.position);
            Vector3 c = stone != null ? stone.transform.position : transform.position;
            float r = stone != null ? stone.Radius + 10f : 40f;
            int n = 0;
            foreach (Villager v in Villager.All)
            {
                if (v == null) continue;
                if ((v.transform.position - c).sqrMagnitude < r * r) n++;
            }
            return n;
        }

        /// <summary>
        /// Places the role prefab 0.3 m above the marker, facing the marker's yaw. The new ZDO gets
        /// identity, key, revision and the home's id split into user and id parts, and the home
        /// records that it spawned this revision. Nothing happens if the prefab is not found.
        /// </summary>
        private void Spawn(ZDO home, int rev, long key)
        {
            Identity id = Identity.Read(home);
            GameObject prefab = ZNetScene.instance.GetPrefab(VillagerPrefabs.PrefabFor(id.Role));
            if (prefab == null) return;

            Vector3 pos = transform.position + Vector3.up * 0.3f;
            GameObject go = Instantiate(prefab, pos, Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f));
            ZNetView nv = go.GetComponent<ZNetView>();
            ZDO z = nv.GetZDO();
            id.Write(z);
            z.Set(ZKey, key);
            z.Set(ZRev, rev);
            z.Set("vv_homeU", home.m_uid.UserID);
            z.Set("vv_homeI", (int)home.m_uid.ID);

            home.Set(ZRespawn, 0L);
            home.Set(ZSpawnedRev, rev);
            home.Set(ZHad, true);
            VillageIndex.Touch(z);

            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Spawned villager " + id.Name + " (" + id.Role + ") at " + pos);
        }

        /// <summary>Admin: hand this position a different villager.</summary>
        internal void WriteIdentity(Identity id)
        {
            // Bumping ZRev leaves the current villager matching neither its revision nor
            // ZSpawnedRev. The next home tick, brought forward to 0.2 s once the 12 s wait is
            // over, kills that villager and spawns a new one at once.
            if (_nv == null || !_nv.IsValid()) return;
            _nv.ClaimOwnership();
            ZDO z = _nv.GetZDO();
            id.Write(z);
            z.Set(ZRev, z.GetInt(ZRev, 0) + 1);
            z.Set(ZRespawn, 0L);
            _homeTimer = 0.2f;
        }

        /// <summary>
        /// Ownership is claimed before writing so the change lands on the owner's copy.
        /// </summary>
        internal void SetRoleFilter(string role)
        {
            _nv.ClaimOwnership();
            Zdo.Set(ZRoleFilter, role ?? "");
        }

        /// <summary>
        /// Radius is stored as given; the Radius property clamps it when read.
        /// </summary>
        internal void SetVillage(string name, float radius)
        {
            _nv.ClaimOwnership();
            Zdo.Set(ZVName, name ?? "");
            Zdo.Set(ZVRadius, radius);
        }

        public float GetHoverOffset() { return 0f; }

        public string GetHoverName() { return Loc.T("mark_" + Kind); }

        /// <summary>
        /// Non-admins get an empty hover text.
        /// </summary>
        public string GetHoverText()
        {
            if (!Rpc.LocalIsAdmin()) return "";
            string text = "<color=#FFB75E>" + Loc.T("mark_" + Kind) + "</color>";
            ZDO z = Zdo;
            if (z == null) return text;

            if (Kind == "stone")
            {
                text += "\n" + Loc.T("mark_stone_info", VillageName, Mathf.RoundToInt(Radius));
            }
            else if (Kind == "home")
            {
                if (Identity.IsSet(z))
                {
                    Identity id = Identity.Read(z);
                    text += "\n" + id.Name + " · " + Content.Current.Role(id.Role).Title;
                    int need = Content.Current.Role(id.Role).Level;
                    int have = VillageLevels.LevelOf(StoneFor(transform.position));
                    if (need > 1 && have >= 0 && have < need)
                        text += "\n<color=#FF8866>" + Loc.T("mark_home_level", VillageLevels.Title(need)) + "</color>";
                    long rs = z.GetLong(ZRespawn, 0L);
                    if (rs > 0 && ZNet.instance != null && rs > ZNet.instance.GetTime().Ticks)
                        text += "\n<color=#FF8866>" + Loc.T("mark_respawn", Mathf.CeilToInt((rs - ZNet.instance.GetTime().Ticks) / 600000000f)) + "</color>";
                }
                else text += "\n" + Loc.T("mark_home_empty");
            }
            else
            {
                string f = RoleFilter;
                text += "\n" + Loc.T("mark_filter", f.Length > 0 ? Content.Current.Role(f).Title : Loc.T("mark_filter_any"));
            }
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T(Kind == "home" ? "mark_edit_home" : Kind == "stone" ? "mark_edit_stone" : "mark_edit_filter");
            return Localization.instance.Localize(text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user != Player.m_localPlayer) return false;
            if (!Rpc.LocalIsAdmin()) return false;

            // Homes and stones open their admin editors. The other kinds cycle their role filter
            // below.
            if (Kind == "home") { AdminUI.OpenHome(this); return true; }
            if (Kind == "stone") { AdminUI.OpenStone(this); return true; }

            // Step the restriction through the known roles.
            List<RoleDef> roles = Content.Current.RoleList;
            string cur = RoleFilter;
            // FindIndex gives -1 for an empty or unknown filter, so the first role comes next, and
            // after the last role the filter clears to any. With roles a and b: "" goes to a, a
            // goes to b, and b goes to "".
            int i = roles.FindIndex(r => string.Equals(r.Id, cur, StringComparison.OrdinalIgnoreCase));
            string next = i + 1 < roles.Count ? roles[i + 1].Id : "";
            SetRoleFilter(next);
            user.Message(MessageHud.MessageType.Center, Loc.T("mark_filter", next.Length > 0 ? Content.Current.Role(next).Title + " (" + next + ")" : Loc.T("mark_filter_any")));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
