/*
 * An admin-only blueprint tool: a window lists the saved blueprints with their sizes, piece counts
 * and prefab tallies, and a placement mode previews the chosen blueprint as a ghost that follows
 * the camera ray. Open builds the panel once, then loads the blueprints and fills the list;
 * BeginPlace closes the window and makes the ghost, and Update moves it and reacts to input. A
 * click hands the blueprint to Place or PlaceSite, which turn its pieces into world poses and
 * queue them, optionally queueing terrain heightmaps to flatten first. PlaceQueued, called at the
 * start of every Update, works off those queues across many calls, so Update must keep being
 * called after the click. Capture writes the pieces around the player to a new blueprint file, and
 * a Harmony prefix stops pieces spawned from blueprints from dropping resources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsVillage
{
    /// Pick a blueprint, see its size, list and material cost, then place it as a construction site.
    internal static class Architect
    {
        /// <summary>
        /// ZDO key that PlaceQueued sets to true on every piece it spawns; NoFreeResources reads it
        /// to suppress resource drops.
        /// </summary>
        public const string BlueprintPieceKey = "vv_bp";
        /// <summary>
        /// Metres beyond a lot's box that TargetAt still holds flat; also the grid step for
        /// MedianGround sampling and part of the heightmap search radius.
        /// </summary>
        private const float FlatPad = 1.5f;
        /// <summary>
        /// Metres over which terrain blends from a lot's height back to natural ground. For
        /// example, 4 m from a lot is 2.5 m into the ramp, which gives t = 0.5 and a weight of 0.5.
        /// </summary>
        private const float Ramp = 5f;

        /// <summary>
        /// True while the window is shown and has blocked input; Close reads it so
        /// BlockInput(false) only answers an earlier BlockInput(true).
        /// </summary>
        public static bool IsOpen;
        /// frame when last closed
        public static int ClosedFrame = -1;
        /// <summary>
        /// _root is created lazily by Build; null means the next Open builds it again, which is why
        /// Rebuild and a failed Build set it back to null.
        /// </summary>
        private static GameObject _root, _scroll;
        private static RectTransform _content;
        private static Text _info, _status;
        /// <summary>
        /// Pairs each listed blueprint with its row image so Highlight can recolour rows; Fill and
        /// Rebuild clear it.
        /// </summary>
        private static readonly List<KeyValuePair<Blueprint, Image>> _rows = new List<KeyValuePair<Blueprint, Image>>();
        private static List<Blueprint> _list = new List<Blueprint>();
        /// <summary>
        /// The selected blueprint; Fill matches it again by file path because LoadAll returns new
        /// objects on each open.
        /// </summary>
        private static Blueprint _sel;
        /// <summary>
        /// Panel size in pixels; controls on the right and bottom are laid out from it, e.g. the
        /// close button at 860 - 66 = 794.
        /// </summary>
        private const float W = 860f, H = 640f;

        public static void Open()
        {
            // Architect is admin-only.
            if (!Rpc.LocalIsAdmin()) { Message(Rpc.AdminDenied()); return; }
            // Without the front GUI canvas there is no parent for the panel, so Open quietly does
            // nothing.
            if (GUIManager.CustomGUIFront == null) return;
            try {
                if (_root == null) Build();
            } catch (Exception ex) {
                // A window that fails to build leaves its root half-configured; the next Open then
                // skips Build and reactivates a broken panel. Drop it so the next press retries.
                Plugin.Log.LogError("Could not build the architect window: " + ex);
                if (_root != null) UnityEngine.Object.Destroy(_root);
                _root = null;
                return;
            }
            // Starter blueprints are ensured before LoadAll so they appear in the list.
            Buildings.EnsureStarterSet();
            _list = Blueprint.LoadAll();
            // CountMissing must run before Fill, because the row text reads each blueprint's
            // Missing count.
            foreach (Blueprint b in _list) b.CountMissing();
            _root.SetActive(true);
            IsOpen = true;
            // Input stays blocked until Close releases it.
            GUIManager.BlockInput(true);
            Fill();
        }

        public static void Close()
        {
            if (_root != null) _root.SetActive(false);
            // Unblocks only if this window blocked input, so the Close that BeginPlace calls on an
            // already closed window leaves input alone.
            if (IsOpen) GUIManager.BlockInput(false);
            IsOpen = false;
            ClosedFrame = Time.frameCount;
        }

        /// Throw the window away so the next Open rebuilds it in the current language.
        public static void Rebuild()
        {
            // Closing first releases the blocked input before the panel goes away.
            if (IsOpen) Close();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            // The rows point at images of the destroyed panel, so they are dropped to keep
            // Highlight off them.
            _rows.Clear();
        }

        private static void Build()
        {
            // A centred wood panel; children are placed by offsets inside it, e.g. the title spans
            // 120 to 740 of the 860 width and so sits centred.
            _root = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, W, H, true);
            _root.name = "VV_Architect";
            Transform p = _root.transform;

            Text title = Ui.Txt(p, Loc.T("arch_title"), 32, Ui.Orange, GUIManager.Instance.NorseBold, TextAnchor.MiddleCenter);
            Ui.Place(title.gameObject, 120f, 14f, W - 240f, 46f);
            title.raycastTarget = false;
            Ui.Btn(p, "X", W - 66f, 22f, 40f, 40f, Close);

            // The scrolling list takes the left 400 pixels; the detail panel starts at x = 450 on
            // the right.
            _content = Ui.Scroll(p, "VV_BpList", 30f, 80f, 400f, 480f, out _scroll);

            Image info = Ui.Img(p, "Info", 450f, 80f, 380f, 420f, Ui.PanelDark);
            _info = Ui.Txt(info.transform, "", 15, Ui.Beige, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
            Ui.Place(_info.gameObject, 14f, 10f, 352f, 400f);
            Ui.Fit(_info, 10, 15);
            _info.raycastTarget = false;

            // The handler reads _sel when clicked, not when built, so it places whatever is
            // selected at that moment.
            Ui.Btn(p, Loc.T("arch_place"), 450f, H - 130f, 186f, 46f, delegate {
                if (_sel != null) BeginPlace(_sel);
            });
            Ui.Btn(p, Loc.T("arch_folder"), 450f + 194f, H - 130f, 186f, 46f, delegate {
                // Opens the blueprint folder as a file URL; backslashes become forward slashes so
                // Windows paths form a usable URL.
                Application.OpenURL("file:///" + Blueprint.Dir.Replace('\\', '/'));
            });
            _status = Ui.Txt(p, Loc.T("arch_help"), 13, Ui.Grey, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleCenter);
            Ui.Place(_status.gameObject, 30f, H - 68f, W - 60f, 44f);
            Ui.Fit(_status, 10, 13);
            _status.raycastTarget = false;

            // Built hidden; only Open shows it, after the blueprints are loaded.
            _root.SetActive(false);
        }

        private static void Fill()
        {
            // The list is rebuilt from scratch on each open.
            Ui.Clear(_content);
            _rows.Clear();
            foreach (Blueprint bp in _list)
            {
                // Rich text: bold name, then a smaller grey line with the piece count and the
                // rounded size passed as x, z, y, plus an orange missing count only when it is
                // above zero.
                string text = "<b>" + bp.Name + "</b>\n<size=12><color=#A89F8A>" +
                              Loc.T("arch_row", bp.Pieces.Count, Mathf.RoundToInt(bp.Size.x), Mathf.RoundToInt(bp.Size.z), Mathf.RoundToInt(bp.Size.y)) +
                              (bp.Missing > 0 ? "  <color=#FF8866>" + Loc.T("arch_missing", bp.Missing) + "</color>" : "") + "</color></size>";
                // The foreach variable is fresh for each pass in current C#, so each row's handler
                // selects its own blueprint.
                Image row = Ui.Row(_content, text, 15, delegate { _sel = bp; Highlight(); }, out Text _);
                _rows.Add(new KeyValuePair<Blueprint, Image>(bp, row));
            }
            // Keeps the selection across reloads by file; if that file is gone, _sel becomes null
            // and the next step falls back to the first blueprint.
            if (_sel != null) _sel = _list.Find(b => b.File == _sel.File);
            // An empty list leaves _sel null, which Highlight shows as the empty message naming
            // the blueprint folder.
            if (_sel == null && _list.Count > 0) _sel = _list[0];
            Highlight();
        }

        // The list and the selection changed — repaint the highlight and the detail panel in one place.
        private static void Highlight()
        {
            // A reference comparison, which works because _sel always comes from the entries of
            // _list.
            foreach (KeyValuePair<Blueprint, Image> pair in _rows) pair.Value.color = pair.Key == _sel ? Ui.RowSel : Ui.RowBase;
            _info.text = _sel == null ? Loc.T("arch_empty", Blueprint.Dir) : BlueprintInfo(_sel);
        }

        /// The details panel: name, size, then how many of each prefab the blueprint needs. Prefabs
        /// missing from this world are marked — placing them does nothing, so the player needs to know.
        private static string BlueprintInfo(Blueprint bp)
        {
            // Tallies pieces by prefab name, e.g. 40 of one wall prefab and 12 of one roof prefab.
            var count = new Dictionary<string, int>();
            foreach (BpPiece p in bp.Pieces) { int n; count.TryGetValue(p.Prefab, out n); count[p.Prefab] = n + 1; }
            var rows = new List<KeyValuePair<string, int>>(count);
            // Most-used prefabs first; List.Sort is not stable, so equal counts may come out in
            // any order.
            rows.Sort((a, b) => b.Value.CompareTo(a.Value));
            var sb = new StringBuilder();
            sb.Append("<size=20><color=#FFB75E>").Append(bp.Name).Append("</color></size>\n");
            if (bp.Description.Length > 0) sb.Append("<i>").Append(bp.Description).Append("</i>\n");
            sb.Append(Loc.T("arch_row", bp.Pieces.Count, Mathf.RoundToInt(bp.Size.x), Mathf.RoundToInt(bp.Size.z), Mathf.RoundToInt(bp.Size.y))).Append("\n\n");
            int shown = 0;
            foreach (KeyValuePair<string, int> r in rows)
            {
                // A prefab counts as missing only when the scene exists and cannot resolve it;
                // without a scene nothing is flagged.
                bool missing = ZNetScene.instance != null && ZNetScene.instance.GetPrefab(r.Key) == null;
                sb.Append(missing ? "<color=#FF8866>" : "").Append(r.Value).Append(" × ").Append(r.Key).Append(missing ? "</color>" : "").Append('\n');
                // At most 22 prefab rows; with 30 distinct prefabs, 22 are listed and then an
                // ellipsis.
                if (++shown >= 22) { sb.Append("…"); break; }
            }
            return sb.ToString();
        }

        private static void Message(string s)
        {
            // Shows the text in the centre of the HUD and in the console, each only when it
            // exists.
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, s);
            if (Console.instance != null) Console.instance.Print(s);
        }

        // ---------------- placing ----------------

        public static bool Placing;
        /// <summary>
        /// The blueprint being previewed, read by Update for Ground and by site cost.
        /// </summary>
        private static Blueprint _bp;
        private static GameObject _ghost;
        /// <summary>
        /// _yaw is in degrees and moves in 15-degree steps; _lift is a vertical offset moved 0.25 m
        /// per PageUp or PageDown.
        /// </summary>
        private static float _yaw, _lift;
        /// <summary>
        /// When set, Place flattens the terrain under the lots before spawning; PlaceDirect also
        /// sets it.
        /// </summary>
        private static bool _level;
        private static Vector3 _at;
        /// <summary>
        /// _at is the last camera ray hit; _valid says whether this frame's ray hit anything.
        /// </summary>
        private static bool _valid;
        private static Vector3 _placeAt;
        private static Quaternion _placeRot;
        /// <summary>
        /// Spawned-piece counter reported when the queue drains; only Place resets it.
        /// </summary>
        private static int _placed;
        private static bool _siteMode;
        /// <summary>
        /// Prefab plus world-space pose of each piece waiting to be spawned, drained 40 per call by
        /// PlaceQueued.
        /// </summary>
        private static readonly Queue<KeyValuePair<GameObject, BpPiece>> _queue = new Queue<KeyValuePair<GameObject, BpPiece>>();
        /// <summary>
        /// Keyed by "@" plus a hex key: the cost string and the gzipped blueprint text for a
        /// planned site, handed to the first spawned plot carrying that key.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, byte[]>> PendingSites = new Dictionary<string, KeyValuePair<string, byte[]>>();
        /// <summary>
        /// Plot title per pending site key, removed together with the PendingSites entry.
        /// </summary>
        private static readonly Dictionary<string, string> PendingTitles = new Dictionary<string, string>();
        // prefab name and ZDOID of every piece from the last placement
        public static readonly List<KeyValuePair<string, ZDOID>> LastPlaced = new List<KeyValuePair<string, ZDOID>>();

        /// <summary>
        /// Only one preview exists at a time: the window closes and any old ghost is destroyed
        /// first.
        /// </summary>
        public static void BeginPlace(Blueprint bp)
        {
            if (!Rpc.LocalIsAdmin()) { Message(Rpc.AdminDenied()); return; }
            Close();
            CancelPlace();
            _bp = bp;
            // Starts facing the player's direction snapped to 15 degrees, e.g. 52 degrees gives
            // round(3.47) = 3, so 45 degrees.
            _yaw = Player.m_localPlayer != null ? Mathf.Round(Player.m_localPlayer.transform.eulerAngles.y / 15f) * 15f : 0f;
            _lift = 0f;
            // Templates are placed as a flattened lot set.
            _level = bp.Name.IndexOf("Template", StringComparison.OrdinalIgnoreCase) >= 0;
            _siteMode = false;
            // Made at the origin; Update positions it each frame.
            _ghost = MakeGhost(bp);
            Placing = true;
            Message(Loc.T("arch_placing", bp.Name));
        }

        /// <summary>
        /// Matches by blueprint name or by file name, ignoring case; the first match wins. It
        /// returns true once a match is found, even if the admin check inside then refuses.
        /// </summary>
        public static bool BeginPlace(string name)
        {
            Buildings.EnsureStarterSet();
            foreach (Blueprint bp in Blueprint.LoadAll())
                if (string.Equals(bp.Name, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileNameWithoutExtension(bp.File), name, StringComparison.OrdinalIgnoreCase))
                { BeginPlace(bp); return true; }
            return false;
        }

        /// <summary>
        /// Only ends the preview; pieces already queued by Place keep spawning.
        /// </summary>
        public static void CancelPlace()
        {
            if (_ghost != null) UnityEngine.Object.Destroy(_ghost);
            _ghost = null;
            Placing = false;
        }

        /// The preview shows the blueprint's own pieces at their own prefabs — not a box.
        private static GameObject MakeGhost(Blueprint bp)
        {
            // One child per piece at its blueprint-local pose, so moving the root moves the whole
            // preview.
            var root = new GameObject("VV_BlueprintGhost");
            int shown = 0;
            foreach (BpPiece p in bp.Pieces)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(p.Prefab) : null;
                // Prefabs the scene cannot resolve are skipped and not counted toward the cap.
                if (prefab == null) continue;
                var visual = new GameObject(p.Prefab);
                visual.transform.SetParent(root.transform, false);
                visual.transform.localPosition = p.Pos;
                visual.transform.localRotation = p.Rot;
                // Only enabled meshes of the first detail level, so lower LODs don't show on top.
                foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(false))
                {
                    MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                    if (mr == null || mf.sharedMesh == null || !mr.enabled) continue;
                    if (mf.gameObject.GetComponentInParent<LODGroup>() != null && !IsLod0(mf.transform)) continue;
                    var v = new GameObject("m");
                    v.transform.SetParent(visual.transform, false);
                    Transform mt = mf.transform;
                    // World position, then back into the prefab root's space.
                    v.transform.localPosition = prefab.transform.InverseTransformPoint(mt.position);
                    v.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * mt.rotation;
                    // The mesh's world scale is used as its local scale, which matches when
                    // neither the prefab root nor the ghost carries scale of its own.
                    v.transform.localScale = mt.lossyScale;
                    v.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    MeshRenderer r = v.AddComponent<MeshRenderer>();
                    r.sharedMaterials = mr.sharedMaterials;
                    // The preview casts no shadows.
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                // The preview stops at the cap, as Place does, counting only pieces whose prefab
                // exists.
                if (++shown >= Plugin.MaxBlueprintPieces.Value) break;
            }
            return root;
        }

        /// <summary>
        /// True when the renderer has no LOD group, when the group has no levels, or when the
        /// renderer is listed in the first level.
        /// </summary>
        private static bool IsLod0(Transform t)
        {
            LODGroup g = t.GetComponentInParent<LODGroup>();
            if (g == null) return true;
            LOD[] lods = g.GetLODs();
            if (lods.Length == 0) return true;
            Renderer r = t.GetComponent<Renderer>();
            foreach (Renderer x in lods[0].renderers) if (x == r) return true;
            return false;
        }

        public static void Update()
        {
            // Runs on every call, even when not placing, so work queued by Place, PlaceDirect or
            // PlaceBuilding keeps progressing.
            PlaceQueued();
            if (!Placing) return;
            Player player = Player.m_localPlayer;
            // A missing player or ghost ends placement rather than leaving it half-active.
            if (player == null || _ghost == null) { CancelPlace(); return; }

            // The cancelling frame counts as a close, so the same Escape does not open the game menu.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { CancelPlace(); ClosedFrame = Time.frameCount; Message(Loc.T("arch_cancel")); return; }
            float wheel = Input.GetAxis("Mouse ScrollWheel");
            // Any wheel movement past 0.01 in a frame turns by one 15-degree step; arrow keys do
            // the same.
            if (wheel > 0.01f || Input.GetKeyDown(KeyCode.RightArrow)) _yaw += 15f;
            if (wheel < -0.01f || Input.GetKeyDown(KeyCode.LeftArrow)) _yaw -= 15f;
            // L toggles terrain flattening for this placement.
            if (Input.GetKeyDown(KeyCode.L)) { _level = !_level; Message(Loc.T(_level ? "arch_level_on" : "arch_level_off")); }
            if (Input.GetKeyDown(KeyCode.B)) {
                _siteMode = !_siteMode;
                if (_siteMode) _level = true;     // a site is a plot, so walls go where the plots go
                // The site cost shown is computed when B is pressed, with the multiplier current
                // at that moment.
                Message(_siteMode ? Loc.T("arch_site_on", SiteCostText(SiteCost(_bp))) : Loc.T("arch_site_off"));
            }
            if (Input.GetKeyDown(KeyCode.PageUp)) _lift += 0.25f;
            if (Input.GetKeyDown(KeyCode.PageDown)) _lift -= 0.25f;

            Camera cam = Utils.GetMainCamera();
            _valid = false;
            if (cam != null)
            {
                // The ray reaches 120 m against these layers; on a miss the ghost is hidden and
                // clicks do nothing.
                int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                if (Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 120f, mask))
                { _at = hit.point; _valid = true; }
            }

            _ghost.SetActive(_valid);
            if (_valid)
            {
                // Subtracting Ground puts the blueprint's ground height on the hit point: with a
                // hit at y = 30, Ground 0.5 and lift 0.25, the root sits at 29.75, so the ground
                // level lands at 30.25.
                _ghost.transform.position = _at + Vector3.up * (_lift - _bp.Ground);
                _ghost.transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
            }
            if (_valid)
            {
                // One click places once: the pose is taken from the ghost, then CancelPlace ends
                // placement.
                if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.Return)) { if (_siteMode) PlaceSite(_bp, _ghost.transform.position, _ghost.transform.rotation); else Place(_bp, _ghost.transform.position, _ghost.transform.rotation); CancelPlace(); }
            }
        }

        /// <summary>
        /// True for as long as a preview is active.
        /// </summary>
        public static bool BlocksInput => Placing;

        /// What a planned building is meant to cost: the sum of the recipes of the pieces it will
        /// actually place. Walls, roofs and foundations cost what they cost in your world.
        private static Dictionary<string, int> SiteCost(Blueprint bp)
        {
            var sum = new Dictionary<string, float>();
            if (bp != null && ZNetScene.instance != null)
                foreach (BpPiece p in bp.Pieces)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(p.Prefab);
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    // Prefabs without a Piece or recipe, and "VV_" prefabs, add nothing.
                    if (piece == null || piece.m_resources == null || p.Prefab.StartsWith("VV_", StringComparison.Ordinal)) continue;
                    foreach (Piece.Requirement r in piece.m_resources)
                    {
                        if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                        string item = r.m_resItem.gameObject.name;
                        float have; sum.TryGetValue(item, out have);
                        sum[item] = have + r.m_amount;
                    }
                }
            var cost = new Dictionary<string, int>();
            foreach (KeyValuePair<string, float> kv in sum)
            {
                int n = Mathf.CeilToInt(kv.Value * Plugin.SiteCostMultiplier.Value);
                // Items that come to zero or less are dropped, so a zero multiplier yields an
                // empty cost, which PlaceSite treats as free.
                if (n > 0) cost[kv.Key] = n;
            }
            return cost;
        }

        /// "2× Wood, 2× Stone" — the item's localized name where it is known, else the prefab name.
        private static string SiteCostText(Dictionary<string, int> cost)
        {
            // Items appear in the dictionary's enumeration order; an empty cost shows as a dash.
            var parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in cost)
            {
                ItemDrop item = ItemRecord.PrefabDrop(kv.Key);
                parts.Add(kv.Value + "× " + (item != null && Localization.instance != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : kv.Key));
            }
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "—";
        }

        /// Place the planning site: site pieces over the footprint, with the whole building and its
        /// cost stored for the plot that gets built there.
        private static void PlaceSite(Blueprint bp, Vector3 at, Quaternion rot)
        {
            Dictionary<string, int> cost = SiteCost(bp);
            // A site with no cost is not planned; the full building is placed directly instead.
            if (cost.Count == 0) { Message(Loc.T("arch_site_free")); Place(bp, at, rot); return; }

            // the footprint box, in blueprint space
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            foreach (BpPiece p in bp.Pieces)
            {
                if (p.Prefab.StartsWith("VV_Mark_", StringComparison.Ordinal)) continue;
                min = Vector2.Min(min, new Vector2(p.Pos.x, p.Pos.z));
                max = Vector2.Max(max, new Vector2(p.Pos.x, p.Pos.z));
            }
            // With only marker pieces the box stays inverted, and nothing is placed or reported.
            if (min.x > max.x) return;

            // PlaceQueued finds these entries when a spawned plot's data, after "plot:", has this
            // same "@" key before its first colon.
            string key = VillageIndex.NewKey().ToString("X");
            var costParts = new List<string>();
            foreach (KeyValuePair<string, int> kv in cost) costParts.Add(kv.Key + ":" + kv.Value);
            // The cost is stored as "Item:count" pairs joined by commas, e.g. "Wood:20,Stone:6",
            // next to the compressed blueprint text.
            PendingSites["@" + key] = new KeyValuePair<string, byte[]>(string.Join(",", costParts.ToArray()), Rpc.Gzip(bp.ToText()));
            // Strips the ten-character "Village - " prefix, so "Village - Mill" becomes "Mill".
            PendingTitles["@" + key] = bp.Name.StartsWith("Village - ") ? bp.Name.Substring(10) : bp.Name;

            Blueprint site = new Blueprint();
            site.Name = bp.Name;
            // Keeping Ground lets the site sit at the same height the ghost showed.
            site.Ground = bp.Ground;
            site.Pieces.AddRange(Buildings.SitePieces(min, max, bp.Ground, key));
            // Goes through Place, so the flattening that B turned on applies to the site too.
            Place(site, at, rot);
            Message(Loc.T("arch_site_placed", PendingTitles["@" + key], SiteCostText(cost)));
        }

        /// place without the architect window around it (used by /vv r and /vv play)
        public static void PlaceDirect(Blueprint bp, Vector3 at, Quaternion rot, bool level)
        { _level = level; LastPlaced.Clear(); Place(bp, at, rot); }

        /// <summary>
        /// Only queues pieces; PlaceQueued spawns them later, after any queued levelling.
        /// </summary>
        private static void Place(Blueprint bp, Vector3 at, Quaternion rot)
        {
            if (ZNetScene.instance == null) return;
            _placeAt = at;
            _placeRot = rot;
            _placed = 0;
            LastPlaced.Clear();
            // Vertical offset per lot number; lots not found here get zero.
            var deltas = new Dictionary<int, float>();

            // Levelled placement: each lot is flattened to the median height of its own ground, and the
            // blueprint rests on the centre lot (or the median of all lots).
            if (_level && CanLevel())
            {
                // per lot, where its pieces start and end (blueprint space)
                var ext = new Dictionary<int, Vector4>();
                // Builds each lot's rectangle, packed as minX, minZ, maxX, maxZ, skipping pieces
                // without a lot and marker pieces.
                foreach (BpPiece p in bp.Pieces)
                {
                    if (p.Lot < 0 || p.Prefab.StartsWith("VV_Mark_", StringComparison.Ordinal)) continue;
                    Vector4 e; if (!ext.TryGetValue(p.Lot, out e)) e = new Vector4(p.Pos.x, p.Pos.z, p.Pos.x, p.Pos.z);
                    ext[p.Lot] = new Vector4(Mathf.Min(e.x, p.Pos.x), Mathf.Min(e.y, p.Pos.z), Mathf.Max(e.z, p.Pos.x), Mathf.Max(e.w, p.Pos.z));
                }
                _lots.Clear();
                foreach (KeyValuePair<int, Vector4> e in ext)
                {
                    var lot = new LevelLot();
                    // Adds 1 m on each side, e.g. pieces from x 0 to 6 give a lot from -1 to 7.
                    lot.Min = new Vector2(e.Value.x - 1f, e.Value.y - 1f);
                    lot.Max = new Vector2(e.Value.z + 1f, e.Value.w + 1f);
                    lot.Area = (lot.Max.x - lot.Min.x) * (lot.Max.y - lot.Min.y);
                    // Falls back to the unlevelled ground height when no sample hits ground.
                    lot.H = MedianGround(at, rot, lot.Min, lot.Max, at.y + bp.Ground);
                    lot.Id = e.Key;
                    _lots.Add(lot);
                }
                float h = at.y + bp.Ground;
                LevelLot center = _lots.Find(delegate(LevelLot l) { return l.Id == 0; });
                if (center != null) h = center.H;
                else if (_lots.Count > 0) { var hs = _lots.ConvertAll(l => l.H); hs.Sort(); h = hs[hs.Count / 2]; }
                // Moves the blueprint so its Ground height lands on the reference.
                at.y = h - bp.Ground;
                _placeAt = at;
                // E.g. a lot at 31 m against a 30 m reference raises that lot's pieces by 1 m.
                foreach (LevelLot lot in _lots) deltas[lot.Id] = lot.H - h;   // per-lot offset from the reference height

                // Clear what grows under the blueprint, then queue the heightmaps it covers for levelling.
                Vector3 bMin = Vector3.positiveInfinity, bMax = Vector3.negativeInfinity;
                foreach (BpPiece p in bp.Pieces) { bMin = Vector3.Min(bMin, p.Pos); bMax = Vector3.Max(bMax, p.Pos); }
                // Adds 2.5 m in X and Z; Y is ignored because ClearArea only checks X and Z.
                ClearArea(at, rot, bMin - new Vector3(2.5f, 0f, 2.5f), bMax + new Vector3(2.5f, 0f, 2.5f));
                _lvAt = at;
                // TargetAt uses these to turn heightmap points into blueprint space.
                _lvInv = Quaternion.Inverse(rot);
                _steep = 0f;
                _hmQueue.Clear();
                Vector3 centre = at + rot * new Vector3((bMin.x + bMax.x) / 2f, 0f, (bMin.z + bMax.z) / 2f);
                Vector2 wh = new Vector2(bMax.x - bMin.x, bMax.z - bMin.z);
                // Covers half the footprint diagonal plus pad, ramp and 2 m; a 20 by 10 m
                // footprint gives 11.18 + 1.5 + 5 + 2, about 19.7 m.
                float radius = wh.magnitude / 2f + FlatPad + Ramp + 2f;
                var ground = new List<Heightmap>(); Heightmap.FindHeightmap(centre, radius, ground);
                // Distant LOD heightmaps are left alone; the rest are levelled one per PlaceQueued
                // call.
                foreach (Heightmap hm in ground) if (hm != null && !hm.IsDistantLod) _hmQueue.Enqueue(hm);
            }

            int count = 0;
            foreach (BpPiece p in bp.Pieces)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(p.Prefab);
                // Unknown prefabs are skipped and do not count toward the cap.
                if (prefab == null) continue;
                float dy;
                // Pieces without a levelled lot get zero.
                deltas.TryGetValue(p.Lot, out dy);
                _queue.Enqueue(new KeyValuePair<GameObject, BpPiece>(prefab, World(p, at, rot, dy)));
                // The configured cap counts only pieces that actually get queued.
                if (++count >= Plugin.MaxBlueprintPieces.Value) break;
            }
            Message(Loc.T("arch_building", bp.Name, count));
        }

        /// rotate/offset piece in blueprint space, into world space
        private static BpPiece World(BpPiece p, Vector3 at, Quaternion rot, float dy)
        {
            // dy is added before rotating, so it stays vertical for the yaw-only rotations Update
            // supplies.
            return new BpPiece { Prefab = p.Prefab, Pos = at + rot * (p.Pos + Vector3.up * dy), Rot = rot * p.Rot, Data = p.Data, Lot = p.Lot };
        }

        /// Used by the building rolls: pieces are already laid out, just shift them onto the ground.
        public static void PlaceBuilding(List<BpPiece> pieces, Vector3 ground, Quaternion rot)
        {
            if (ZNetScene.instance == null) return;
            var sorted = new List<BpPiece>(pieces);
            sorted.Sort(delegate(BpPiece a, BpPiece b) { return a.Pos.y.CompareTo(b.Pos.y); });   // lowest first
            foreach (BpPiece p in sorted)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(p.Prefab);
                if (prefab != null) _queue.Enqueue(new KeyValuePair<GameObject, BpPiece>(prefab, World(p, ground, rot, 0f)));
            }
            _quiet = true;
        }

        /// <summary>
        /// Suppresses one done message; cleared whenever the queue drains.
        /// </summary>
        private static bool _quiet;

        private static void PlaceQueued()
        {
            // Finish flattening every lot first, then wait a short moment before raising walls so the physics colliders
            // rebuild — pieces fall through without it.
            if (_hmQueue.Count > 0)
            {
                // One heightmap per call spreads the levelling work over frames.
                LevelHeightmap(_hmQueue.Dequeue());
                if (_hmQueue.Count == 0)
                {
                    // Starts the 1.5 s wait before any piece spawns.
                    _levelDoneAt = Time.time;
                    // _steep is the largest difference found on flat cells; above 8 m the clamp
                    // leaves part of it uncorrected.
                    if (_steep > 8f)
                    {
                        Plugin.Log.LogWarning("Terrain under the blueprint differs by up to " + _steep.ToString("0.0") + " m — the game can only raise or lower terrain by 8 m.");
                        Message(Loc.T("arch_too_steep", _steep.ToString("0")));
                    }
                }
                return;
            }
            // _levelDoneAt starts at -10, so queues with no levelling spawn without waiting.
            if (Time.time - _levelDoneAt < 1.5f) return;
            if (_queue.Count == 0) return;
            // Without a local player the creator is 0 and SetCreator is skipped.
            long creator = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            // At most 40 pieces per call.
            for (int i = 0; i < 40 && _queue.Count > 0; i++)
            {
                KeyValuePair<GameObject, BpPiece> kv = _queue.Dequeue();
                GameObject go = UnityEngine.Object.Instantiate(kv.Key, kv.Value.Pos, kv.Value.Rot);
                ZNetView zn = go.GetComponent<ZNetView>();
                // Marks the piece so NoFreeResources drops nothing when it is removed.
                if (zn != null && zn.IsValid()) zn.GetZDO().Set(BlueprintPieceKey, true);
                if (!string.IsNullOrEmpty(kv.Value.Data))
                {
                    // E.g. "sign:Hello" writes "Hello" as the sign text, dropping the
                    // five-character prefix.
                    if (kv.Value.Data.StartsWith("sign:", StringComparison.Ordinal))
                    {
                        if (zn != null && zn.IsValid() && go.GetComponent<Sign>() != null)
                            zn.GetZDO().Set(ZDOVars.s_text, kv.Value.Data.Substring(5));
                    }
                    else if (kv.Value.Data == "site")
                    {
                        if (zn != null && zn.IsValid()) zn.GetZDO().Set("vv_site", true);
                    }
                    else if (kv.Value.Data.StartsWith("plot:", StringComparison.Ordinal))
                    {
                        if (zn != null && zn.IsValid() && go.GetComponent<VillagePlot>() != null)
                        {
                            // The plot keeps its data without "plot:" and gets a fresh key of its
                            // own.
                            zn.GetZDO().Set("vv_plot", kv.Value.Data.Substring(5));
                            zn.GetZDO().Set("vv_key", VillageIndex.NewKey());
                            // the cost travels with the plot, so each buyer gets this building's
                            string k = kv.Value.Data.Substring(5).Split(':')[0];
                            KeyValuePair<string, byte[]> pend;
                            if (k.StartsWith("@") && PendingSites.TryGetValue(k, out pend))
                            {
                                zn.GetZDO().Set("vv_plot_cost", pend.Key);
                                zn.GetZDO().Set("vv_plot_bp", pend.Value);
                                string title;
                                if (PendingTitles.TryGetValue(k, out title)) zn.GetZDO().Set("vv_plot_title", title);
                                // Removed after the first match, so only one plot gets a given
                                // site's cost and blueprint.
                                PendingSites.Remove(k);
                                PendingTitles.Remove(k);
                            }
                        }
                    }
                    else
                    {
                        ZNetView mz = go.GetComponent<ZNetView>();
                        if (mz != null && mz.IsValid() && go.GetComponent<VillageMarker>() != null)
                        {
                            // E.g. "r:12.5" stores a radius of 12.5, parsed with the invariant
                            // culture; any other text, including an unparsable "r:" value, is
                            // stored as the marker role.
                            if (kv.Value.Data.StartsWith("r:") && float.TryParse(kv.Value.Data.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out float r))
                                mz.GetZDO().Set("vv_vrad", r);
                            else mz.GetZDO().Set("vv_mrole", kv.Value.Data);
                        }
                    }
                }
                // remember what went in, so a village spawn can be torn down cleanly later
                ZNetView lzn = go.GetComponent<ZNetView>();
                // Records the prefab and network id of each spawned piece that has a valid view.
                if (lzn != null && lzn.IsValid()) LastPlaced.Add(new KeyValuePair<string, ZDOID>(kv.Value.Prefab, lzn.GetZDO().m_uid));

                Piece piece = go.GetComponent<Piece>();
                // Errors from SetCreator are swallowed so the rest of the batch still spawns.
                if (piece != null && creator != 0) try { piece.SetCreator(creator, Rpc.LocalPlatformId()); } catch { }
                _placed++;
            }
            // The count covers everything spawned since the last Place reset it.
            if (_queue.Count == 0) { if (!_quiet) Message(Loc.T("arch_done", _placed)); _quiet = false; }
        }

        /// Pieces raised from a blueprint cost nothing, so tearing them down drops nothing.
        [HarmonyPatch(typeof(Piece), "DropResources")]
        [HarmonyPrefix]
        private static bool NoFreeResources(Piece __instance)
        {
            // Returning false skips the game's DropResources, only for pieces marked with the
            // blueprint key; anything without a valid view drops normally.
            ZNetView zn = __instance != null ? __instance.GetComponent<ZNetView>() : null;
            return zn == null || !zn.IsValid() || !zn.GetZDO().GetBool(BlueprintPieceKey, false);
        }

        // ---------------- levelling ----------------

        private class LevelLot
        {
            /// <summary>
            /// Lot number taken from the pieces.
            /// </summary>
            public int Id;
            public Vector2 Min;
            /// <summary>
            /// Min and Max bound the lot in blueprint space, 1 m margin included.
            /// </summary>
            public Vector2 Max;
            /// <summary>
            /// The flat height the lot is levelled to.
            /// </summary>
            public float H;
            /// <summary>
            /// Used by TargetAt to pick the smallest lot where lots overlap.
            /// </summary>
            public float Area;
        }

        /// <summary>
        /// Filled by Place and read by TargetAt; ResetTerrain empties it.
        /// </summary>
        private static readonly List<LevelLot> _lots = new List<LevelLot>();
        private static readonly Queue<Heightmap> _hmQueue = new Queue<Heightmap>();
        private static Vector3 _lvAt;
        private static Quaternion _lvInv = Quaternion.identity;
        /// <summary>
        /// Largest gap between natural ground and flat target seen while levelling, in metres.
        /// </summary>
        private static float _steep;
        private static float _levelDoneAt = -10f;
        /// <summary>
        /// The reflection lookup runs once, even when it fails.
        /// </summary>
        private static bool _levelSearched;
        private static FieldInfo _fLevel, _fSmooth, _fModified, _fInit;
        private static MethodInfo _mSave;
        /// <summary>
        /// Non-zero only during ResetTerrain, where it makes LevelHeightmap restore natural ground.
        /// </summary>
        private static float _resetRadius;

        /// Terrain is levelled through TerrainComp's private arrays; look them up once.
        private static bool CanLevel()
        {
            if (!_levelSearched)
            {
                _levelSearched = true;
                _fLevel = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
                _fSmooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
                _fModified = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
                _fInit = AccessTools.Field(typeof(TerrainComp), "m_initialized");
                _mSave = AccessTools.Method(typeof(TerrainComp), "Save", new[] { typeof(bool) }, null);
                // _fInit is optional; LevelHeightmap works without it.
                if (_fLevel == null || _fSmooth == null || _fModified == null || _mSave == null)
                    Plugin.Log.LogWarning("TerrainComp internals not found — blueprints are placed without levelling.");
            }
            return _fLevel != null && _fSmooth != null && _fModified != null && _mSave != null;
        }

        private static bool GroundAt(Vector3 w, out float h)
        {
            h = 0f;
            // Casts from 200 m above the point, so ground is found below anything standing there.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(w.x, w.y + 200f, w.z), out h);
        }

        /// The height the terrain should have at a world point: flat on (or just around) a lot, blending
        /// back to the natural height over the ramp. False if no lot is near.
        private static bool TargetAt(Vector3 world, float natural, out float target, out bool flat)
        {
            // Inside or within the pad of a lot, the target is that lot's height. Inside a ramp,
            // lots are averaged by weight, then blended with natural ground by the strongest
            // weight. E.g. one lot at 30 m with natural 26 m at weight 0.5 gives 28 m.
            target = natural;
            flat = false;
            Vector3 local = _lvInv * (world - _lvAt);
            LevelLot inside = null;
            float weightSum = 0f, heightSum = 0f, maxWeight = 0f;
            foreach (LevelLot lot in _lots)
            {
                // Distance from the point to the rectangle on each axis; zero inside it.
                float dx = Mathf.Max(0f, Mathf.Max(lot.Min.x - local.x, local.x - lot.Max.x));
                float dz = Mathf.Max(0f, Mathf.Max(lot.Min.y - local.z, local.z - lot.Max.y));
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                if (dist <= FlatPad)
                {
                    if (inside == null || lot.Area < inside.Area) inside = lot;
                }
                else if (dist < FlatPad + Ramp)
                {
                    // Weight falls smoothly from 1 at the pad edge to 0 at pad plus ramp.
                    float w = 1f - Mathf.SmoothStep(0f, 1f, (dist - FlatPad) / Ramp);
                    weightSum += w;
                    heightSum += w * lot.H;
                    maxWeight = Mathf.Max(maxWeight, w);
                }
            }
            if (inside != null) { target = inside.H; flat = true; return true; }
            // No lot nearby: false, and the caller leaves the cell untouched.
            if (weightSum <= 0f) return false;
            target = Mathf.Lerp(natural, heightSum / weightSum, maxWeight);
            return true;
        }

        /// Undo all levelling within a radius, back to the natural terrain.
        public static void ResetTerrain(Vector3 center, float radius)
        {
            // Runs at once rather than through the queue; the radius is clamped to 2 to 120 m, so
            // 200 becomes 120.
            if (!CanLevel() || ZNetScene.instance == null) return;
            _lots.Clear();
            _lvAt = center;
            _lvInv = Quaternion.identity;
            _resetRadius = Mathf.Clamp(radius, 2f, 120f);
            _steep = 0f;
            var ground = new List<Heightmap>();
            Heightmap.FindHeightmap(center, _resetRadius + 2f, ground);
            foreach (Heightmap hm in ground) if (hm != null && !hm.IsDistantLod) LevelHeightmap(hm);
            // Cleared so later levelling uses lot targets again.
            _resetRadius = 0f;
            Message(Loc.T("arch_terrain_reset", Mathf.RoundToInt(radius)));
        }

        private static void LevelHeightmap(Heightmap hm)
        {
            if (hm == null || !CanLevel()) return;
            try
            {
                TerrainComp comp = hm.GetAndCreateTerrainCompiler();
                if (comp == null) return;
                ZNetView zn = comp.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid()) return;
                // Terrain components not yet initialised are skipped.
                if (_fInit != null && !(bool)_fInit.GetValue(comp)) return;
                // Claims ownership before writing the deltas.
                if (!zn.IsOwner()) zn.ClaimOwnership();
                float[] level = (float[])_fLevel.GetValue(comp);
                float[] smooth = (float[])_fSmooth.GetValue(comp);
                bool[] modified = (bool[])_fModified.GetValue(comp);
                int width = hm.m_width;
                int half = width / 2;
                float scale = hm.m_scale;
                Vector3 origin = hm.transform.position;
                bool changed = false;
                for (int y = 0; y <= width; y++)
                {
                    for (int x = 0; x <= width; x++)
                    {
                        // The grid has width + 1 points per side, stored row by row; the index
                        // check guards against a shorter array.
                        int idx = y * (width + 1) + x;
                        if (idx >= level.Length) continue;
                        // Natural height is the current height without the existing level and
                        // smooth deltas.
                        float natural = hm.GetHeight(x, y) - level[idx] - smooth[idx];
                        // Points are centred on the heightmap origin, e.g. width 64 and scale 1
                        // put x = 0 at 32 m below origin.x.
                        Vector3 world = origin + new Vector3((x - half) * scale, 0f, (y - half) * scale);
                        float target;
                        bool flat;
                        if (_resetRadius > 0f)
                        {
                            if (Utils.DistanceXZ(world, _lvAt) > _resetRadius) continue;
                            target = natural;
                            flat = false;
                        }
                        else if (!TargetAt(world, natural, out target, out flat)) continue;
                        // Measured before clamping, so the steepness warning sees the full gap.
                        if (flat) _steep = Mathf.Max(_steep, Mathf.Abs(target - natural));
                        // The terrain delta is limited to ±8 m.
                        float delta = Mathf.Clamp(target - natural, -8f, 8f);
                        // Skips cells already within 5 mm with no smoothing delta, so an unchanged
                        // heightmap is not saved again.
                        if (Mathf.Abs(delta - level[idx]) < 0.005f && smooth[idx] == 0f) continue;
                        level[idx] = delta;
                        smooth[idx] = 0f;
                        modified[idx] = true;
                        changed = true;
                    }
                }
                if (!changed) return;
                // Saves through reflection, rebuilds the heightmap, then resets grass over three
                // quarters of its size.
                _mSave.Invoke(comp, new object[] { false });
                hm.Poke(1, false);
                if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(origin, width * scale * 0.75f);
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown, so the rest of the queue keeps going.
                Plugin.Log.LogWarning("Terrain levelling failed: " + ex.Message);
            }
        }

        /// Remove trees, logs, rocks and bushes inside the blueprint's box.
        private static void ClearArea(Vector3 at, Quaternion rot, Vector3 min, Vector3 max)
        {
            Quaternion inv = Quaternion.Inverse(rot);
            int cleared = 0;
            var found = new List<GameObject>();
            // Scans every loaded MonoBehaviour and keeps trees, logs, destructibles, rocks and
            // pickables that are not pieces, each only once.
            foreach (MonoBehaviour mb in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (!(mb is TreeBase || mb is TreeLog || mb is Destructible || mb is MineRock || mb is MineRock5 || mb is Pickable)) continue;
                GameObject go = mb.gameObject;
                if (go.GetComponent<Piece>() != null || found.Contains(go)) continue;
                Vector3 local = inv * (go.transform.position - at);
                // Only X and Z bounds are checked, in blueprint space.
                if (local.x < min.x || local.x > max.x || local.z < min.z || local.z > max.z) continue;
                found.Add(go);
            }
            foreach (GameObject go in found)
            {
                ZNetView zn = go.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid()) continue;
                // Takes ownership, then destroys through the network scene; objects without a
                // valid view are left in place.
                zn.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
                cleared++;
            }
            if (cleared > 0) Plugin.Log.LogInfo("Cleared " + cleared + " trees, rocks and bushes under the blueprint.");
        }

        /// Median ground height over a rectangle in blueprint space, sampled on a grid.
        private static float MedianGround(Vector3 at, Quaternion rot, Vector2 min, Vector2 max, float fallback)
        {
            var heights = new List<float>();
            // Samples every 1.5 m with 0.01 of tolerance for float drift; an 8 m lot gives 6
            // samples per axis, 36 in all.
            for (float x = min.x; x <= max.x + 0.01f; x += FlatPad)
                for (float z = min.y; z <= max.y + 0.01f; z += FlatPad)
                {
                    Vector3 w = at + rot * new Vector3(x, 0f, z);
                    float h;
                    if (GroundAt(w, out h)) heights.Add(h);
                }
            if (heights.Count == 0) return fallback;
            heights.Sort();
            // Upper median for even counts.
            return heights[heights.Count / 2];
        }

        // ---------------- capture ----------------

        /// Save every piece within a radius of the player as a new blueprint file.
        public static void Capture(string name, float radius)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (!Rpc.LocalIsAdmin()) { Message(Rpc.AdminDenied()); return; }
            var pieces = new List<Piece>();
            // Gathers every piece within the radius of the player.
            Piece.GetAllPiecesInRadius(player.transform.position, radius, pieces);
            Blueprint bp = new Blueprint();
            bp.Name = name;
            Vector3 origin = player.transform.position;
            foreach (Piece piece in pieces)
            {
                if (piece == null) continue;
                ZNetView zn = piece.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid()) continue;
                BpPiece p = new BpPiece();
                p.Prefab = Utils.GetPrefabName(piece.gameObject);
                // Positions are stored relative to the player; rotations stay in world space.
                p.Pos = piece.transform.position - origin;
                p.Rot = piece.transform.rotation;
                VillageMarker marker = piece.GetComponent<VillageMarker>();
                // Stone markers store "r:" plus the rounded radius, others their role filter,
                // matching what PlaceQueued reads back.
                if (marker != null) p.Data = marker.Kind == "stone" ? "r:" + Mathf.RoundToInt(marker.Radius) : marker.RoleFilter;
                bp.Pieces.Add(p);
            }
            if (bp.Pieces.Count == 0) { Message(Loc.T("arch_capture_none")); return; }
            bp.Normalize();
            string file = name;
            // Characters not allowed in file names become underscores, e.g. "a/b" becomes "a_b".
            foreach (char c in Path.GetInvalidFileNameChars()) file = file.Replace(c, '_');
            string path = Path.Combine(Blueprint.Dir, file + ".vvb");
            bp.Save(path);
            Message(Loc.T("arch_captured", bp.Pieces.Count, path));
        }
    }
}
