/*
 * Runs one shared window for talking to a villager or to an unclaimed building plot, with all
 * state held in static fields. Open or OpenPlot builds the widget tree on first use, blocks game
 * input and sets _npc, _dlg and _plot, which every page then reads. Each page builds a list of Opt
 * entries and hands it to Show, which restarts the typed-out body text and binds the fixed option
 * buttons. Update is driven once per frame: it types the text out, clears the status line and maps
 * number keys to options. An option's action may first ask the server through VillageClient, then
 * moves to another page, opens the shop or journal, or closes the window.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VikingsVillage;

internal static class DialogueUI
{
    /// <summary>
    /// Panel size in pixels. Build derives the option column width from W: (980 - 56 - 8) / 2 =
    /// 458.
    /// </summary>
    private const float W = 980f;
    private const float H = 470f;
    /// <summary>
    /// Number of option buttons Build creates, two per row in four rows. It is also how many number
    /// keys Update listens for, and the cap that NodeOptions and Tales trim their lists to.
    /// </summary>
    private const int MaxOptions = 8;
    /// <summary>
    /// Changed only by Open, OpenPlot and Close, which keep it paired with the input block.
    /// </summary>
    public static bool IsOpen;

    /// <summary>
    /// Null until the first Open or OpenPlot; Rebuild and a failed build destroy it and set it back
    /// to null.
    /// </summary>
    private static GameObject _root;
    private static Text _name, _role, _body, _status;
    /// <summary>
    /// Time.time after which Update blanks the status line; SetStatus sets it six seconds ahead.
    /// </summary>
    private static float _statusUntil;
    /// <summary>
    /// Null during a plot conversation; NpcId, Role and TooFar all fall back when it is null.
    /// </summary>
    private static Villager _npc;
    private static DialogueDef _dlg;
    private static readonly List<Button> _buttons = new();
    private static string _nodeId = "";

    /// <summary>The frame the window closed on.</summary>
    public static int ClosedFrame = -1;
    /// <summary>
    /// Update ignores Space or a click for skipping text until two frames after this frame.
    /// </summary>
    public static int OpenedFrame = -1;
    /// <summary>
    /// The whole body after Dialogue.Fill. _shown counts how many characters are revealed, kept as
    /// a float so fractional progress carries over between frames.
    /// </summary>
    private static string _fullText = "";
    private static float _shown;

    /// <summary>What the current options do, in one place so the typed replies still fit.</summary>
    private sealed class Opt
    {
        public string Label;
        public Action Do;
        /// <summary>
        /// Null means SetOption colours the label Ui.Beige.
        /// </summary>
        public Color? Color;
    }
    /// <summary>
    /// Entry i belongs to button i and to number key i + 1.
    /// </summary>
    private static readonly List<Opt> _opts = new();
    /// <summary>
    /// Stored by Show and run by OnStateChanged; pages that pass null are not redrawn when state
    /// changes.
    /// </summary>
    private static Action _rebuild;
    /// <summary>The keeper of an unclaimed spot, when that is who stands here — the same window, a different story.</summary>
    private static VillagePlot _plot;

    public static void Open(Villager npc)
    {
        // Without the front GUI layer or a villager, nothing is opened and no state changes.
        if (GUIManager.CustomGUIFront == null || npc == null) return;
        // If building throws, the error is logged and any partial tree is destroyed, so the next
        // Open starts the build over.
        try { if (_root == null) Build(); }
        catch (Exception e)
        {
            Plugin.Log.LogError("Could not build the dialogue window: " + e);
            if (_root != null) Object.Destroy(_root);
            _root = null;
            return;
        }

        // Two open windows would fight over the cursor and the keyboard.
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        if (JournalUI.IsOpen) JournalUI.Close();

        // Clearing the plot keeps OnLevelsChanged from drawing a plot page over this villager's
        // conversation.
        _npc = npc;
        _plot = null;
        // The dialogue is looked up by the role's dialogue id, then by the role id, then as
        // "villager". If all three miss, _dlg stays null and GoNode shows the generated hub
        // instead.
        _dlg = Content.Current.Dialogue(npc.Role.Dialogue) ?? Content.Current.Dialogue(npc.Id.Role)
               ?? Content.Current.Dialogue("villager");

        _root.SetActive(true);
        IsOpen = true;
        OpenedFrame = Time.frameCount;
        // Close undoes this block, but only when IsOpen is still true.
        GUIManager.BlockInput(true);

        _name.text = npc.DisplayName;
        _role.text = Content.Current.Role(npc.Id.Role).Title + "  ·  " + Village.NameAt(npc.transform.position);

        // Close pairs this with EndTalk.
        npc.BeginTalk();

        // Without client data, AddGenerated offers only Farewell, so the data is requested from
        // the server here.
        if (!VillageClient.HasData) Rpc.ToServer("VV_Request", new object[0]);
        // When there is no dialogue, the empty id fails the lookup in GoNode and falls through to
        // Hub.
        GoNode(_dlg != null ? _dlg.Start : "");
    }

    public static void Close()
    {
        if (_root != null) _root.SetActive(false);
        // Input is unblocked and EndTalk called only when the window was open, so a second Close
        // does neither twice. ClosedFrame is still updated on every call.
        if (IsOpen)
        {
            GUIManager.BlockInput(false);
            if (_npc != null) _npc.EndTalk();
        }
        IsOpen = false;
        _npc = null;
        ClosedFrame = Time.frameCount;
    }

    /// <summary>The language changed: the tree is built once, so redo it afterwards.</summary>
    public static void Rebuild()
    {
        // The villager is saved first because Close clears _npc. A plot conversation has no
        // villager, so it is closed and not reopened.
        bool was = IsOpen;
        Villager npc = _npc;
        if (was) Close();
        if (_root != null) Object.Destroy(_root);
        _root = null;
        // The buttons belonged to the destroyed tree; Build fills the list again.
        _buttons.Clear();
        if (was && npc != null) Open(npc);
    }

    public static bool TooFar()
    {
        Player me = Player.m_localPlayer;
        // Returns true when there is no villager (as on plot pages) or no local player, when the
        // villager sleeps, or when it is more than 7 units away. Squared distances are compared
        // against 49, so no square root is taken.
        return _npc == null || me == null || _npc.Sleeping ||
               (_npc.transform.position - me.transform.position).sqrMagnitude > 7f * 7f;
    }

    /// <summary>A quest moved on while the window was open: redraw instead of leaving stale lines.</summary>
    public static void OnStateChanged()
    {
        if (IsOpen && _rebuild != null) _rebuild();
    }

    /// <summary>
    /// Open pages hold closures over definitions from the previous content, so the window is closed
    /// rather than redrawn.
    /// </summary>
    public static void OnContentChanged() { if (IsOpen) Close(); }

    public static void SetStatus(string text, bool ok)
    {
        // Before the first Build there is no status text, and the message is dropped.
        if (_status == null) return;
        _status.text = text;
        _status.color = ok ? Ui.Yellow : Ui.Bad;
        _statusUntil = Time.time + 6f;
    }

    public static void Update()
    {
        if (!IsOpen || _root == null) return;

        if (_status.text.Length > 0 && Time.time > _statusUntil) _status.text = "";

        if (_shown < _fullText.Length)
        {
            float speed = Plugin.TypingSpeed.Value;
            // The speed is in characters per second, and zero or less shows everything at once.
            // For example, at 40 per second and 60 frames per second about 0.67 characters are
            // added each frame, so a new character appears every second or third frame.
            _shown = speed <= 0 ? _fullText.Length : Mathf.Min(_fullText.Length, _shown + speed * Time.deltaTime);
            _body.text = Visible(_fullText, (int)_shown);

            // Space or a left click finishes the typing. A press within two frames of OpenedFrame
            // is ignored, so one landing as the window opens does not skip the first text.
            if (Input.GetKeyDown(KeyCode.Space) || Input.GetMouseButtonDown(0))
                if (Time.frameCount > OpenedFrame + 2) { _shown = _fullText.Length; _body.text = _fullText; }
        }

        // KeyCode.Alpha1 + i and KeyCode.Keypad1 + i give keys 1 to 8 on the main row and the
        // keypad. The loop returns after a choice because the action may replace _opts or close
        // the window.
        for (int i = 0; i < MaxOptions && i < _opts.Count; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i))
            { Choose(i); return; }
    }

    /// <summary>
    /// Returns the first n characters for the typewriter, widened so the cut never ends inside a
    /// tag, with any still-open tags closed after it.
    /// </summary>
    private static string Visible(string s, int n)
    {
        if (n >= s.Length) return s;
        // Never cut inside a tag.
        int open = s.LastIndexOf('<', Math.Max(0, n - 1));
        int close = open >= 0 ? s.IndexOf('>', open) : -1;
        // Example: s = "Hi <b>there</b>" with n = 5. The last '<' at or before index 4 is at 3,
        // and its '>' is at 5, which is not below n. So n becomes 6, the cut is "Hi <b>", one bold
        // tag is open, and the result is "Hi <b></b>".
        if (open >= 0 && close >= n) n = close + 1;

        string cut = s.Substring(0, Math.Min(n, s.Length));

        // The tags left dangling are closed again, or the rest of the window would follow them.
        int colour = Count(cut, "<color") - Count(cut, "</color>");
        // "<color" is counted without its '=' so colour tags of any value match. Closing tags are
        // appended as italic, then bold, then colour, whatever order they were opened in.
        int bold = Count(cut, "<b>") - Count(cut, "</b>");
        int italic = Count(cut, "<i>") - Count(cut, "</i>");
        for (int k = 0; k < italic; k++) cut += "</i>";
        for (int k = 0; k < bold; k++) cut += "</b>";
        for (int k = 0; k < colour; k++) cut += "</color>";
        return cut;
    }

    private static int Count(string s, string what)
    {
        int n = 0, at = 0;
        // Counts non-overlapping ordinal matches; the search resumes just after each match.
        while ((at = s.IndexOf(what, at, StringComparison.Ordinal)) >= 0) { n++; at += what.Length; }
        return n;
    }

    // --- Layout --------------------------------------------------------------

    private static void Build()
    {
        // The panel is anchored bottom-centre, 265 pixels up, and left inactive until an Open call
        // shows it.
        _buttons.Clear();
        _root = GUIManager.Instance.CreateWoodpanel(
            GUIManager.CustomGUIFront.transform,
            new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 265f), W, H, true);
        _root.name = "VV_Dialogue";
        Transform p = _root.transform;

        _name = Txt(p, "", 30, Ui.Orange, GUIManager.Instance.NorseBold, TextAnchor.MiddleLeft);
        Ui.Place(_name.gameObject, 34f, 16f, 560f, 40f);

        _role = Txt(p, "", 15, Ui.Grey, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleLeft);
        Ui.Place(_role.gameObject, 36f, 52f, 600f, 22f);

        Ui.Btn(p, "X", 914f, 20f, 40f, 40f, Close);

        Image body = Ui.Img(p, "BodyBg", 28f, 80f, 924f, 150f, Ui.PanelDark);
        _body = Txt(body.transform, "", 18, Ui.Beige, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
        Ui.Place(_body.gameObject, 16f, 10f, 892f, 132f);
        Ui.Fit(_body, 12, 18);

        const float Top = 238f, RowStep = 44f;
        float cw = (W - 56f - 8f) / 2f;
        for (int i = 0; i < MaxOptions; i++)
        {
            // The loop variable is shared by every closure made in a for loop, so each button
            // captures its own copy.
            int index = i;
            // Options fill two columns, row by row. For example, i = 5 sits in column 1, row 2: x
            // = 28 + 466 = 494 and y = 238 + 88 = 326. The bottom row ends at 410, above the
            // status line at 424.
            float x = 28f + (i % 2) * (cw + 8f), y = Top + (i / 2) * RowStep;
            Button b = Ui.Btn(p, "", x, y, cw, RowStep - 4f, () => Choose(index));
            Text t = b.GetComponentInChildren<Text>(true);
            if (t != null)
            {
                t.alignment = TextAnchor.MiddleLeft;
                t.resizeTextForBestFit = false;
                t.fontSize = 15;
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                t.verticalOverflow = VerticalWrapMode.Overflow;
                var r = t.rectTransform;
                // Gives the label a 12-pixel left inset inside the button.
                r.offsetMin = new Vector2(12f, r.offsetMin.y);
            }
            _buttons.Add(b);
        }

        _status = Txt(p, "", 15, Ui.Yellow, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleCenter);
        Ui.Place(_status.gameObject, 28f, 424f, W - 56f, 26f);
        // The status line is drawn over the panel and must not catch clicks.
        _status.raycastTarget = false;

        _root.SetActive(false);
    }

    private static Text Txt(Transform p, string s, int size, Color c, Font f, TextAnchor a)
    {
        Text t = Ui.Txt(p, s, size, c, f, a);
        // Plain labels take no pointer events, so clicks reach what lies beneath them.
        t.raycastTarget = false;
        return t;
    }

    // --- Drawing -------------------------------------------------------------

    private static void Show(string text, List<Opt> opts, Action rebuild)
    {
        // Placeholders are filled once per page using _npc, which is null on plot pages. The
        // typewriter then restarts from nothing.
        _fullText = Dialogue.Fill(text ?? "", _npc);
        _shown = 0;
        _body.text = "";

        _opts.Clear();
        _opts.AddRange(opts);
        _rebuild = rebuild;

        // Buttons beyond the option count are hidden; buttons that are used are relabelled.
        for (int i = 0; i < _buttons.Count; i++)
        {
            Button b = _buttons[i];
            bool used = i < _opts.Count;
            b.gameObject.SetActive(used);
            if (used) SetOption(b, i);
        }
    }

    /// <summary>Redraws the options without putting the typewriter back to the start.</summary>
    private static void Refresh(List<Opt> opts)
    {
        // Used by the rebuild callbacks: _fullText, _shown and _rebuild are left as they are.
        _opts.Clear();
        _opts.AddRange(opts);
        for (int i = 0; i < _buttons.Count; i++)
        {
            Button b = _buttons[i];
            bool used = i < _opts.Count;
            b.gameObject.SetActive(used);
            if (used) SetOption(b, i);
        }
    }

    private static void SetOption(Button b, int i)
    {
        // Labels are filled again on each draw, so they follow the current state.
        string label = Dialogue.Fill(_opts[i].Label, _npc);
        // The number prefix matches the key that Update maps to this option.
        Ui.SetBtnText(b, "<color=#C8B88A>" + (i + 1) + ".</color>  " + label);
        Ui.SetBtnColor(b, _opts[i].Color ?? Ui.Beige);
        Text t = b.GetComponentInChildren<Text>(true);
        // Labels longer than 64 characters drop to 13 points so more of them fit the button.
        // FontTextureChanged makes the text redraw with the new size.
        if (t != null) { t.fontSize = label.Length > 64 ? 13 : 15; t.FontTextureChanged(); }
    }

    private static void Choose(int i)
    {
        // Number keys beyond the current list are ignored.
        if (i < 0 || i >= _opts.Count) return;
        // The text is finished first, so an action that only sets the status line leaves the whole
        // body showing.
        if (_shown < _fullText.Length) { _shown = _fullText.Length; _body.text = _fullText; }
        _opts[i].Do?.Invoke();
    }

    /// <summary>
    /// ZDOID.None is sent when there is no villager or its network view is invalid.
    /// </summary>
    private static ZDOID NpcId => _npc != null && _npc.NView != null && _npc.NView.IsValid()
        ? _npc.NView.GetZDO().m_uid : ZDOID.None;
    /// <summary>
    /// Empty on plot pages, so no role-matched quest, tale or objective is found there.
    /// </summary>
    private static string Role => _npc != null ? _npc.Id.Role : "";

    // --- Nodes ---------------------------------------------------------------

    private static void GoNode(string id)
    {
        if (_npc == null) return;

        // An unknown id or a missing dialogue goes to Hub. Hub only comes back here when the start
        // node exists, so the two cannot call each other endlessly.
        if (_dlg == null || !_dlg.Nodes.TryGetValue(id ?? "", out var node))
        {
            Hub(null);
            return;
        }

        _nodeId = node.Id;
        // A node with several texts shows a random one on each visit.
        string text = node.Texts.Count == 0 ? "" : node.Texts[UnityEngine.Random.Range(0, node.Texts.Count)];
        // The rebuild callback recomputes the options, so conditions are checked again against the
        // new saga.
        Action rebuild = () => Refresh(NodeOptions(node));
        Show(text, NodeOptions(node), rebuild);
    }

    private static List<Opt> NodeOptions(NodeDef node)
    {
        var list = new List<Opt>();
        Saga saga = VillageClient.Saga;
        CondCtx cx = VillageClient.Ctx(Role);

        foreach (OptionDef o in node.Options)
        {
            // Options whose conditions do not all hold are left out.
            if (!Cond.All(o.If, saga, Content.Current, cx)) continue;
            list.Add(new Opt { Label = o.Text, Do = () => RunOption(node, o) });
        }

        // Hub nodes append the generated entries, which end with their own Farewell.
        if (node.Hub) AddGenerated(list);
        if (list.Count == 0) list.Add(Bye());
        // A long list keeps its first MaxOptions - 1 entries so that Farewell is always the eighth
        // and last button. With 10 options, the 3 from index 7 on are removed and Farewell added.
        if (list.Count > MaxOptions) { list.RemoveRange(MaxOptions - 1, list.Count - MaxOptions + 1); list.Add(Bye()); }
        return list;
    }

    private static void RunOption(NodeDef node, OptionDef o)
    {
        // The lines the server needs to know about are sent before anything else, so the
        // client's own moves cannot get in between them.
        bool needsServer = false;
        string complete = null;
        bool wantsShop = false, wantsJournal = false;
        foreach (string line in o.Do)
        {
            // The head is the text before the first ':', trimmed and lower-cased; a line with no
            // ':' is its own head. For example, "Complete: wolves" gives head "complete" and
            // complete "wolves".
            string head = line.Split(':')[0].Trim().ToLowerInvariant();
            switch (head)
            {
                case "start": case "abandon": case "flag": case "unflag": case "tale": case "talk":
                    needsServer = true; break;
                case "complete":
                    needsServer = true; complete = line.Substring(line.IndexOf(':') + 1).Trim(); break;
                case "shop": wantsShop = true; break;
                case "journal": wantsJournal = true; break;
            }
        }

        if (needsServer)
        {
            // The server checks the whole option by dialogue, node and option index. On an error,
            // the status line shows it and the page stays as it is.
            string err = VillageClient.Option(NpcId, _dlg.Id, node.Id, o.Index, complete);
            if (err != null) { SetStatus(err, false); return; }
        }

        // Shop and journal take precedence over End and Goto.
        if (wantsShop) { OpenShop(); return; }
        if (wantsJournal) { Close(); JournalUI.Open(JournalUI.Tab.Quests); return; }

        // End closes the window; an option with neither End nor Goto returns to the hub.
        if (o.End || string.IsNullOrEmpty(o.Goto)) { if (o.End) Close(); else Hub(null); return; }
        if (o.Goto == "@hub") { Hub(null); return; }
        if (o.Goto == "@tales") { Tales(); return; }
        if (o.Goto == "@contracts") { Contracts(); return; }
        GoNode(o.Goto);
    }

    private static Opt Bye() => new() { Label = Loc.T("d_bye"), Color = Ui.Grey, Do = Close };
    /// <summary>
    /// Returns to the start node, which GoNode turns into the hub when there is none.
    /// </summary>
    private static Opt Back() => new() { Label = Loc.T("d_back"), Color = Ui.Grey, Do = () => GoNode(_dlg != null ? _dlg.Start : "") };

    private static void OpenShop()
    {
        // Close clears _npc, so the villager is kept for the shop call.
        Villager npc = _npc;
        Close();
        if (npc != null) npc.OpenShop();
    }

    // --- Pages ---------------------------------------------------------------

    private static void Hub(string text)
    {
        // Asking for the hub with no text shows the dialogue's start node when it exists. Only
        // dialogues without one, or callers with their own text, get the generated list.
        if (_dlg != null && text == null && _dlg.Nodes.ContainsKey(_dlg.Start)) { GoNode(_dlg.Start); return; }

        var list = new List<Opt>();
        AddGenerated(list);
        // The greeting defaults to d_default_hello. The rebuild regenerates the entries without
        // restarting the text.
        Show(text ?? Loc.T("d_default_hello"), list, () => { var l = new List<Opt>(); AddGenerated(l); Refresh(l); });
    }

    private static void AddGenerated(List<Opt> list)
    {
        Content content = Content.Current;
        Saga saga = VillageClient.Saga;
        CondCtx cx = VillageClient.Ctx(Role);
        string role = Role;

        // Without saga data, only Farewell is offered.
        if (!VillageClient.HasData) { list.Add(Bye()); return; }

        // To turn in
        foreach (QuestState st in saga.Quests.Values)
        {
            if (st.Status != QuestState.Active) continue;
            QuestDef q = saga.Def(st.Id, content);
            if (q == null) continue;
            // A quest is turned in to its TurnInRole (matched without regard to case), and any
            // contract to the "jarl" role as well.
            bool mine = string.Equals(q.TurnInRole, role, StringComparison.OrdinalIgnoreCase)
                        || (q.IsContract && role == "jarl");
            if (mine)
            {
                // Ready quests get a yellow [?] and unfinished ones a grey […]; both open
                // ActiveQuest.
                bool ready = Cond.IsReady(q.Id, saga, content, cx, true);
                list.Add(new Opt
                {
                    Label = (ready ? "<color=#FFD24A>[?]</color> " : "<color=#A89F8A>[…]</color> ") + QuestText.Title(q),
                    Do = () => ActiveQuest(q)
                });
            }
            for (int i = 0; i < q.Objectives.Count; i++)
            {
                ObjectiveDef obj = q.Objectives[i];
                // Only talk objectives that are not yet done (progress below 1) and that name this
                // role are listed. Their quest does not have to belong to this role.
                if (obj.Type != "talk" || st.P(i) >= 1 || !obj.TalksTo(role)) continue;
                list.Add(new Opt
                {
                    Label = "<color=#FFD24A>[?]</color> " + (obj.Label.Length > 0 ? obj.Label : Loc.T("d_about", QuestText.Title(q))),
                    Do = () => TalkObjective(q, obj)
                });
            }
        }

        // New
        foreach (QuestDef q in content.QuestList)
        {
            // New quests must be visible, given by this role (matched without regard to case), and
            // available under their conditions.
            if (q.Hidden || !string.Equals(q.Giver, role, StringComparison.OrdinalIgnoreCase)) continue;
            if (!Cond.Available(q, saga, content, cx)) continue;
            list.Add(new Opt { Label = "<color=#FFD24A>[!]</color> " + q.Title, Do = () => Offer(q) });
        }

        bool tells = false;
        // Tales is offered when the role tells any tale, even one still locked; Tales counts the
        // locked ones.
        foreach (var t in content.TaleList) if (string.Equals(t.Teller, role, StringComparison.OrdinalIgnoreCase)) { tells = true; break; }
        if (tells) list.Add(new Opt { Label = Loc.T("d_tales"), Do = Tales });

        // Only the "jarl" role, matched exactly, offers contracts and village development.
        if (role == "jarl")
        {
            list.Add(new Opt { Label = Loc.T("d_contracts"), Do = Contracts });
            list.Add(new Opt { Label = Loc.T("d_develop"), Do = Develop });
        }

        if (_npc != null && _npc.HasShop) list.Add(new Opt { Label = Loc.T("d_shop"), Do = OpenShop });

        list.Add(Bye());
    }

    private static void Offer(QuestDef q)
    {
        // Declining returns to the start node. Accepting asks the server first and, on success,
        // shows the quest's accept text or d_accepted.
        var opts = new List<Opt>
        {
            new() { Label = Loc.T("d_accept"), Color = Ui.Good, Do = () =>
            {
                string err = VillageClient.Accept(NpcId, q.Id);
                if (err != null) { SetStatus(err, false); return; }
                Show(q.Accept.Length > 0 ? q.Accept : Loc.T("d_accepted"),
                    new List<Opt> { Back(), Bye() }, null);
            }},
            new() { Label = Loc.T("d_decline"), Do = () => GoNode(_dlg != null ? _dlg.Start : "") }
        };

        // The offer page shows the title, the offer text, the goals without progress and the
        // rewards.
        string text = "<b>" + q.Title + "</b>\n" + q.Offer +
                      "\n\n<color=#C8B88A>" + Loc.T("d_goals") + "</color>\n" + QuestText.Objectives(q, null, false) +
                      "\n<color=#C8B88A>" + Loc.T("d_reward") + "</color> " + QuestText.Rewards(q);
        Show(text, opts, null);
    }

    private static void ActiveQuest(QuestDef q)
    {
        Saga saga = VillageClient.Saga;
        QuestState st = saga.Get(q.Id);
        // Readiness is checked the same way as in AddGenerated, so the hub marker and this page
        // agree.
        bool ready = Cond.IsReady(q.Id, saga, Content.Current, VillageClient.Ctx(Role), true);

        var opts = new List<Opt>();
        string text;
        if (ready)
        {
            text = (q.IsContract ? Loc.T("d_contract_ready") : Loc.T("d_ready"))
                   + "\n\n" + QuestText.Objectives(q, st, true);
            opts.Add(new Opt
            {
                Label = Loc.T("d_turn_in"),
                Color = Ui.Good,
                Do = () =>
                {
                    // The server decides the turn-in. On an error, the page and its text stay and
                    // only the status line changes.
                    string err = VillageClient.TurnIn(NpcId, q.Id);
                    if (err != null) { SetStatus(err, false); return; }
                    string thanks = q.Complete.Length > 0 ? q.Complete : Loc.T("d_thanks");
                    Show(thanks, new List<Opt> { Back(), Bye() }, null);
                }
            });
        }
        else
        {
            text = (q.Progress.Length > 0 ? q.Progress : Loc.T("d_not_yet")) + "\n\n" + QuestText.Objectives(q, st, true);
        }
        opts.Add(Back());
        opts.Add(Bye());
        Show(text, opts, null);
    }

    private static void TalkObjective(QuestDef q, ObjectiveDef ob)
    {
        // The talk is reported to the server before its text is shown; an error leaves the current
        // page in place.
        string err = VillageClient.Talk(NpcId, q.Id);
        if (err != null) { SetStatus(err, false); return; }
        string text = ob.TextFor(Role);
        Show(text.Length > 0 ? text : Loc.T("d_talk_default"), new List<Opt> { Back(), Bye() }, null);
    }

    // --- Developing the village ----------------------------------------------

    /// <summary>What the place needs for its next step to be taken.</summary>
    private static void Develop()
    {
        VillageMarker here = _npc != null ? VillageMarker.StoneFor(_npc.transform.position) : null;
        var opts = new List<Opt>();

        // With no marker, a marker whose key is 0, or no level data, only the no-village page is
        // shown.
        if (here == null || VillageLevels.KeyOf(here) == 0 || !VillageLevels.HasData)
        {
            Show(Loc.T("dev_no_village"), new List<Opt> { Back(), Bye() }, null);
            return;
        }

        Content content = Content.Current;
        VillageLevels.VState state = VillageLevels.StateOf(here);
        // Without a saved state, the village counts as level 1.
        int level = state != null ? state.Level : 1;
        VillageLevelDef now = content.Level(level);
        VillageLevelDef next = content.Level(level + 1);

        var t = new StringBuilder();
        t.Append("<b>").Append(here.VillageName).Append("</b> — <color=#FFD24A>")
         .Append(now != null ? now.Title : "").Append("</color>\n");

        // With no definition for the next level, the village is at its highest level.
        if (next == null)
        {
            t.Append(Loc.T("dev_max"));
            Show(t.ToString(), new List<Opt> { Back(), Bye() }, null);
            return;
        }

        t.Append(Loc.T("dev_next", next.Title)).Append(" ").Append(next.Summary).Append("\n\n");

        // A next level with plots is advanced by raising its buildings. Otherwise it is advanced
        // by delivering its goods to the village directly, below.
        var plots = VillageLevels.PlotsOf(VillageLevels.KeyOf(here), next.Level);
        if (plots.Count > 0)
        {
            int built = 0;
            foreach (var p in plots)
            {
                BuildingDef def = content.Building(p.Building);
                int need = 0, got = 0;
                // Each item counts at most its required amount. For example, needing 10 wood and 5
                // stone with 4 wood and 7 stone given: need = 15, got = 4 + 5 = 9, so 60% is
                // shown.
                if (def != null) foreach (ItemStack i in def.Deliver) { need += i.Amount; got += Math.Min(i.Amount, p.Got(i.Prefab)); }
                if (p.Built) built++;
                t.Append(p.Built ? "<color=#8FD16A>+ " : "<color=#E8DCC0>- ")
                 .Append(def != null ? def.Title : p.Building)
                 .Append(p.Built ? " — " + Loc.T("plot_built") : " — " + (need > 0 ? Mathf.FloorToInt(100f * got / need) : 0) + "%")
                 .Append("</color>\n");
            }

            // Proclaiming is offered only once every plot of the next level is built.
            if (built >= plots.Count)
            {
                opts.Add(new Opt { Label = Loc.T("d_proclaim", next.Title), Color = Ui.Good,
                    Do = () =>
                    {
                        // The server checks and applies the step; success shows dev_proclaimed
                        // with only Back and Farewell.
                        string err = VillageClient.Proclaim(NpcId, here);
                        if (err != null) { SetStatus(err, false); return; }
                        Show(Loc.T("dev_proclaimed", next.Title), new List<Opt> { Back(), Bye() }, null);
                    }});
            }
            else
            {
                t.Append("\n<color=#A89F8A>").Append(Loc.T("dev_plots_hint")).Append("</color>");
            }

            opts.Add(Back());
            opts.Add(Bye());
            Show(t.ToString(), opts, null);
            return;
        }

        bool stores = false;
        int col = 0;

        foreach (ItemStack d in next.Deliver)
        {
            // Given is how much the village holds; carried is how much the player has in hand,
            // shown in brackets when it could still help.
            int have = state != null ? state.Got(d.Prefab) : 0;                  // put in
            int carried = VillageClient.ItemCount(d.Prefab);                     // in hand
            ItemDrop drop = ItemRecord.PrefabDrop(d.Prefab);
            string name = drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : d.Prefab;
            bool done = have >= d.Amount;
            // Delivering is offered only when some item still missing is being carried.
            if (!done && carried > 0) stores = true;

            t.Append(done ? "<color=#8FD16A>+ " : "<color=#E8DCC0>- ")
             .Append(name).Append(" ").Append(Math.Min(have, d.Amount)).Append("/").Append(d.Amount)
             .Append("</color>");
            if (!done && carried > 0) t.Append(" <color=#FFD24A>(").Append(carried).Append(")</color>");
            // Entries alternate a wide gap and a line break, giving two columns.
            t.Append((++col) % 2 == 0 ? "\n" : "     ");
        }

        if (stores) t.Append("\n<color=#A89F8A>").Append(Loc.T("dev_carry_hint")).Append("</color>");

        if (stores)
        {
            opts.Add(new Opt { Label = Loc.T("d_deliver"), Color = Ui.Good,
                Do = () =>
                {
                    // After a successful delivery, only the status line changes. The counts on
                    // this page stay as drawn, since its rebuild is null.
                    string err = VillageClient.Develop(NpcId, here);
                    if (err != null) { SetStatus(err, false); return; }
                    SetStatus(Loc.T("dev_sent"), true);
                }});
        }

        opts.Add(Back());
        opts.Add(Bye());
        Show(t.ToString(), opts, null);
    }

    // --- The keeper of a spot that is not claimed yet ------------------------

    /// <summary>Talking to the plot itself, which is here before anyone has raised it.</summary>
    public static void OpenPlot(VillagePlot plot)
    {
        if (GUIManager.CustomGUIFront == null || plot == null) return;
        try { if (_root == null) Build(); }
        catch (Exception e)
        {
            Plugin.Log.LogError("Could not build the dialogue window: " + e);
            if (_root != null) Object.Destroy(_root);
            _root = null;
            return;
        }
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        if (JournalUI.IsOpen) JournalUI.Close();
        // A villager conversation still open is closed first, so its EndTalk and input unblock run
        // before the plot takes over.
        if (IsOpen) Close();

        _npc = null;
        // With no dialogue and no villager, the options on plot pages are built by ShowPlot alone.
        _dlg = null;
        _plot = plot;

        _root.SetActive(true);
        IsOpen = true;
        OpenedFrame = Time.frameCount;
        GUIManager.BlockInput(true);

        BuildingDef def = plot.Def;
        _name.text = def != null ? def.Title : Loc.T("plot_name");
        _role.text = Loc.T("plot_name") + "  ·  " + Village.NameAt(plot.transform.position) + (def != null ? "  ·  " + VillageLevels.Title(def.Tier) : "");

        if (!VillageClient.HasData) Rpc.ToServer("VV_Request", new object[0]);
        ShowPlot();
    }

    /// <summary>
    /// Only plot pages redraw on a level change; a villager page is left alone.
    /// </summary>
    public static void OnLevelsChanged() { if (IsOpen && _npc == null && _plot != null) ShowPlot(); }

    private static void ShowPlot()
    {
        VillagePlot plot = _plot;
        BuildingDef def = plot != null ? plot.Def : null;
        // A plot with no definition, or one already done, only says so and offers Farewell.
        if (def == null || plot.Done)
        {
            Show(Loc.T("plot_done"), new List<Opt> { Bye() }, null);
            return;
        }
        VillageLevels.PState state = VillageLevels.PlotState(plot.Key);

        var t = new StringBuilder();
        t.Append(Loc.T("plot_intro", def.Title, VillageLevels.Title(def.Tier))).Append("\n\n");

        bool stores = false;
        int col = 0;
        foreach (ItemStack d in def.Deliver)
        {
            int have = state != null ? state.Got(d.Prefab) : 0;
            int carried = VillageClient.ItemCount(d.Prefab);
            ItemDrop drop = ItemRecord.PrefabDrop(d.Prefab);
            string name = drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : d.Prefab;
            bool done = have >= d.Amount;
            if (!done && carried > 0) stores = true;

            t.Append(done ? "<color=#8FD16A>+ " : "<color=#E8DCC0>- ")
             .Append(name).Append(" ").Append(Math.Min(have, d.Amount)).Append("/").Append(d.Amount)
             .Append("</color>");
            if (!done && carried > 0) t.Append(" <color=#FFD24A>(").Append(carried).Append(")</color>");
            t.Append((++col) % 2 == 0 ? "\n" : "     ");
        }

        // Once the state is marked built, the rising note replaces the carry hint and no delivery
        // is offered.
        if (state != null && state.Built) t.Append("\n<color=#8FD16A>").Append(Loc.T("plot_rising")).Append("</color>");
        else if (stores) t.Append("\n<color=#A89F8A>").Append(Loc.T("dev_carry_hint")).Append("</color>");

        var opts = new List<Opt>();

        if (stores && (state == null || !state.Built))
            opts.Add(new Opt { Label = Loc.T("d_deliver"), Color = Ui.Good,
                Do = () =>
                {
                    // The plot itself is sent to the server; on success only the status line
                    // changes, and OnLevelsChanged redraws the page when levels change.
                    string err = VillageClient.GivePlot(plot);
                    if (err != null) { SetStatus(err, false); return; }
                    SetStatus(Loc.T("dev_sent"), true);
                }});

        opts.Add(Bye());
        Show(t.ToString(), opts, null);
    }

    private static void Tales()
    {
        Content content = Content.Current;
        Saga saga = VillageClient.Saga;
        CondCtx cx = VillageClient.Ctx(Role);

        var opts = new List<Opt>();
        int hidden = 0;
        foreach (TaleDef t in content.TaleList)
        {
            if (!string.Equals(t.Teller, Role, StringComparison.OrdinalIgnoreCase)) continue;
            // Tales whose requirements fail are counted rather than listed, so the intro can say
            // how many are locked.
            if (!Cond.All(t.Requires, saga, content, cx)) { hidden++; continue; }
            // Tales already heard are grey; new ones are yellow.
            bool told = saga.Tales.Contains(t.Id);
            opts.Add(new Opt { Label = (told ? "<color=#A89F8A>" : "<color=#FFD24A>") + t.Title + "</color>",
                               Do = () => Tell(t, 0) });
        }
        // The list is cut to seven tales so Back takes the eighth button. With 10 tales, the first
        // 7 stay.
        if (opts.Count > MaxOptions - 1) opts.RemoveRange(MaxOptions - 1, opts.Count - (MaxOptions - 1));
        opts.Add(Back());

        string text = Loc.T("d_tales_intro");
        if (hidden > 0) text += "\n\n<color=#A89F8A>" + Loc.T("d_tales_locked", hidden) + "</color>";
        Show(text, opts, null);
    }

    private static void Tell(TaleDef t, int page)
    {
        // Only the first visit to a tale is reported to the server, and what the call returns is
        // not used.
        if (page == 0 && !VillageClient.Saga.Tales.Contains(t.Id)) VillageClient.Tale(NpcId, t.Id);
        // A tale without pages goes back to the list, and out-of-range pages are clamped to the
        // last one.
        if (t.Pages.Count == 0) { Tales(); return; }
        page = Mathf.Clamp(page, 0, t.Pages.Count - 1);

        var opts = new List<Opt>();
        if (page + 1 < t.Pages.Count)
        {
            int next = page + 1;
            opts.Add(new Opt { Label = Loc.T("d_tale_next"), Color = Ui.Good, Do = () => Tell(t, next) });
            opts.Add(new Opt { Label = Loc.T("d_tale_stop"), Do = Tales });
        }
        else opts.Add(new Opt { Label = Loc.T("d_tale_end"), Do = Tales });

        // The header shows the title and the page number out of the total, for example "(2/5)".
        string header = "<color=#C8B88A><b>" + Dialogue.Fill(t.Title, _npc) + "</b>  (" + (page + 1) + "/" + t.Pages.Count + ")</color>\n";
        Show(header + t.Pages[page], opts, null);
    }

    private static void Contracts()
    {
        Saga saga = VillageClient.Saga;
        var opts = new List<Opt>();
        foreach (var c in saga.Offered)
        {
            QuestDef q = c.ToQuest();
            opts.Add(new Opt
            {
                Label = QuestText.Title(q) + "  <color=#C8B88A>(" + QuestText.Rewards(q) + ")</color>",
                Do = () =>
                {
                    // Taking a contract asks the server. On success, the list is drawn again from
                    // the saga's offered contracts.
                    string err = VillageClient.Contract(NpcId, c.Id);
                    if (err != null) { SetStatus(err, false); return; }
                    Contracts();
                }
            });
        }
        opts.Add(Back());
        string text = saga.Offered.Count > 0 ? Loc.T("d_contracts_intro") : Loc.T("d_contracts_none");
        // Unlike other rebuilds, this one redraws the whole page, so a state change restarts the
        // typed text.
        Show(text, opts, () => Contracts());
    }
}
