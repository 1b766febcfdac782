/*
 * Runs the "vv diag" console subcommands, each of which either writes a text report or acts on the
 * local player. Run picks the subcommand from the second argument. DumpPieces, Check and Npcs fill
 * a StringBuilder and pass it to Write, which saves a .txt under Dir and returns the path that Run
 * prints. The place subcommand searches the loaded blueprints and hands the match to
 * Architect.PlaceDirect; Check reads Architect.LastPlaced, so its counts depend on what Architect
 * recorded there. FindFlat scans world-generator heights rather than loaded terrain, so it can
 * rate land the player has never visited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace VikingsVillage
{
    /// <summary>
    /// Test driver: dumps hard facts (piece geometry/snap points from the materialised ZNetScene prefabs,
    /// placement results, NPC state) to files and drives the local player.
    /// Output: BepInEx/config/VikingsVillage/diag/*.txt.
    /// </summary>
    internal static class Diag
    {
        /// <summary>
        /// Recomputed from BepInEx's config path on every access; Run creates the folder before any
        /// subcommand writes into it.
        /// </summary>
        public static string Dir
        {
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "VikingsVillage"), "diag"); }
        }

        /// <summary>
        /// a[0] is never read; a[1] chooses the subcommand case-insensitively, and a missing or
        /// unknown one prints the usage line. Subcommands that need the local player or more
        /// arguments do nothing when those are absent, and a bad number makes F throw out of Run.
        /// </summary>
        public static void Run(string[] a, Console c)
        {
            Directory.CreateDirectory(Dir);
            // With no subcommand this is empty, which falls through to the usage text in default.
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            switch (sub)
            {
                case "pieces":
                    c.Print(DumpPieces());
                    break;
                case "place":
                    if (Player.m_localPlayer == null || a.Length < 3) break;
                    bool level = true;
                    List<string> words = new List<string>();
                    // Every word after "place" is part of the name except "nolevel", which may
                    // appear anywhere. For example, "place long house nolevel" searches for "long
                    // house" with level false.
                    for (int i = 2; i < a.Length; i++)
                    {
                        if (a[i] == "nolevel") level = false;
                        else words.Add(a[i]);
                    }
                    string query = string.Join(" ", words.ToArray());
                    Buildings.EnsureStarterSet();
                    Blueprint bp = null;
                    foreach (Blueprint cand in Blueprint.LoadAll())
                    {
                        // The first case-insensitive substring match in LoadAll order wins, so a
                        // short query can select an earlier blueprint over a closer match.
                        if (cand.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) { bp = cand; break; }
                    }
                    if (bp == null) { c.Print("No blueprint " + query); break; }
                    Vector3 at = Player.m_localPlayer.transform.position;
                    float gh;
                    // Snaps to the ground height where ZoneSystem can report it; otherwise the
                    // player's own y is kept.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out gh)) at.y = gh;
                    // The origin is lowered by bp.Ground so the blueprint's ground line meets the
                    // surface: with ground at 32 and Ground 0.5, the origin is at y 31.5. The
                    // rotation is always identity, whatever way the player faces.
                    Architect.PlaceDirect(bp, at - Vector3.up * bp.Ground, Quaternion.Euler(0f, 0f, 0f), level);
                    c.Print("Placing " + bp.Name + " (" + bp.Pieces.Count + ") at " + at);
                    break;
                case "check":
                    c.Print(Check(a.Length > 2 ? a[2] : "check"));
                    break;
                case "findflat":
                    if (Player.m_localPlayer == null) break;
                    // The default footprint is 80 m, and the search radius is fixed at 900 m
                    // around the player.
                    float fsize = a.Length > 2 ? F(a[2]) : 80f;
                    Vector3 fhit;
                    float fspread;
                    if (FindFlat(Player.m_localPlayer.transform.position, fsize, 900f, out fhit, out fspread))
                    {
                        // Teleports to 3 m above the chosen ground point.
                        Player.m_localPlayer.TeleportTo(fhit + Vector3.up * 3f, Player.m_localPlayer.transform.rotation, true);
                        // Placeholder {0} is used twice to print the size as size×size.
                        c.Print(string.Format(CI, "Flat meadow {0:0}×{0:0} m at {1} (height spread {2:0.0} m)", fsize, fhit, fspread));
                    }
                    else c.Print("No flat dry land found nearby.");
                    break;
                case "npcs":
                    c.Print(Npcs(a.Length > 2 ? a[2] : "npcs"));
                    break;
                case "time":
                    // A negative value such as -1 turns debug time off; 0 to 1 pins the time of
                    // day. Larger values are clamped, so 1.5 is stored as 1.
                    if (a.Length > 2 && float.TryParse(a[2], NumberStyles.Float, CI, out var t) && EnvMan.instance != null)
                    {
                        EnvMan.instance.m_debugTimeOfDay = t >= 0f;
                        EnvMan.instance.m_debugTime = Mathf.Clamp01(t);
                    }
                    break;
                case "fly":
                    if (Player.m_localPlayer == null) break;
                    // Debug mode, god mode and ghost mode are set on every call. Fly is a toggle,
                    // so it is switched only when it is currently off, which makes repeated "fly"
                    // commands idempotent.
                    Player.m_debugMode = true;
                    Player.m_localPlayer.SetGodMode(true);
                    Player.m_localPlayer.SetGhostMode(true);
                    // Turn fly on only when it is off.
                    if (!Player.m_localPlayer.IsDebugFlying()) Player.m_localPlayer.ToggleDebugFly();
                    break;
                case "tp":
                    if (Player.m_localPlayer == null || a.Length < 5) break;
                    Vector3 tp = new Vector3(F(a[2]), F(a[3]), F(a[4]));
                    // Yaw defaults to the current heading and pitch to level. Only yaw goes into
                    // the teleport rotation.
                    float tyaw = a.Length > 5 ? F(a[5]) : Player.m_localPlayer.transform.eulerAngles.y;
                    float tpitch = a.Length > 6 ? F(a[6]) : 0f;
                    Player.m_localPlayer.TeleportTo(tp, Quaternion.Euler(0f, tyaw, 0f), true);
                    // Applied after the teleport so the camera look fields match the new facing.
                    Look(Player.m_localPlayer, tyaw, tpitch);
                    break;
                case "look":
                    if (Player.m_localPlayer != null && a.Length > 3)
                        Look(Player.m_localPlayer, F(a[2]), F(a[3]));
                    break;
                case "shot":
                    string name = a.Length > 2 ? a[2] : "shot";
                    string path = Path.Combine(Dir, name + ".png");
                    // Unity writes the capture at the end of the frame, so the file appears
                    // shortly after the path is printed.
                    ScreenCapture.CaptureScreenshot(path);
                    c.Print("Screenshot " + path);
                    break;
                default:
                    c.Print("vv diag pieces | place <blueprint> [nolevel] | check [name] | npcs [name] | time <0..1|-1> | fly | tp x y z [yaw pitch] | look yaw pitch | shot <name>");
                    break;
            }
        }

        /// <summary>
        /// Uses the invariant culture so "1.5" parses the same in any locale. Text that is not a
        /// number throws, which aborts the command.
        /// </summary>
        private static float F(string s)
        {
            return float.Parse(s, NumberStyles.Float, CI);
        }

        /// <summary>
        /// Finds a flat meadow: scans a grid around a point for Meadows ground above the waterline,
        /// and picks the point whose surrounding area is most level.
        /// </summary>
        public static bool FindFlat(Vector3 around, float size, float range, out Vector3 best, out float bestSpread)
        {
            // These outputs hold the start point and MaxValue until a candidate passes, which is
            // also what a failed search returns.
            best = around;
            bestSpread = float.MaxValue;
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null || ZoneSystem.instance == null) return false;
            float water = ZoneSystem.instance.m_waterLevel;
            // With size 80, half is 44, so samples run from -44 to 44 in 8 m steps: 12 per axis,
            // 144 per candidate.
            float half = size / 2f + 4f; // a little margin beyond the wall line
            // The 24 m grid over ±900 m gives 76 positions per axis, or 5,776 candidates, each of
            // which must pass the biome test before any heights are sampled.
            for (float x = -range; x <= range; x += 24f)
            {
                for (float z = -range; z <= range; z += 24f)
                {
                    Vector3 p = new Vector3(around.x + x, 0f, around.z + z);
                    // The centre must be Meadows.
                    if (wg.GetBiome(p) != Heightmap.Biome.Meadows) continue;
                    // sample a grid of the footprint's heights
                    float min = float.MaxValue, max = float.MinValue;
                    bool ok = true;
                    // The outer loop stops on ok, and the inner loop breaks, so a single low
                    // sample ends the candidate at once.
                    for (float sx = -half; sx <= half && ok; sx += 8f)
                    {
                        for (float sz = -half; sz <= half; sz += 8f)
                        {
                            float h = wg.GetHeight(p.x + sx, p.z + sz);
                            // Any sample less than 1.5 m above the water level rejects the whole
                            // footprint, which keeps it clear of shore and shallows.
                            if (h < water + 1.5f) { ok = false; break; }
                            min = Mathf.Min(min, h);
                            max = Mathf.Max(max, h);
                        }
                    }
                    if (!ok) continue;
                    // The altitude spread decides flatness.
                    float spread = (max - min) + (Mathf.Abs(x) + Mathf.Abs(z)) * 0.002f; // tiny preference for nearer
                    if (spread < bestSpread)
                    {
                        bestSpread = spread;
                        // The height stored is the generator's height at the candidate's centre,
                        // not the footprint minimum or average.
                        best = new Vector3(p.x, wg.GetHeight(p.x, p.z), p.z);
                    }
                }
            }
            // This is true once any candidate has passed every test, because each passing spread
            // is finite.
            return bestSpread < float.MaxValue;
        }

        /// <summary>
        /// Sets the player's private look fields by name through Harmony's Traverse. Exceptions are
        /// swallowed, so a failure leaves the view unchanged without reporting anything.
        /// </summary>
        private static void Look(Player p, float yaw, float pitch)
        {
            try
            {
                Traverse.Create(p).Field("m_lookYaw").SetValue(Quaternion.Euler(0f, yaw, 0f));
                Traverse.Create(p).Field("m_lookPitch").SetValue(pitch);
            }
            catch { }
        }

        /// <summary>
        /// Overwrites any earlier report with the same name and returns the full path for printing.
        /// </summary>
        private static string Write(string name, StringBuilder sb)
        {
            string p = Path.Combine(Dir, name + ".txt");
            File.WriteAllText(p, sb.ToString());
            return p;
        }

        /// <summary>
        /// Writes one line per probed prefab name: MISSING if it is absent, otherwise its snap
        /// points, merged solid-collider box, and WearNTear material and supports.
        /// </summary>
        private static string DumpPieces()
        {
            StringBuilder sb = new StringBuilder();
            // The structural pieces plus the decorations.
            string[] probe = new string[]
            {
                "wood_floor", "wood_floor_1x1", "woodwall", "wood_wall_half", "wood_wall_quarter", "wood_wall_log",
                "wood_wall_roof", "wood_wall_roof_45", "wood_wall_roof_upsidedown", "wood_wall_roof_45_upsidedown",
                "wood_roof", "wood_roof_45", "wood_roof_top", "wood_roof_top_45", "wood_roof_ocorner", "wood_roof_icorner",
                "wood_beam", "wood_beam_1", "wood_beam_26", "wood_beam_45", "wood_pole", "wood_pole2", "wood_pole_log", "wood_pole_log_4",
                "wood_door", "wood_gate", "wood_stair", "wood_stepladder", "wood_fence", "stake_wall", "piece_sharpstakes",
                "stone_wall_1x1", "stone_wall_2x1", "stone_wall_4x2", "stone_floor_2x2", "stone_pillar", "stone_stair",
                "piece_banner01", "piece_banner02", "piece_walltorch", "piece_groundtorch_wood",
                "hearth", "fire_pit", "bonfire", "piece_bench01", "piece_chair", "piece_chair02", "piece_chair03", "piece_throne01",
                "piece_table", "piece_table_oak", "bed", "piece_bed02", "piece_chest_wood",
                "forge", "piece_workbench", "smelter", "charcoal_kiln", "piece_cauldron", "fermenter",
                "piece_cookingstation", "piece_beehive", "wood_stack", "stone_pile", "rug_deer", "rug_wolf", "rug_fur",
                "piece_maypole", "piece_brazierfloor01", "sign"
            };
            foreach (string name in probe)
            {
                // Without a ZNetScene, every name is reported as MISSING.
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (go == null) { sb.AppendLine(name + ": MISSING"); continue; }
                sb.Append(name).Append(':');
                // Snap points: child objects tagged "snappoint", in the prefab's local space.
                List<string> snaps = new List<string>();
                foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                {
                    // The root is skipped so only child transforms are treated as snap points.
                    if (t == go.transform) continue;
                    if (!t.CompareTag("snappoint")) continue;
                    // Converting to the root's local space makes the coordinates independent of
                    // where the prefab object happens to sit.
                    Vector3 lp = go.transform.InverseTransformPoint(t.position);
                    snaps.Add(string.Format(CI, "({0:0.##},{1:0.##},{2:0.##})", lp.x, lp.y, lp.z));
                }
                sb.Append(" snaps=").Append(snaps.Count).Append(' ').Append(string.Join(" ", snaps.ToArray()));
                // Collider bounds in local space (combined).
                Bounds lb = new Bounds();
                // A default Bounds sits at the origin, so encapsulating into it would wrongly pull
                // the origin in; the first collider's box seeds lb instead.
                bool have = false;
                foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                {
                    // Triggers are skipped because only solid colliders describe the piece's
                    // physical shape.
                    if (col.isTrigger) continue;
                    Bounds b = LocalBounds(go.transform, col);
                    if (!have) { lb = b; have = true; } else lb.Encapsulate(b);
                }
                if (have) sb.AppendFormat(CI, " col=[{0:0.##},{1:0.##},{2:0.##}]..[{3:0.##},{4:0.##},{5:0.##}]",
                    lb.min.x, lb.min.y, lb.min.z, lb.max.x, lb.max.y, lb.max.z);
                WearNTear wnt = go.GetComponent<WearNTear>();
                if (wnt != null) sb.Append(" mat=").Append(wnt.m_materialType).Append(" supports=").Append(wnt.m_supports);
                sb.AppendLine();
            }
            return "Pieces → " + Write("pieces", sb);
        }

        /// <summary>
        /// Bounds of a collider in the root's local space, derived from the collider itself and its transform.
        /// </summary>
        private static Bounds LocalBounds(Transform root, Collider col)
        {
            // Each of the eight box corners is carried through the child transform and into root
            // space. This keeps child rotation and scale, and the result is an axis-aligned box in
            // the root's frame.
            BoxCollider bc = col as BoxCollider;
            if (bc != null)
            {
                Bounds lb = new Bounds(
                    root.InverseTransformPoint(bc.transform.TransformPoint(bc.center)),
                    Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0 to 2 of i pick the sign on x, y and z. For example, i = 5 (binary
                    // 101) gives the corner (+x, -y, +z).
                    Vector3 corner = bc.center + Vector3.Scale(bc.size * 0.5f, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    lb.Encapsulate(root.InverseTransformPoint(bc.transform.TransformPoint(corner)));
                }
                return lb;
            }
            MeshCollider mc = col as MeshCollider;
            // A mesh collider without a mesh falls through to the generic case below.
            if (mc != null && mc.sharedMesh != null)
            {
                Bounds mb = mc.sharedMesh.bounds;
                // Approximate from the mesh's bounds.
                Bounds lb = new Bounds(root.InverseTransformPoint(mc.transform.TransformPoint(mb.center)), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    lb.Encapsulate(root.InverseTransformPoint(mc.transform.TransformPoint(corner)));
                }
                return lb;
            }
            // For other collider types, the world-space size is used unchanged and only the centre
            // is moved into root space, so root rotation or scale is not taken into account.
            return new Bounds(root.InverseTransformPoint(col.bounds.center), col.bounds.size);
        }

        /// <summary>
        /// Tallies Architect.LastPlaced by prefab name, then writes a summary line, per-kind lines
        /// for names with losses or weakness, and one detail line per weak piece.
        /// </summary>
        private static string Check(string name)
        {
            List<KeyValuePair<string, ZDOID>> placed = Architect.LastPlaced;
            StringBuilder sb = new StringBuilder();
            Dictionary<string, int> lost = new Dictionary<string, int>();
            Dictionary<string, int> weak = new Dictionary<string, int>();
            Dictionary<string, int> kind = new Dictionary<string, int>();
            int alive = 0;
            foreach (KeyValuePair<string, ZDOID> p in placed)
            {
                int n;
                // TryGetValue leaves n at 0 for a new key, so the first occurrence stores 1.
                kind.TryGetValue(p.Key, out n); kind[p.Key] = n + 1;
                // An unloaded area keeps its ZDOs; only a real runtime destroy removes the ZDO.
                GameObject go = ZNetScene.instance.FindInstance(p.Value);
                ZDO z = ZDOMan.instance.GetZDO(p.Value);
                // A piece counts as lost only when neither a live object nor a ZDO exists. A ZDO
                // in an unloaded area counts as alive but cannot be checked for weakness.
                if (go == null && z == null)
                {
                    lost.TryGetValue(p.Key, out n); lost[p.Key] = n + 1;
                    continue;
                }
                alive++;
                // Loaded pieces with low support or damage count as weak.
                WearNTear w = go != null ? go.GetComponent<WearNTear>() : null;
                if (w != null)
                {
                    float support = Traverse.Create(w).Field("m_support").GetValue<float>();
                    float hp = w.GetHealthPercentage();
                    // A piece is weak when its health is below 99% or its support value is under
                    // 5.
                    if (hp < 0.99f || support < 5f)
                    {
                        weak.TryGetValue(p.Key, out n); weak[p.Key] = n + 1;
                        sb.AppendFormat(CI, "  weak {0} at {1} support={2:0.#} hp={3:0.00}\n", p.Key, go.transform.position, support, hp);
                    }
                }
            }
            StringBuilder outp = new StringBuilder();
            // Lost is computed as placed minus alive, which matches the count of entries that took
            // the lost branch.
            outp.AppendLine(name + ": placed " + placed.Count + ", alive " + alive + ", lost " + (placed.Count - alive));
            foreach (KeyValuePair<string, int> k in kind)
            {
                int lostCount, weakCount;
                lost.TryGetValue(k.Key, out lostCount); weak.TryGetValue(k.Key, out weakCount);
                // Kinds with nothing lost and nothing weak are left out, so a clean build prints
                // only the summary line.
                if (lostCount > 0 || weakCount > 0) outp.AppendLine("  " + k.Key + ": " + k.Value + " placed, " + lostCount + " lost, " + weakCount + " weak/damaged");
            }
            // Per-piece weak details follow the per-kind summary.
            outp.Append(sb);
            return "Check → " + Write(name, outp);
        }

        /// <summary>
        /// Writes the current phase and day fraction, then one line per villager with its position,
        /// distance from home, ownership, sleep, attachment, emote and AI state.
        /// </summary>
        private static string Npcs(string name)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("phase=" + VillagerAI.PhaseNow() + " dayfrac=" + (EnvMan.instance != null ? EnvMan.instance.GetDayFraction().ToString("0.00", CI) : "?"));
            foreach (Villager v in Villager.All)
            {
                if (v == null) continue;
                ZDO home = v.HomeZdo();
                // -1 marks a villager whose HomeZdo returns null.
                float hd = home != null ? Vector3.Distance(home.GetPosition(), v.transform.position) : -1f;
                sb.AppendFormat(CI, "{0} [{1}] at {2} home={3:0.0}m owner={4} sleep={5} att={6} emote={7} ai: {8}\n",
                    v.DisplayName, v.Id.Role, v.transform.position, hd, v.NView.IsOwner(), v.Sleeping, v.Attached, v.CurrentEmote,
                    v.Brain != null ? v.Brain.DiagState() : "-");
            }
            return "NPCs → " + Write(name, sb);
        }

        /// <summary>
        /// Invariant culture for all parsing and formatting, so decimal points stay '.' in command
        /// input and report files whatever the system locale.
        /// </summary>
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    }
}
