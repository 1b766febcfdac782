/*
 * Runs the "vv" console command: Run lowercases the first argument and switches on it. list,
 * journal, roles, architect, place and capture act on the local game without an admin check.
 * remove, removeall, caravan, raid, level, terrainreset, spawn and diag require Rpc.LocalIsAdmin
 * first. level and reload go to the server through Rpc.ToServer. Any unrecognised subcommand is
 * forwarded as a whole to the server as a VV_Admin routed RPC.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace VikingsVillage;

class VillageCommand : ConsoleCommand
{
    public override string Name => "vv";
    public override string Help => "Vikings Village: journal | list | spawn <role> | remove [name] | removeall [radius] | terrainreset [radius] | caravan | raid | level [1-3] | roles | architect | place <blueprint> | capture <name> [radius] | reload | players | rep <player> <n> | give/finish <player> <quest> | flag <player> <flag> | reset <player>";

    /// <summary>
    /// Offered as completion choices. diag is handled in Run but is not listed here.
    /// </summary>
    public override List<string> CommandOptionList() =>
        new() { "journal", "list", "spawn", "remove", "removeall", "terrainreset", "caravan", "raid", "level", "roles", "architect", "place", "capture", "reload", "players", "rep", "give", "finish", "flag", "reset", "help" };

    public override void Run(string[] args)
    {
        // With no arguments the command prints help. Only the subcommand word is lowercased, so
        // names, blueprints and roles passed on to the server keep their case.
        string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "help";
        var c = Console.instance;
        var me = Player.m_localPlayer;
        switch (sub)
        {
            case "list":
                // Local info — available on clients too.
                if (me == null) break;
                // Works on a copy so that filtering and sorting leave Villager.All untouched.
                // Sorting on squared distance gives the same order as true distance without a
                // square root.
                var near = new List<Villager>(Villager.All);
                near.RemoveAll(x => x == null || !x.Ready);
                near.Sort((a, b) => (a.transform.position - me.transform.position).sqrMagnitude.CompareTo((b.transform.position - me.transform.position).sqrMagnitude));
                foreach (var v in near)
                    c.Print($"{v.DisplayName} — {v.Role.Title}, {Mathf.RoundToInt(Vector3.Distance(v.transform.position, me.transform.position))} m{(v.Sleeping ? " (sleeping)" : "")}");
                if (near.Count == 0) c.Print("No villagers loaded near you.");
                break;

            case "remove":   // name or nearest within 10 m
                if (!Rpc.LocalIsAdmin()) { c.Print(Rpc.AdminDenied()); break; }
                if (me == null) break;
                Villager target = null;
                if (args.Length > 1)
                {
                    // The remaining arguments are rejoined so multi-word names work. The match is
                    // a case-insensitive substring, and the nearest match wins: "ann" would match
                    // both "Anna" and "Joann", and the closer one is picked.
                    string wanted = string.Join(" ", args, 1, args.Length - 1);
                    float best = float.MaxValue;
                    foreach (var v in Villager.All)
                    {
                        if (v == null || !v.Ready) continue;
                        if (v.DisplayName.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        float d = (v.transform.position - me.transform.position).sqrMagnitude;
                        if (d < best) { best = d; target = v; }
                    }
                }
                else
                {
                    // 100 is 10 squared, so only a villager strictly closer than 10 m qualifies.
                    // Unlike the name search, this branch does not skip villagers that are not
                    // Ready.
                    float best = 100f;
                    foreach (var v in Villager.All)
                    {
                        if (v == null) continue;
                        float d = (v.transform.position - me.transform.position).sqrMagnitude;
                        if (d < best) { best = d; target = v; }
                    }
                }
                if (target == null) { c.Print(args.Length > 1 ? "No villager with that name is loaded near you (vv list)." : "No villager within 10 m. Use vv remove <name> or vv list."); break; }
                c.Print(Loc.T("adm_removed", Removal.RemoveVillager(target)));
                break;

            case "removeall":
                if (!Rpc.LocalIsAdmin()) { c.Print(Rpc.AdminDenied()); break; }
                if (me == null) break;
                float radius = 50f;
                // A failed parse leaves radius at 0, which the clamp raises to 1 m. "500", for
                // example, becomes 300.
                if (args.Length > 1) float.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out radius);
                radius = Mathf.Clamp(radius, 1f, 300f);
                int removed = 0;
                // Iterates a copy so that Villager.All is not enumerated directly while villagers
                // are being removed.
                foreach (var v in new List<Villager>(Villager.All))
                {
                    if (v == null) continue;
                    if ((v.transform.position - me.transform.position).sqrMagnitude > radius * radius) continue;
                    if (Removal.RemoveVillager(v).Length >= 0) removed++;
                }
                // Home markers within the same radius are removed next, skipping any without a
                // ZDO. The printed total adds villagers and homes together.
                foreach (var h in UnityEngine.Object.FindObjectsByType<VillageMarker>(FindObjectsSortMode.None))
                {
                    if (h == null || h.Kind != "home" || h.Zdo == null) continue;
                    if ((h.transform.position - me.transform.position).sqrMagnitude > radius * radius) continue;
                    Removal.RemoveHome(h);
                    removed++;
                }
                c.Print($"Removed {removed} villagers/homes within {Mathf.RoundToInt(radius)} m.");
                break;

            case "caravan": case "raid":
                if (!Rpc.LocalIsAdmin()) { c.Print(Rpc.AdminDenied()); break; }
                if (me == null) break;
                // One call serves both subcommands, with the raid flag taken from which word was
                // typed.
                c.Print(Caravan.Force(me.transform.position, sub == "raid"));
                break;

            case "level":   // vv level [1-3] — set (or show) the nearest village's level
                if (!Rpc.LocalIsAdmin()) { c.Print(Rpc.AdminDenied()); break; }
                if (me == null) break;
                var stone = VillageMarker.StoneFor(me.transform.position);
                long vkey = VillageLevels.KeyOf(stone);
                if (stone == null || vkey == 0) { c.Print(Loc.T("dev_no_village")); break; }
                // With no level or a non-numeric one, the current level is shown. Math.Max shows a
                // level-0 village with the level-1 title.
                if (args.Length < 2 || !int.TryParse(args[1], out int lvl))
                {
                    c.Print($"{stone.VillageName}: {VillageLevels.Title(Math.Max(1, VillageLevels.LevelOf(stone)))} — vv level <1-3>");
                    break;
                }
                // The level is not range-checked here. The message puts the village name last, so
                // spaces in the name end up at the tail, for example "level <key> 2 <name>".
                Rpc.ToServer("VV_Admin", $"level {vkey} {lvl} {stone.VillageName}");
                break;

            case "terrainreset":   // vv terrainreset [radius=30] — restore the terrain the architect pushed around
                if (!Rpc.LocalIsAdmin()) { c.Print(Rpc.AdminDenied()); break; }
                if (me == null) break;
                float tr = 30f;
                // This radius is not clamped, and a failed parse passes 0.
                if (args.Length > 1) float.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out tr);
                Architect.ResetTerrain(me.transform.position, tr);
                break;

            case "journal":
                JournalUI.Open(JournalUI.Tab.Quests);
                break;

            case "roles":
                foreach (var r in Content.Current.RoleList)
                    c.Print($"{r.Id} — {r.Title}{(r.Shop.Length > 0 ? " (shop)" : "")}{(r.Guard ? " (guard)" : "")}");
                break;

            case "spawn":   // spawn <role>
                if (!Rpc.LocalIsAdmin()) { c.Print(Rpc.AdminDenied()); break; }
                // Defaults to "villager". The id is lowercased before it is looked up in Roles.
                string role = args.Length > 1 ? args[1].ToLowerInvariant() : "villager";
                if (!Content.Current.Roles.ContainsKey(role))
                {
                    c.Print($"Unknown role {role}. Type: vv roles");
                    break;
                }
                // Places a home marker in front of the admin, bound to this role.
                var homePrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Markers.PrefabName("home")) : null;
                var player = Player.m_localPlayer;
                if (homePrefab == null || player == null) break;
                // The marker is placed 2 m in front of the player and turned 180° so that it faces
                // them.
                var go = UnityEngine.Object.Instantiate(homePrefab, player.transform.position + player.transform.forward * 2f,
                    Quaternion.Euler(0, player.transform.eulerAngles.y + 180f, 0));
                var homeMark = go.GetComponent<VillageMarker>();
                var homeZdo = go.GetComponent<ZNetView>().GetZDO();
                homeZdo.Set("vv_mrole", role);
                // The identity seed comes from Random.Range over ints, whose upper bound is
                // exclusive, so it lies in [1, int.MaxValue). The identity and the role are
                // written to the home's ZDO together with vv_rev = 1.
                Identity.Generate(role, UnityEngine.Random.Range(1, int.MaxValue)).Write(homeZdo);
                homeZdo.Set("vv_rev", 1);
                // Credit the admin as the builder.
                var placedPiece = go.GetComponent<Piece>();
                if (placedPiece != null) placedPiece.SetCreator(player.GetPlayerID(), Rpc.LocalPlatformId());
                // The village-stone tip is added only when no stone covers the new home.
                c.Print("Home placed for a new " + Content.Current.Role(role).Title + "."
                    + " Hold a hammer to see markers; press E on the home marker to edit."
                    + (VillageMarker.StoneFor(go.transform.position) == null ? " Tip: place a Village stone (hammer → Village) to name the village." : ""));
                break;

            case "architect":
                Architect.Open();
                break;

            case "place":   // vv place <blueprint name>
                if (args.Length < 2) { c.Print("vv place <blueprint name>"); break; }
                string blueprint = string.Join(" ", args, 1, args.Length - 1);
                if (!Architect.BeginPlace(blueprint)) c.Print($"No blueprint named {blueprint}. See vv architect.");
                break;

            case "capture":   // vv capture <name> [radius]
                // Only args[1] is taken as the name, so the name is a single word. The radius
                // defaults to 12 and is clamped to 1–80, so a failed parse ends up as 1.
                if (args.Length < 2) { c.Print("vv capture <name> [radius=12]"); break; }
                float rad = 12f;
                if (args.Length > 2) float.TryParse(args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out rad);
                Architect.Capture(args[1], Mathf.Clamp(rad, 1f, 80f));
                break;

            case "reload":
                Rpc.ToServer("VV_Reload");
                break;
            case "help":
                c.Print(Help);
                break;
            case "diag":
                if (!Rpc.LocalIsAdmin()) { c.Print(Rpc.AdminDenied()); break; }
                Diag.Run(args, c);
                break;
            default:   // everything else goes to the server as an admin command
                // A server id of 0 is treated as not connected.
                if (ZRoutedRpc.instance == null || Rpc.ServerId() == 0) { c.Print("Not connected to a world."); break; }
                // All arguments are joined, the subcommand word included, so "vv rep Bob 5" sends
                // "rep Bob 5".
                ZRoutedRpc.instance.InvokeRoutedRPC(Rpc.ServerId(), "VV_Admin", string.Join(" ", args));
                break;
        }
    }
}
