/*
 * Registers hammer pieces once vanilla prefabs are available: one marker per kind, an architect
 * plan and a notice board. Register hooks Create, which unhooks itself and clones existing vanilla
 * prefabs for each piece. Marker clones pass through Prepare, which strips wear, relaxes
 * placement, rescales, moves colliders to a non-solid layer and attaches a VillageMarker holding
 * the kind. IsAdminPiece recognises all three piece types by their prefab name prefix.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace VikingsVillage
{
    /// Hammer pieces for placing village markers, plus the architect plan
    /// and the village notice board.
    internal static class Markers
    {
        /// <summary>
        /// Each entry becomes one hammer piece named by PrefabName, so "home" gives "VV_Mark_home",
        /// and pieces are registered in this order.
        /// </summary>
        public static readonly string[] Kinds =
        {
            "stone", "home", "forge", "wood", "field", "cook", "fish", "stall", "generic",
            "gather", "patrol", "lumber", "quarry", "forage", "hunt", "apiary", "area"
        };

        public static string PrefabName(string kind) => "VV_Mark_" + kind;
        public const string BoardPrefab = "VV_Board";
        public const string ArchitectPrefab = "VV_Architect";

        /// <summary>
        /// Kinds with no case of their own, such as forge, wood, field, cook, fish and generic,
        /// share the orange default.
        /// </summary>
        public static Color Tint(string kind)
        {
            return kind switch
            {
                "stone" => new Color(1f, 0.82f, 0.25f),
                "home" => new Color(0.35f, 0.95f, 0.4f),
                "gather" => new Color(1f, 0.35f, 0.25f),
                "patrol" => new Color(0.35f, 0.6f, 1f),
                "stall" => new Color(1f, 1f, 0.45f),
                "lumber" or "quarry" or "forage" or "hunt" or "apiary" => new Color(0.75f, 0.45f, 1f),
                "area" => new Color(0.3f, 0.95f, 0.9f),
                _ => new Color(1f, 0.6f, 0.2f)
            };
        }

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unhooking first means a second firing of the event cannot register every piece
            // twice.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            // The chosen pole is the base of every marker and also the fallback base for the
            // architect plan and the board.
            var baseName = PrefabManager.Instance.GetPrefab("wood_pole") != null
                ? "wood_pole" : "wood_pole2";

            foreach (var kind in Kinds)
            {
                // Each kind has its own try, so one failing kind is logged and the rest still
                // register.
                try
                {
                    var cfg = new PieceConfig
                    {
                        Name = Loc.T("mark_" + kind),
                        Description = Loc.T("mark_desc_" + kind),
                        PieceTable = "Hammer",
                        Category = Plugin.HammerCategory.Value
                    };

                    var piece = new CustomPiece(PrefabName(kind), baseName, cfg);
                    var go = piece.PiecePrefab;
                    // A clone without a prefab is skipped and never added to the hammer.
                    if (go == null) continue;
                    Prepare(go, kind);
                    PieceManager.Instance.AddPiece(piece);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Village marker {kind} failed: {e}");
                }
            }

            // The architect plan: a plain piece on the player's hammer. Carries no
            // crafting-station or wear component.
            try
            {
                // A workbench copy is preferred so the plan looks like one, but its station and
                // wear parts are removed below.
                var archBase = PrefabManager.Instance.GetPrefab("piece_workbench") != null
                    ? "piece_workbench" : baseName;
                var cfg = new PieceConfig
                {
                    Name = Loc.T("arch_piece"),
                    Description = Loc.T("arch_piece_desc"),
                    PieceTable = "Hammer",
                    Category = Plugin.HammerCategory.Value
                };
                var piece = new CustomPiece(ArchitectPrefab, archBase, cfg);
                var go = piece.PiecePrefab;
                if (go != null)
                {
                    // Components are matched by type name and include inactive children, so nested
                    // station or wear parts are removed too.
                    foreach (var c in go.GetComponentsInChildren<Component>(true))
                        if (c != null && c.GetType().Name is "CraftingStation" or "WearNTear" or "StationExtension")
                            UnityEngine.Object.DestroyImmediate(c);
                    PieceManager.Instance.AddPiece(piece);
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Architect hammer entry failed: " + e); }

            // The notice board - a copy of a sign.
            try
            {
                // Falls back to the marker pole when there is no sign prefab, and the board
                // component is added either way.
                var signBase = PrefabManager.Instance.GetPrefab("sign") != null ? "sign" : baseName;
                var cfg = new PieceConfig
                {
                    Name = Loc.T("board_name"),
                    Description = Loc.T("board_desc"),
                    PieceTable = "Hammer",
                    Category = Plugin.HammerCategory.Value
                };
                var piece = new CustomPiece(BoardPrefab, signBase, cfg);
                var go = piece.PiecePrefab;
                if (go != null)
                {
                    // The sign's own component is replaced by the board.
                    foreach (var c in go.GetComponents<Component>())
                        if (c != null && c.GetType().Name == "Sign")
                            UnityEngine.Object.DestroyImmediate(c);
                    // The board is attached only after the Sign component is gone, so the copy
                    // carries the board's behaviour instead.
                    go.AddComponent<VillageBoard>();
                    PieceManager.Instance.AddPiece(piece);
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Village notice board failed: " + e); }
        }

        private static void Prepare(GameObject go, string kind)
        {
            // Without WearNTear the marker takes no structural damage or support checks.
            var wnt = go.GetComponent<WearNTear>();
            if (wnt != null) UnityEngine.Object.DestroyImmediate(wnt);

            var piece = go.GetComponent<Piece>();
            // These flags let a marker be removed, placed off the ground, used in dungeons and set
            // in water.
            piece.m_canBeRemoved = true;
            piece.m_groundOnly = false;
            piece.m_allowedInDungeons = true;
            piece.m_noInWater = false;

            // Stone markers become 1.8 by 1.4 by 1.8; every other kind becomes 1.1 by 0.9 by 1.1.
            go.transform.localScale = new Vector3(kind == "stone" ? 1.8f : 1.1f,
                kind == "stone" ? 1.4f : 0.9f,
                kind == "stone" ? 1.8f : 1.1f);

            // All colliders go on the piece_nonsolid layer.
            int ns = LayerMask.NameToLayer("piece_nonsolid");
            // When the layer name is not found, NameToLayer returns -1 and the colliders keep
            // their current layers.
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
                if (ns >= 0) col.gameObject.layer = ns;

            var marker = go.AddComponent<VillageMarker>();
            // Kind is the only link from a placed marker back to its entry in Kinds.
            marker.Kind = kind;
        }

        public static bool IsAdminPiece(Piece p)
        {
            if (p == null) return false;
            var n = p.gameObject.name;
            // Ordinal prefix tests also match placed instances whose names carry a suffix after
            // the prefab name.
            return n.StartsWith("VV_Mark_", StringComparison.Ordinal)
                || n.StartsWith(BoardPrefab, StringComparison.Ordinal)
                || n.StartsWith(ArchitectPrefab, StringComparison.Ordinal);
        }
    }
}
