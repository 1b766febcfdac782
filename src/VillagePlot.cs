using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace VikingsVillage
{
    /// <summary>
    /// A build site: a chest that sits where the player chose and rises into a house once it has
    /// been filled. What to build is kept in the chest's data, so one prefab serves every site.
    /// The build step runs on the owner's instance, so one player does the work.
    /// </summary>
    internal class VillagePlot : MonoBehaviour, Hoverable, Interactable
    {
        public const string PrefabName = "VV_Plot";

        // vv_plot "id:tier:cx:cz:ground" - the recipe id, the build tier, the offset of the pieces
        // from the position the site was chosen at, and the ground height at that position.
        // vv_key identifies the plot's delivery state.
        public const string ZPlot = "vv_plot";
        public const string ZKey = "vv_key";
        public const string ZSite = "vv_site";
        public const string ZDone = "vv_plot_done";

        // For a house without a recipe (id starting with '@'), title and cost are held in the data.
        public const string ZTitle = "vv_plot_title";
        public const string ZCost = "vv_plot_cost";                // "Wood=30,IronNails=20"

        // The layout of a house without a recipe travels with the site, as gzipped blueprint text.
        // Unused for a recipe plot.
        public const string ZBlueprint = "vv_plot_bp";

        private ZNetView _nv;
        private float _timer;
        private bool _hidden;
        internal static readonly List<VillagePlot> All = new List<VillagePlot>();

        // A house defined by the site's data: tier 0, the stored title (or the id without its '@')
        // and the stored cost. No cost means no definition.
        public static BuildingDef DefFromZdo(ZDO z, string id)
        {
            if (z == null) return null;
            // The title falls back to the id with its leading '@' removed.
            var d = new BuildingDef { Id = id, Title = z.GetString(ZTitle, id.TrimStart('@')), Tier = 0, RepEvery = 100 };
            // Empty or unreadable entries, and stacks with no prefab name, are skipped.
            foreach (string part in z.GetString(ZCost, "").Split(','))
            {
                ItemStack s = Content.ParseStack(part);
                if (s != null && s.Prefab.Length > 0) d.Deliver.Add(s);
            }
            // A cost string that yields no stacks gives no definition, so the site reads as
            // unknown.
            return d.Deliver.Count > 0 ? d : null;
        }

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // The handler unhooks itself, so the prefab is only made once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            try
            {
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "piece_chest_wood");
                if (prefab == null) { Plugin.Log.LogError("Could not create the construction chest."); return; }

                // The chest's storage and wear components are removed, matched by type name
                foreach (var comp in prefab.GetComponentsInChildren<Component>(true))
                    if (comp != null && (comp.GetType().Name == "Container" || comp.GetType().Name == "WearNTear"))
                        Object.DestroyImmediate(comp);

                var piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_canBeRemoved = false;   // the chest can't be deconstructed
                    piece.m_name = "Construction chest";
                }
                prefab.AddComponent<VillagePlot>();
                PrefabManager.Instance.AddPrefab(prefab);
            }
            catch (System.Exception ex) { Plugin.Log.LogError("Construction chest failed: " + ex); }
        }

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            All.Add(this);
        }

        private void OnDestroy() { All.Remove(this); }

        public ZDO Zdo => (_nv != null && _nv.IsValid()) ? _nv.GetZDO() : null;
        public long Key => Zdo?.GetLong(ZKey, 0) ?? 0;
        public bool Done => Zdo?.GetBool(ZDone) ?? false;

        public bool Parse(out string id, out int tier, out Vector2 offset) { return Parse(out id, out tier, out offset, out _); }

        // id:tier[:cx:cz[:ground]] - the ground is only there for sites made after it was added
        public bool Parse(out string id, out int tier, out Vector2 offset, out float ground)
        {
            // A tier that is missing or unreadable stays at 2. An offset or ground that is absent
            // or unreadable stays 0, so older data without them still parses.
            id = ""; tier = 2; offset = Vector2.zero; ground = 0;
            string data = Zdo?.GetString(ZPlot, "") ?? "";
            string[] bits = data.Split(':');
            // Data without a tier is rejected, even when an id is present.
            if (bits.Length < 2) return false;
            id = bits[0];
            int.TryParse(bits[1], out tier);
            float cx = 0, cz = 0;
            // The offset is read only when both its parts are present; a single stray part is
            // ignored.
            if (bits.Length > 3)
            {
                float.TryParse(bits[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out cx);
                float.TryParse(bits[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out cz);
            }
            if (bits.Length > 4) float.TryParse(bits[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ground);
            offset = new Vector2(cx, cz);
            return id.Length > 0;
        }

        public BuildingDef Def
        {
            get
            {
                if (!Parse(out string id, out _, out _)) return null;
                return id.StartsWith("@") ? DefFromZdo(Zdo, id) : Content.Current.Building(id);
            }
        }

        private void Update()
        {
            if (_nv == null || !_nv.IsValid()) return;
            _timer -= Time.deltaTime;
            if (_timer > 0) return;
            // The state is polled every two seconds rather than every frame.
            _timer = 2f;
            // Every instance hides a finished site, but the build itself only runs where this
            // instance owns the chest, so the house is placed once.
            if (Done) { Hide(); return; }
            if (!_nv.IsOwner()) return;   // only the owner builds
            var st = VillageLevels.PlotState(Key);
            if (st != null && st.Built) Construct();
        }

        private void Construct()
        {
            if (!Parse(out string id, out int tier, out Vector2 offset, out float ground)) return;
            List<BpPiece> pieces = null;
            if (id.StartsWith("@"))
            {
                byte[] zip = _nv.GetZDO().GetByteArray(ZBlueprint, null);   // gzipped text
                if (zip != null)
                {
                    try { pieces = Blueprint.FromText(Rpc.Gunzip(zip)).Pieces; }
                    catch (System.Exception e) { Plugin.Log.LogWarning("Construction site blueprint: " + e.Message); }
                }
            }
            else pieces = Buildings.Generate(id);
            if (pieces == null || pieces.Count == 0) return;

            // where the site was on the level, since the pieces are made relative to it
            var bounds = new Bounds(transform.position, Vector3.zero);
            bool got = false;
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (!got) { bounds = r.bounds; got = true; }
                else bounds.Encapsulate(r.bounds);
            }
            var rot = Quaternion.Euler(0, transform.rotation.eulerAngles.y, 0);
            // The base is the lowest rendered point of the chest under the middle of its
            // renderers; with no renderers it falls back to the chest's own position height.
            var center = new Vector3(bounds.center.x, got ? bounds.min.y : transform.position.y, bounds.center.z);
            // The stored offset is in the site's local frame, so it is turned by the chest's yaw
            // before being taken off. With offset (3, -2) and no turn, the centre moves 3 along x
            // and 2 forward along z.
            center -= rot * new Vector3(offset.x, 0, offset.y);
            // Lowering by the stored ground height puts the pieces' zero level where the layout
            // expects it; with no stored ground the value is 0 and nothing moves.
            center -= Vector3.up * ground;

            // The search reaches 2 past the piece farthest out on the ground plane, and is never
            // under 2. A piece at (6, y, 8) gives a range of 12.
            float range = 2f;
            foreach (var p in pieces) range = Mathf.Max(range, new Vector2(p.Pos.x, p.Pos.z).magnitude + 2f);

            // Pieces marked as part of the site are cleared away, since the house goes there
            var near = new List<Piece>();
            Piece.GetAllPiecesInRadius(center, range, near);
            foreach (Piece ex in near)
            {
                if (ex == null) continue;
                var zn = ex.GetComponent<ZNetView>();
                // Only pieces flagged with the site key are taken; anything else in range stays,
                // whoever built it.
                if (zn == null || !zn.IsValid() || !zn.GetZDO().GetBool(ZSite)) continue;
                // Ownership is claimed first so that this instance may remove pieces another
                // player owns.
                zn.ClaimOwnership();
                ZNetScene.instance.Destroy(ex.gameObject);
            }
            Architect.PlaceBuilding(pieces, center, rot);
            // Setting done after placing means a failure above leaves the site open, so the next
            // tick retries the build.
            _nv.GetZDO().Set(ZDone, true);
            Hide();
            Plugin.Log.LogInfo("Built " + id + " on its plot.");
        }

        private void Hide()
        {
            // The flag keeps the renderer and collider walk from being repeated on each poll after
            // completion.
            if (_hidden) return;
            _hidden = true;
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var c in GetComponentsInChildren<Collider>(true)) c.enabled = false;
        }

        public float GetHoverOffset() { return 0f; }
        public string GetHoverName()
        {
            var def = Def;
            return def != null ? def.Title : Loc.T("plot_name");
        }

        public string GetHoverText()
        {
            if (Done) return "";
            var def = Def;
            if (def == null) return Loc.T("plot_name");
            var st = VillageLevels.PlotState(Key);
            int need = 0, got = 0;
            // Each item counts up to its own amount only, so a surplus of one material cannot make
            // up for another. Wood 40 of 30 and nails 0 of 20 gives 30 of 50, which is 60%.
            foreach (ItemStack s in def.Deliver) { need += s.Amount; got += Mathf.Min(s.Amount, st?.Got(s.Prefab) ?? 0); }
            string t = "<color=#FFB75E>" + Loc.T("plot_name") + ": " + def.Title + "</color>  <color=#BFB5A0>" + VillageLevels.Title(def.Tier) + "</color>";
            t += "\n" + Loc.T("plot_progress", need > 0 ? Mathf.FloorToInt(100f * got / need) : 0);
            foreach (ItemStack s in def.Deliver)
            {
                int g = st?.Got(s.Prefab) ?? 0;
                // Items already delivered in full are left out of the missing list.
                if (g >= s.Amount) continue;
                ItemDrop drop = ItemRecord.PrefabDrop(s.Prefab);
                string name = drop != null ? drop.m_itemData.m_shared.m_name : s.Prefab;
                int have = VillageClient.ItemCount(s.Prefab);
                t += "\n<color=#E8DCC0>" + name + " " + g + "/" + s.Amount + "</color>" + (have > 0 ? " <color=#FFD24A>(" + have + ")</color>" : "");
            }
            t += st != null && st.Built ? "\n<color=#8FD16A>" + Loc.T("plot_rising") + "</color>" : "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("plot_open");
            return Localization.instance.Localize(t);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's own tap counts; a hold or a use on a finished site does
            // nothing.
            if (hold || user != Player.m_localPlayer || Done) return false;
            var p = Player.m_localPlayer;
            var st = VillageLevels.PlotState(Key);
            // Once the settlement has marked the site built, nothing more is handed over; the
            // player only gets the message.
            if (st != null && st.Built) { p.Message(MessageHud.MessageType.Center, Loc.T("plot_rising")); return true; }
            string err = VillageClient.GivePlot(this);
            p.Message(MessageHud.MessageType.Center, err ?? Loc.T("dev_sent"));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
