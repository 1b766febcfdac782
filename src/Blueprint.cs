/*
 * Reads and writes village blueprints. LoadAll gathers the supported files in the blueprint
 * folder, and Load and FromText pass their lines to Parse. Parse reads header comments and turns
 * each data line into a BpPiece according to the file extension. Parse ends in Normalize, so a
 * parsed blueprint has positions centred on its footprint, its lowest piece at y 0 and its pieces
 * ordered bottom-up. ToText and Save write the .vvb form, which Parse reads back.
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
    // Village blueprints: text files listing prefabs with positions and rotations.
    //
    // Three readable formats sit in <conf>/VikingsVillage/blueprints:
    //   .vvb         prefab;x;y;z;qx;qy;qz;qw[;data][;lot]
    //                data = the role id on a village marker
    //   .blueprint   prefab;(ignored);x;y;z;qx;qy;qz;qw
    //   .vbuild      prefab qx qy qz qw x y z
    // Comment lines start with "#": "# name:", "# ground:" (vertical datum in metres),
    // "# description:". A "#pieces" line starts a block of pieces; "#snappoints" and
    // "#terrain" blocks are skipped. Positions are metres relative to the centre of the
    // footprint, y = height above the lowest piece.
    internal class BpPiece
    {
        public string Prefab;
        public Vector3 Pos;
        public Quaternion Rot = Quaternion.identity;
        public string Data = "";
        /// <summary>
        /// Written only when non-zero, as the tenth .vvb field.
        /// </summary>
        public int Lot;
    }

    internal class Blueprint
    {
        public string Name = "";
        public string File = "";
        public string Description = "";
        public readonly List<BpPiece> Pieces = new List<BpPiece>();
        /// <summary>
        /// Set by CountMissing; stays 0 until that runs.
        /// </summary>
        public int Missing;
        /// <summary>
        /// Extent of the piece positions, set by Normalize.
        /// </summary>
        public Vector3 Size;
        /// <summary>
        /// The "# ground:" header value plus the height shift Normalize applies.
        /// </summary>
        public float Ground;

        public static string Dir { get { return Path.Combine(Path.Combine(Paths.ConfigPath, "VikingsVillage"), "blueprints"); } }

        public static List<Blueprint> LoadAll()
        {
            List<Blueprint> list = new List<Blueprint>();
            try
            {
                // Creates the folder when absent so GetFiles doesn't throw on first run.
                Directory.CreateDirectory(Dir);
                List<string> files = new List<string>();
                foreach (string pattern in new[] { "*.vvb", "*.blueprint", "*.vbuild" })
                    files.AddRange(Directory.GetFiles(Dir, pattern, SearchOption.TopDirectoryOnly));
                // Sorting by full path, ignoring case, makes the load order independent of the
                // file system and of the pattern order.
                files.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string f in files)
                {
                    // A file that yields no pieces or fails to parse (F throws on a bad number) is
                    // skipped with a warning while the others still load.
                    try { Blueprint b = Load(f); if (b != null && b.Pieces.Count > 0) list.Add(b); }
                    catch (Exception e) { Plugin.Log.LogWarning("Blueprint " + Path.GetFileName(f) + ": " + e.Message); }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Blueprints: " + e.Message); }
            return list;
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same under any locale; text that isn't a number
        /// throws.
        /// </summary>
        static float F(string s) { return float.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture); }

        public static Blueprint Load(string path)
        {
            return Parse(System.IO.File.ReadAllLines(path), Path.GetExtension(path).ToLowerInvariant(), Path.GetFileNameWithoutExtension(path), path);
        }

        // Pasted text in the .vvb format.
        public static Blueprint FromText(string text)
        {
            // Splits on '\n' only; the Trim in Parse drops a trailing '\r'. Unlike LoadAll,
            // nothing here catches a parse exception.
            return Parse((text ?? "").Split('\n'), ".vvb", "blueprint", "");
        }

        static Blueprint Parse(string[] lines, string ext, string name, string path)
        {
            Blueprint b = new Blueprint();
            b.File = path;
            b.Name = name;
            // For .blueprint files, lines are ignored until a "#pieces" header; the other formats
            // take pieces from the first line.
            bool usePieces = ext != ".blueprint";
            foreach (string ln in lines)
            {
                string s = ln.Trim();
                if (s.Length == 0) continue;
                if (s.StartsWith("#"))
                {
                    string low = s.ToLowerInvariant();
                    // Both "#name:" and "# name:" are accepted; quotes are stripped only from the
                    // no-space "#description:" form, and ground is read only from "# ground:".
                    if (low.StartsWith("#name:")) b.Name = s.Substring(6).Trim();
                    else if (low.StartsWith("#description:")) b.Description = s.Substring(13).Trim().Trim('"');
                    else if (low.StartsWith("# name:")) b.Name = s.Substring(7).Trim();
                    else if (low.StartsWith("# description:")) b.Description = s.Substring(14).Trim();
                    else if (low.StartsWith("# ground:")) float.TryParse(s.Substring(9).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out b.Ground);
                    else if (low.StartsWith("#pieces")) usePieces = true;
                    else if (low.StartsWith("#snappoints") || low.StartsWith("#terrain")) usePieces = false;
                    continue;
                }
                if (!usePieces) continue;
                BpPiece p = new BpPiece();
                if (ext == ".vbuild")
                {
                    string[] t = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Lines with too few fields are skipped silently, while a non-numeric field
                    // still throws.
                    if (t.Length < 8) continue;
                    p.Prefab = t[0];
                    // In .vbuild the rotation comes before the position.
                    p.Rot = new Quaternion(F(t[1]), F(t[2]), F(t[3]), F(t[4]));
                    p.Pos = new Vector3(F(t[5]), F(t[6]), F(t[7]));
                }
                else if (ext == ".blueprint")
                {
                    string[] t = s.Split(';');
                    if (t.Length < 9) continue;
                    p.Prefab = t[0];
                    // In .blueprint the second field is ignored.
                    p.Pos = new Vector3(F(t[2]), F(t[3]), F(t[4]));
                    p.Rot = new Quaternion(F(t[5]), F(t[6]), F(t[7]), F(t[8]));
                }
                else
                {
                    string[] t = s.Split(';');
                    if (t.Length < 8) continue;
                    p.Prefab = t[0];
                    p.Pos = new Vector3(F(t[1]), F(t[2]), F(t[3]));
                    p.Rot = new Quaternion(F(t[4]), F(t[5]), F(t[6]), F(t[7]));
                    if (t.Length > 8) p.Data = t[8].Trim();
                    // An unparsable lot leaves Lot at 0.
                    if (t.Length > 9) int.TryParse(t[9].Trim(), out p.Lot);
                }
                b.Pieces.Add(p);
            }
            b.Normalize();
            return b;
        }

        // Centre the footprint on the placement point, put the lowest piece at zero height,
        // add that shift to Ground and sort the pieces from the bottom up.
        public void Normalize()
        {
            // With no pieces, Size and Ground keep their values.
            if (Pieces.Count == 0) return;
            Vector3 lo = Pieces[0].Pos, hi = Pieces[0].Pos;
            foreach (BpPiece p in Pieces) { lo = Vector3.Min(lo, p.Pos); hi = Vector3.Max(hi, p.Pos); }
            // Example: x from 2 to 10, y from 5 to 8 and z from 0 to 4 give d = (6, 5, 2) and Size
            // = (8, 3, 4), with pieces then spanning x -4..4, y 0..3, z -2..2; a header ground of
            // 1.5 becomes -3.5.
            Vector3 d = new Vector3((lo.x + hi.x) / 2f, lo.y, (lo.z + hi.z) / 2f);
            // On a second call lo.y is already 0, so Ground and positions stay unchanged.
            Ground += -lo.y;
            foreach (BpPiece p in Pieces) p.Pos -= d;
            Size = hi - lo;
            Pieces.Sort((a, c) => a.Pos.y.CompareTo(c.Pos.y));
        }

        public void CountMissing()
        {
            Missing = 0;
            // Without a scene no prefab can be checked, so Missing stays 0.
            if (ZNetScene.instance == null) return;
            foreach (BpPiece p in Pieces)
                if (ZNetScene.instance.GetPrefab(p.Prefab) == null) Missing++;
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, ToText());
            File = path;
        }

        // Export the village as a blueprint file (relative positions, so it can be raised
        // anywhere).
        public string ToText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# name: " + Name);
            if (Description.Length > 0) sb.AppendLine("# description: " + Description);
            // A near-zero ground is left out, and Parse then reads it as 0.
            if (Mathf.Abs(Ground) > 0.001f) sb.AppendLine("# ground: " + Ground.ToString("0.###", CultureInfo.InvariantCulture));
            sb.AppendLine("# Vikings Village blueprint: prefab;x;y;z;qx;qy;qz;qw[;role for village markers] (metres, relative to the base centre)");
            // Positions are written with three decimals and rotations with five, in invariant
            // culture. With a non-zero Lot the data field is written even when empty to keep the
            // lot tenth: Data "" and Lot 2 end in ";;2", which Parse reads back as Data "" and Lot
            // 2.
            foreach (BpPiece p in Pieces)
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0};{1:0.###};{2:0.###};{3:0.###};{4:0.#####};{5:0.#####};{6:0.#####};{7:0.#####}",
                    p.Prefab, p.Pos.x, p.Pos.y, p.Pos.z, p.Rot.x, p.Rot.y, p.Rot.z, p.Rot.w) + (p.Lot != 0 ? ";" + (p.Data ?? "") + ";" + p.Lot : string.IsNullOrEmpty(p.Data) ? "" : ";" + p.Data));
            return sb.ToString();
        }
    }
}
