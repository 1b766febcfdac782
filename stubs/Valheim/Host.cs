// Stand-in for the game's own start and main loop (Valheim and Unity are not available here): written from this project's
// calls. It boots the world the way a player starts a listen server (or a dedicated server), runs frames, and turns text
// lines into a player's hands and eyes (the README lists them): typed console lines, keys, clicks, and a printed screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Host
{
    const float Step = 0.05f;
    static GameObject s_world, s_db, s_screens, s_camera;
    static bool s_running;
    static readonly HashSet<object> s_shown = new HashSet<object>();
    static float s_bannerAt = -1f;

    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    // ---- start and end ----
    public static void Boot(string root, bool dedicated, bool guest)
    {
        Quit();
        Engine.Reset();
        // Unity's Debug class has no Sink member; here every log line goes to standard output,
        // tagged with its log type.
        Debug.Sink = (type, text) => Print(type == LogType.Log ? "[Info: Unity] " + text : "[" + type + ": Unity] " + text);
        Splatform.PlatformManager.DistributionPlatform = new Splatform.Platform();
        Player.m_debugMode = false;
        s_shown.Clear();
        s_bannerAt = -1f;

        root = Path.GetFullPath(root);
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "plugins"));
        string admins = Path.Combine(root, "adminlist.txt");
        if (!File.Exists(admins)) File.WriteAllText(admins, "// List admin players ID  ONE per line\n");
        BepInEx.Paths.SetRoot(root);
        ZNet.Root = root;
        ZNet.Dedicated = dedicated;
        ZNet.Guest = guest;
        GUIManager.Headless = dedicated;

        // BepInEx comes first: the plug-ins wake before the game's scene exists.
        Chainloader.LoadPlugins(BepInEx.Paths.PluginPath);
        // The main menu: the plug-ins' Update runs for two seconds (their first polls) before a world is joined.
        for (int i = 0; i < 120; i++) Engine.Frame(1f / 60f);

        // The game's scene: the network and world objects, with every prefab, then the items.
        var prefabHolder = new GameObject("Prefabs");
        prefabHolder.SetActive(false);
        List<GameObject> prefabs = VanillaPrefabs.Create(prefabHolder.transform);
        s_world = new GameObject("_NetSceneRoot");
        s_world.SetActive(false);
        s_world.AddComponent<ZNet>();
        ZNetScene scene = s_world.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(prefabs);
        s_world.AddComponent<ZoneSystem>();
        s_world.AddComponent<EnvMan>();
        s_world.AddComponent<Game>();
        s_db = new GameObject("_GameMain");
        s_db.SetActive(false);
        ObjectDB db = s_db.AddComponent<ObjectDB>();
        db.m_items.AddRange(prefabs.Where(p => p.GetComponent<ItemDrop>() != null));
        s_world.SetActive(true);
        s_db.SetActive(true);

        // The screens: a dedicated server has only its console.
        s_screens = new GameObject("GUI");
        s_screens.AddComponent<Console>();
        if (!dedicated)
        {
            foreach (Type t in new[] { typeof(MessageHud), typeof(Chat), typeof(Minimap), typeof(InventoryGui), typeof(StoreGui), typeof(TextInput), typeof(Menu), typeof(Hud), typeof(ClutterSystem) })
                s_screens.AddComponent(t);
            new GameObject("EventSystem").AddComponent<EventSystem>();
            s_camera = new GameObject("Main Camera") { tag = "MainCamera" };
            s_camera.AddComponent<Camera>();
        }
        s_running = true;
        Frame(Step);   // Start: the scene creates the saved objects, Game.Start registers its calls

        if (!dedicated) SpawnPlayer();
        for (int i = 0; i < 5; i++) Frame(Step);
        Player me = Player.m_localPlayer;
        Print("[Host] " + (dedicated ? "dedicated server" : "listen server") + " \"" + ZNet.WorldName + "\" in " + root +
              (me != null ? ", player " + me.GetPlayerName() + (ZNet.instance.LocalPlayerIsAdminOrHost() ? " (admin)" : " (not admin)") : ", no local player"));
    }

    static void SpawnPlayer()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        if (prefab == null) { Print("[Error: Host] no Player prefab"); return; }
        Vector3 pos = new Vector3(0f, 0f, 0f);
        pos.y = ZoneSystem.instance.GetGroundHeight(pos);
        Player p = Object.Instantiate(prefab, pos, Quaternion.identity).GetComponent<Player>();
        Splatform.User user = Splatform.PlatformManager.DistributionPlatform.LocalUser;
        p.SetLocalPlayer();
        p.SetPlayerID(0x10000000L + (user.PlatformUserID.ToString().GetStableHashCode() & 0x7fffffffL), user.DisplayName);
        CharacterFile(p, false);
    }

    // The character file, as the game keeps its player profile: the inventory and the player's unique keys.
    static void CharacterFile(Player p, bool save)
    {
        string file = Path.Combine(ZNet.Root, "characters", p.GetPlayerName() + ".fch");
        if (save)
        {
            var pkg = new ZPackage();
            p.GetInventory().Save(pkg);
            pkg.Write(p.m_uniqueKeys.Count);
            foreach (string k in p.m_uniqueKeys) pkg.Write(k);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, pkg.GetArray());
            return;
        }
        if (!File.Exists(file)) return;
        var load = new ZPackage(File.ReadAllBytes(file));
        p.GetInventory().Load(load);
        for (int n = load.ReadInt(); n > 0; n--) p.AddUniqueKey(load.ReadString());
    }

    // Logout, then the world closes (ZNet.OnDestroy saves it), then everything else goes.
    public static void Quit()
    {
        if (!s_running) return;
        s_running = false;
        // The player leaves: an open chest is closed, so it is not saved as in use.
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        if (Player.m_localPlayer != null) CharacterFile(Player.m_localPlayer, true);
        if (Player.m_localPlayer != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
        Engine.Frame(Step);
        Object.DestroyImmediate(s_world);
        Print("[Host] world \"" + ZNet.WorldName + "\" saved");
        Engine.Reset();
        // The game's language ends with the run too: texts read before the next boot are English.
        Localization.instance.SetLanguage("English");
        s_world = s_db = s_screens = s_camera = null;
    }

    // ---- one line of input; false ends the run ----
    public static bool Line(string line)
    {
        line = (line ?? "").Trim();
        if (line.Length == 0 || line.StartsWith("#")) return true;
        if (!s_running) return false;
        try
        {
            if (!line.StartsWith("/"))
            {
                if (Console.instance != null) Console.instance.TryRunCommand(line);
                Frame(Step);
                return true;
            }
            Print("> " + line);
            int cut = line.IndexOf(' ');
            string cmd = (cut < 0 ? line : line.Substring(0, cut)).ToLowerInvariant(), arg = cut < 0 ? "" : line.Substring(cut + 1).Trim();
            switch (cmd)
            {
                case "/quit": return false;
                case "/wait": Wait(ParseFloat(arg, 1f)); break;
                case "/look": Look(arg); break;
                case "/key": Key(arg); break;
                case "/click": Click(arg); break;
                case "/type": TypeText(arg); break;
                case "/build": Build(arg); break;
                case "/kill": Kill(arg); break;
                case "/screen": Screen(); break;
                case "/inv": Inv(); break;
                case "/set": Set(arg); break;
                case "/lang": Lang(arg); break;
                default: Print("Unknown host command " + cmd + " (/wait /look /key /click /type /build /kill /screen /inv /set /lang /quit)"); break;
            }
        }
        catch (Exception e) { Print("[Error: Host] " + line + ": " + e); }
        return true;
    }

    // ---- frames ----
    static void Frame(float dt)
    {
        Player me = Player.m_localPlayer;
        if (s_camera != null && me != null)
        {
            s_camera.transform.position = me.transform.position + Vector3.up * 2f - me.transform.forward * 3f;
            s_camera.transform.rotation = me.transform.rotation * Quaternion.Euler(me.LookPitch, 0f, 0f);
        }
        Engine.Frame(dt);
        ReportNew();
    }

    static void Wait(float seconds)
    {
        for (float t = 0f; t < seconds - 0.0001f; t += Step) Frame(Mathf.Min(Step, seconds - t));
    }

    // New messages, banners and speech bubbles as they appear.
    static void ReportNew()
    {
        MessageHud hud = MessageHud.instance;
        if (hud != null)
        {
            if (hud.m_biomeFoundText.Length > 0 && hud.m_biomeFoundTime != s_bannerAt) { s_bannerAt = hud.m_biomeFoundTime; Print("[banner] " + Plain(hud.m_biomeFoundText)); }
            foreach (MessageHud.Message m in hud.m_messages)
                if (s_shown.Add(m)) Print("[" + m.m_type + "] " + Plain(m.m_text) + (m.m_amount > 1 ? " x" + m.m_amount : ""));
        }
        if (Chat.instance != null)
            foreach (Chat.NpcText t in Chat.instance.m_npcTexts)
                if (s_shown.Add(t)) Print("[" + NameOf(t.m_gameObject) + " says] " + Plain(t.m_text));
        if (s_shown.Count > 500)
            s_shown.RemoveWhere(o => !(hud != null && hud.m_messages.Contains(o as MessageHud.Message)) && !(Chat.instance != null && Chat.instance.m_npcTexts.Contains(o as Chat.NpcText)));
    }

    // ---- the hands ----
    static Player Me()
    {
        Player p = Player.m_localPlayer;
        if (p == null) Print("No local player" + (ZNet.Dedicated ? " on a dedicated server." : "."));
        return p;
    }

    static void Look(string what)
    {
        Player me = Me();
        if (me == null) return;
        Component best = null;
        float bestD = float.MaxValue;
        int bestDepth = int.MaxValue;
        foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.InstanceID))
        {
            if (!(mb is Hoverable h) || mb.transform.root == me.transform.root) continue;
            string name = Plain(SafeHoverName(h));
            if (name.IndexOf(what, StringComparison.OrdinalIgnoreCase) < 0 &&
                Utils.GetPrefabName(mb.transform.root.gameObject).IndexOf(what, StringComparison.OrdinalIgnoreCase) < 0) continue;
            float d = Mathf.Round(Vector3.Distance(me.transform.position, mb.transform.position) * 100f) / 100f;
            int depth = 0;
            for (Transform t = mb.transform; t.parent != null; t = t.parent) depth++;
            if (d < bestD || (d == bestD && depth < bestDepth)) { best = mb; bestD = d; bestDepth = depth; }
        }
        if (best == null) { Print("Nothing called \"" + what + "\" in sight."); return; }
        Vector3 to = best.transform.position - me.transform.position;
        to.y = 0f;
        if (to.sqrMagnitude > 0.0001f) me.transform.rotation = me.m_lookYaw = Quaternion.LookRotation(to);
        me.SetHovering(best.gameObject);
        Print("You look at " + Plain(SafeHoverName((Hoverable)best)) + " (" + bestD.ToString("0.0", IC) + " m): " + HoverText(best.gameObject));
        Frame(Step);
    }

    static string SafeHoverName(Hoverable h)
    {
        try { return h.GetHoverName() ?? ""; } catch { return ""; }
    }

    static string HoverText(GameObject go)
    {
        if (go == null) return "";
        Hoverable h = go.GetComponent<Hoverable>() ?? go.GetComponentInParent<Hoverable>();
        if (h == null) return "";
        string text;
        try { text = h.GetHoverText() ?? ""; } catch (Exception e) { text = "(hover text failed: " + e.Message + ")"; }
        return Plain(text).Replace("\n", " | ");
    }

    static readonly Dictionary<string, KeyCode> s_keyNames = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase)
    {
        { "Enter", KeyCode.Return }, { "Esc", KeyCode.Escape }, { "Alt", KeyCode.LeftAlt }, { "Ctrl", KeyCode.LeftControl },
        { "Control", KeyCode.LeftControl }, { "Shift", KeyCode.LeftShift }
    };

    static KeyCode ParseKey(string name)
    {
        if (s_keyNames.TryGetValue(name, out KeyCode k)) return k;
        if (name.Length == 1 && char.IsDigit(name[0])) return KeyCode.Alpha0 + (name[0] - '0');
        return Enum.TryParse(name, true, out k) && !int.TryParse(name, out _) ? k : KeyCode.None;
    }

    static void Key(string spec)
    {
        // The mouse wheel turns one notch for one frame.
        if (spec == "WheelUp" || spec == "WheelDown") { Input.SetScroll(spec == "WheelUp" ? 0.1f : -0.1f); Frame(Step); Frame(Step); return; }
        string[] parts = spec.Split('+').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        KeyCode key = parts.Length > 0 ? ParseKey(parts[parts.Length - 1]) : KeyCode.None;
        if (key == KeyCode.None) { Print("Unknown key \"" + spec + "\"."); return; }
        var mods = new List<KeyCode>();
        for (int i = 0; i < parts.Length - 1; i++)
        {
            KeyCode m = ParseKey(parts[i]);
            if (m == KeyCode.None) { Print("Unknown key \"" + parts[i] + "\"."); return; }
            mods.Add(m);
        }
        // Unity's Input can only be read and has no Hold, Press or SetScroll; here the keys are
        // set through these calls before the frame that is meant to see them.
        foreach (KeyCode m in mods) Input.Hold(m, true);
        Input.Press(key);
        Frame(Step);
        foreach (KeyCode m in mods) Input.Hold(m, false);
        Frame(Step);
        Frame(Step);
    }

    static void Click(string label)
    {
        Selectable best = null;
        foreach (Selectable s in VisibleControls().Where(s => s is Button || s is Toggle))
        {
            string l = Label(s);
            if (l.Equals(label, StringComparison.OrdinalIgnoreCase)) { best = s; break; }
            if (best == null && l.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0) best = s;
        }
        if (best == null) { Print("No button \"" + label + "\" on the screen."); return; }
        Print("You click [" + Label(best) + "]");
        best.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        Frame(Step);
        Frame(Step);
    }

    // Into the focused field, else the first one on the screen; the field is cleared first.
    static void TypeText(string text)
    {
        List<InputField> fields = VisibleControls().OfType<InputField>().ToList();
        InputField field = fields.FirstOrDefault(f => f.isFocused) ?? fields.FirstOrDefault();
        if (field == null) { Print("No text field on the screen."); return; }
        if (!field.isFocused) field.ActivateInputField();
        field.text = "";
        // In Unity, Input.inputString is read-only; here it is assigned before the frame, so the
        // field can take the text during that frame.
        Input.inputString = text;
        Frame(Step);
        Print("You type \"" + text + "\"" + (field.text != text ? " (the field shows \"" + field.text + "\")" : ""));
    }

    static void Build(string name)
    {
        Player me = Me();
        if (me == null) return;
        GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
        PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        if (table == null) { Print("There is no hammer piece table."); return; }
        GameObject prefab = table.m_pieces.FirstOrDefault(p => p != null && p.name == name)
                            ?? table.m_pieces.FirstOrDefault(p => p != null && p.name.Equals(name, StringComparison.OrdinalIgnoreCase));
        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (piece == null) { Print("The hammer has no piece \"" + name + "\"."); return; }
        int before = Piece.s_allPieces.Count;
        me.UpdatePlacementGhost(piece);
        bool ok = me.TryPlacePiece(piece);
        Piece placed = ok ? Piece.s_allPieces.Skip(before).LastOrDefault(p => p != null && Utils.GetPrefabName(p.gameObject) == prefab.name) : null;
        me.UpdatePlacementGhost(null);
        Frame(Step);
        if (ok) Print("You build " + Plain(ObjectKit.Localize(piece.m_name)) + (placed != null ? " at " + Pos(placed.transform.position) : "") + ".");
        else Print("You cannot build " + Plain(ObjectKit.Localize(piece.m_name)) + " here.");
    }

    static void Kill(string name)
    {
        Player me = Me();
        if (me == null) return;
        GameObject prefab = FindPrefab(name);
        if (prefab == null || prefab.GetComponent<Character>() == null) { Print("No creature prefab \"" + name + "\"."); return; }
        // One already within 30 m (a raider, say) is the one killed; otherwise one is spawned in front of the player.
        Character c = Character.GetAllCharacters().Where(x => x != null && !x.IsDead() && Utils.GetPrefabName(x.gameObject) == prefab.name
                                                             && Vector3.Distance(x.transform.position, me.transform.position) < 30f)
                                                  .OrderBy(x => Vector3.Distance(x.transform.position, me.transform.position)).FirstOrDefault();
        if (c == null)
        {
            Vector3 pos = me.transform.position + me.transform.forward * 3f;
            pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            c = Object.Instantiate(prefab, pos, Quaternion.LookRotation(-me.transform.forward)).GetComponent<Character>();
            Frame(Step);
        }
        string what = Plain(c.GetHoverName());
        var hit = new HitData { m_point = c.GetCenterPoint(), m_dir = me.transform.forward, m_hitType = HitData.HitType.PlayerHit };
        hit.m_damage.m_damage = c.GetMaxHealth() * 10f + 1000f;
        hit.SetAttacker(me);
        c.Damage(hit);
        Frame(Step);
        Frame(Step);
        if (c == null || c.IsDead()) Print("You kill " + what + ".");
        else Print(what + " is still standing (health " + c.GetHealth().ToString("0", IC) + ").");
    }

    static void Set(string arg)
    {
        int cut = arg.IndexOf(' ');
        string key = cut < 0 ? arg : arg.Substring(0, cut), value = cut < 0 ? "" : arg.Substring(cut + 1).Trim();
        foreach (var info in Chainloader.PluginInfos.Values)
        {
            if (info.Instance == null) continue;
            foreach (ConfigEntryBase e in info.Instance.Config.Entries)
            {
                if (!e.Definition.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && !e.Definition.ToString().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
                e.SetSerializedValue(value);
                Print("Setting " + e.Definition + " = " + e.GetSerializedValue());
                Frame(Step);
                return;
            }
        }
        Print("No setting \"" + key + "\".");
    }

    // The plug-in notices the game's language when it next polls it (every 120 frames).
    static void Lang(string name)
    {
        Localization.instance.SetLanguage(name);
        Print("Game language: " + name);
        do Frame(1f / 60f); while (Time.frameCount % 120 != 0);
    }

    // ---- the eyes ----
    static void Inv()
    {
        Player me = Me();
        if (me == null) return;
        List<ItemDrop.ItemData> items = me.GetInventory().GetAllItems();
        Print("Inventory: " + (items.Count == 0 ? "empty" : string.Join(", ", items.Select(i =>
            Plain(ObjectKit.Localize(i.m_shared.m_name)) + (i.m_stack > 1 ? " x" + i.m_stack : "") + (i.m_quality > 1 ? " q" + i.m_quality : "") + (i.m_equipped ? " (equipped)" : "")))));
    }

    static void Screen()
    {
        var sb = new StringBuilder();
        Player me = Player.m_localPlayer;
        string state = "== Screen: ";
        if (EnvMan.instance != null)
        {
            float f = EnvMan.instance.GetDayFraction();
            state += "day " + EnvMan.instance.GetDay() + ", " + ((int)(f * 24f)).ToString("00") + ":" + ((int)(f * 1440f) % 60).ToString("00") + ", " + EnvMan.instance.GetCurrentEnvironment().m_name;
        }
        if (me != null) state += " | " + me.GetPlayerName() + " at " + Pos(me.transform.position) + ", health " + me.GetHealth().ToString("0", IC) + "/" + me.GetMaxHealth().ToString("0", IC);
        else state += " | no local player";
        sb.AppendLine(state);
        if (GUIManager.IsHeadless()) sb.AppendLine("(headless: nothing is drawn)");
        int windows = 0;
        var roots = new List<Transform>();
        if (s_screens != null) foreach (Transform t in s_screens.transform) roots.Add(t);
        foreach (Canvas c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.InstanceID))
            if (c.isActiveAndEnabled && c.isRootCanvas && c.renderMode != RenderMode.WorldSpace)
                foreach (Transform t in c.transform) roots.Add(t);
        foreach (Transform t in roots)
        {
            if (!t.gameObject.activeInHierarchy) continue;
            var lines = new List<string>();
            var row = new StringBuilder();
            Walk(t.gameObject, lines, row);
            if (row.Length > 0) lines.Add(row.ToString());
            if (lines.Count == 0) continue;
            windows++;
            sb.AppendLine("-- " + t.name);
            foreach (string l in lines) sb.AppendLine("  " + l);
        }
        if (Minimap.IsOpen()) sb.AppendLine("-- the large map is open");
        if (Console.IsVisible()) sb.AppendLine("-- the console is open");
        if (windows == 0 && !GUIManager.IsHeadless()) sb.AppendLine("(no window open)");
        GameObject hover = me != null ? me.GetHoveringObject() : null;
        if (hover != null) sb.AppendLine("Hover: " + HoverText(hover));
        if (MessageHud.instance != null)
            foreach (string m in MessageHud.instance.GetShown()) sb.AppendLine("Message: " + Plain(m));
        if (Chat.instance != null)
            foreach (Chat.NpcText t in Chat.instance.m_npcTexts) sb.AppendLine("Bubble: " + NameOf(t.m_gameObject) + ": " + Plain(t.m_text));
        // Texts floating in the world over someone's head (quest markers).
        foreach (TextMesh tm in Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.InstanceID))
            if (tm.gameObject.activeInHierarchy && tm.transform.parent != null && tm.text.Trim().Length > 0)
                sb.AppendLine("Above " + NameOf(tm.transform.parent.gameObject) + ": " + Plain(tm.text).Replace("\n", " "));
        if (Minimap.instance != null && Minimap.instance.m_pins.Count > 0)
            sb.AppendLine("Pins: " + string.Join("; ", Minimap.instance.m_pins.Select(p => Plain(ObjectKit.Localize(p.m_name)) + " (" + p.m_type + ") at " + ((int)p.m_pos.x) + "," + ((int)p.m_pos.z))));
        Print(sb.ToString().TrimEnd());
    }

    // Texts on their own lines; neighbouring buttons and fields share one row.
    static void Walk(GameObject go, List<string> lines, StringBuilder row)
    {
        if (!go.activeInHierarchy) return;
        Selectable sel = go.GetComponent<Selectable>();
        if (sel != null && sel.enabled)
        {
            string token = sel is InputField f ? "<" + (f.text.Length > 0 ? f.text : "type: " + Placeholder(f)) + (f.isFocused ? "|" : "") + ">"
                : sel is Toggle tg ? (tg.isOn ? "[x] " : "[ ] ") + Label(sel)
                : sel is Button ? "[" + Label(sel) + "]" : null;
            if (token != null)
            {
                // Long labels (dialogue options, lists) get a line each; short ones share a row.
                if (row.Length > 0 && (token.Length > 32 || row.Length + token.Length > 100)) { lines.Add(row.ToString()); row.Clear(); }
                if (token.Length > 32) lines.Add(token);
                else row.Append(row.Length > 0 ? " " : "").Append(token);
                return;
            }
        }
        string text = TextOf(go);
        if (text.Length > 0)
        {
            if (row.Length > 0) { lines.Add(row.ToString()); row.Clear(); }
            foreach (string l in text.Split('\n')) if (l.Trim().Length > 0) lines.Add(l.TrimEnd());
        }
        foreach (Transform ch in go.transform) Walk(ch.gameObject, lines, row);
    }

    static string TextOf(GameObject go)
    {
        Text t = go.GetComponent<Text>();
        if (t != null && t.enabled) return Plain(t.text);
        TMPro.TMP_Text tmp = go.GetComponent<TMPro.TMP_Text>();
        return tmp != null && tmp.enabled ? Plain(tmp.text) : "";
    }

    static string Placeholder(InputField f) => f.placeholder is Text p ? Plain(p.text) : "";

    static string Label(Selectable s)
    {
        var parts = new List<string>();
        foreach (Text t in s.GetComponentsInChildren<Text>()) if (t.enabled && t.text.Trim().Length > 0) parts.Add(Plain(t.text));
        foreach (TMPro.TMP_Text t in s.GetComponentsInChildren<TMPro.TMP_Text>()) if (t.enabled && t.text.Trim().Length > 0) parts.Add(Plain(t.text));
        return string.Join(" ", parts).Replace("\n", " ");
    }

    static IEnumerable<Selectable> VisibleControls()
    {
        foreach (Selectable s in Object.FindObjectsByType<Selectable>(FindObjectsSortMode.InstanceID))
            if (s.isActiveAndEnabled) yield return s;
    }

    // ---- helpers ----
    static void Print(string text) => System.Console.Out.WriteLine(text);

    static readonly Regex s_tags = new Regex("</?(b|i|u|s|color|size|material|quad|sup|sub|mark|align|alpha|font|indent|link|sprite|style|voffset|width|nobr|noparse|cspace|line-height|lowercase|uppercase|smallcaps)(=[^<>]*)?>", RegexOptions.IgnoreCase);

    internal static string Plain(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        text = ObjectKit.Localize(text).Replace("$KEY_Use", "E").Replace("$KEY_AltPlace", "Alt");
        return s_tags.Replace(text, "");
    }

    static string NameOf(GameObject go)
    {
        if (go == null) return "?";
        Hoverable h = go.GetComponent<Hoverable>();
        string n = h != null ? Plain(SafeHoverName(h)) : "";
        return n.Length > 0 ? n : Utils.GetPrefabName(go);
    }

    static string Pos(Vector3 p) => "(" + p.x.ToString("0.0", IC) + ", " + p.y.ToString("0.0", IC) + ", " + p.z.ToString("0.0", IC) + ")";

    static float ParseFloat(string s, float fallback) => float.TryParse(s, NumberStyles.Float, IC, out float v) ? v : fallback;

    internal static GameObject FindPrefab(string name)
    {
        if (ZNetScene.instance == null || string.IsNullOrEmpty(name)) return null;
        GameObject p = ZNetScene.instance.GetPrefab(name);
        return p != null ? p : ZNetScene.instance.m_prefabs.FirstOrDefault(g => g != null && g.name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }
}
