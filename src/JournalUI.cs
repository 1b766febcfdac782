/*
 * Draws a draggable four-tab journal window over the client's saga snapshot and turns its two
 * action buttons into quest, contract and tale-page requests. Open builds the panel on first use,
 * blocks game input, sends "VV_Request" to the server and calls SwitchTab, which runs Refresh.
 * Refresh rebuilds the list rows for the current tab and picks a default selection, then
 * RefreshDetail writes the detail text and chooses the button labels. DoA and DoB act on the same
 * static state (_tab, _sel, _confirm, _talePage), so their conditions have to match the ones
 * RefreshDetail used to label the buttons. Update clears expired messages and, on the quest and
 * contract tabs, redraws the detail once a second.
 */
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsVillage;

/// <summary>
/// Player menu. Quests: what is asked and your progress. Contracts: offered and taken.
/// Tales: the stories the settlement tells. Village: rank, reputation, people.
/// Everything is read from the client's saga snapshot.
/// </summary>
internal static class JournalUI
{
    public enum Tab { Quests, Contracts, Tales, Village }

    /// <summary>
    /// Panel size in pixels; ListX/ListY and DetX/DetY are offsets from the panel's top-left
    /// corner.
    /// </summary>
    private const float W = 1080f, H = 730f;
    private const float ListX = 30f, ListY = 142f, ListW = 470f, ListH = 520f;
    /// <summary>
    /// The detail column starts 20 px right of the list (30 + 470 + 20 = 520) and ends at 1050,
    /// leaving the same 30 px margin as on the left of the 1080 px panel.
    /// </summary>
    private const float DetX = 520f, DetY = 142f, DetW = 530f, DetH = 520f;
    public static bool IsOpen;
    /// <summary>
    /// Both frame numbers stay at -1 until the journal is first closed or opened, and are then set
    /// from Time.frameCount.
    /// </summary>
    public static int ClosedFrame = -1;
    public static int OpenedFrame = -1;
    // The notice board the journal was opened at; ready contracts are handed in there.
    public static ZDOID Board = ZDOID.None;

    /// <summary>
    /// All widgets are created once by Build and stay null until then, which is why Refresh,
    /// RefreshDetail and SetStatus check _root or _status first.
    /// </summary>
    private static GameObject _root, _scroll, _detScroll;
    private static RectTransform _content, _detContent;
    private static Text _title, _status, _empty, _detail;
    private static Button _btnA, _btnB;
    private static Tab _tab = Tab.Quests;
    private static readonly List<KeyValuePair<Tab, Button>> _tabs = new();
    /// <summary>
    /// Id of the selected row: a quest id, a contract id or a tale id, depending on _tab; empty
    /// means nothing is selected.
    /// </summary>
    private static string _sel = "";
    /// <summary>
    /// Id whose abandon button has been pressed once; a second press on the same id within the
    /// window set by _confirmUntil really abandons it.
    /// </summary>
    private static string _confirm = "";
    private static float _statusUntil;
    private static int _talePage;
    private static float _confirmUntil;
    /// <summary>
    /// Seconds left until Update next redraws the detail pane.
    /// </summary>
    private static float _refreshTimer;
    /// <summary>
    /// Maps each list row's id to its background image so HighlightRows can recolour the selection
    /// without rebuilding the list.
    /// </summary>
    private static readonly List<KeyValuePair<string, Image>> _rows = new();

    /// <summary>
    /// _tab is kept between openings, so toggling reopens the journal on the last tab used.
    /// </summary>
    public static void Toggle()
    {
        if (IsOpen)
        {
            Close();
            return;
        }
        Open(_tab);
    }

    public static void Open(Tab tab)
    {
        // Without Jotunn's front GUI canvas there is nowhere to parent the panel, so opening does
        // nothing.
        if (GUIManager.CustomGUIFront == null) return;
        // If Build throws part-way through, the half-built panel is destroyed and _root is nulled
        // so the next Open starts over.
        try { if (_root == null) Build(); }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Could not build the journal: " + e);
            if (_root != null) Object.Destroy(_root);
            _root = null;
            return;
        }
        // Dialogue and inventory are closed so that only the journal holds the screen and the
        // input block.
        if (DialogueUI.IsOpen) DialogueUI.Close();
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        _root.SetActive(true);
        IsOpen = true;
        OpenedFrame = Time.frameCount;
        GUIManager.BlockInput(true);
        // The list is drawn at once from whatever snapshot the client already has; OnStateChanged
        // redraws it while the journal is open.
        Rpc.ToServer("VV_Request");
        SwitchTab(tab);
    }

    public static void Close()
    {
        if (_root != null) _root.SetActive(false);
        // BlockInput(false) is only sent when the journal was open, so it stays paired with the
        // BlockInput(true) in Open even if Close is called twice.
        if (IsOpen) GUIManager.BlockInput(false);
        IsOpen = false;
        // Forgetting the board means a turn-in button can only appear again after the journal is
        // reopened with Board set.
        Board = ZDOID.None;
        ClosedFrame = Time.frameCount;
    }

    /// <summary>
    /// Destroys the panel so the next Open calls Build again; a journal that was open is closed and
    /// reopened on the same tab.
    /// </summary>
    public static void Rebuild()
    {
        bool open = IsOpen;
        if (open) Close();
        if (_root != null) Object.Destroy(_root);
        _root = null;
        // Both lists point at objects under the destroyed root, so they must be emptied with it.
        _tabs.Clear();
        _rows.Clear();
        if (open) Open(_tab);
    }

    public static void OnStateChanged()
    {
        if (IsOpen) Refresh();
    }

    /// <summary>
    /// Shows a message for seven seconds, yellow when ok is true and in the error colour otherwise;
    /// it is ignored before the panel has been built.
    /// </summary>
    public static void SetStatus(string text, bool ok)
    {
        if (_status == null) return;
        _status.text = text;
        _status.color = ok ? Ui.Yellow : Ui.Bad;
        _statusUntil = Time.time + 7f;
    }

    public static void Update()
    {
        if (!IsOpen || _root == null) return;
        if (_status.text.Length > 0 && Time.time > _statusUntil) _status.text = "";
        // When the abandon confirmation runs out, the detail is redrawn so button B goes back from
        // the confirm label to the plain one.
        if (_confirm.Length > 0 && Time.time > _confirmUntil)
        {
            _confirm = "";
            RefreshDetail();
        }
        // Only the detail is redrawn each second, so objective progress stays current without
        // rebuilding the list or losing its scroll position.
        _refreshTimer -= Time.deltaTime;
        if (_refreshTimer <= 0f)
        {
            _refreshTimer = 1f;
            if (_tab == Tab.Quests || _tab == Tab.Contracts) RefreshDetail();
        }
    }

    // ------------------------------------------------------------------ build

    private static void Build()
    {
        _tabs.Clear();
        _rows.Clear();
        _root = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
            new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, W, H, draggable: true);
        _root.name = "VV_Journal";
        Transform t = _root.transform;

        _title = Ui.Txt(t, "", 34, Ui.Orange, GUIManager.Instance.NorseBold, TextAnchor.MiddleCenter);
        Ui.Place(_title.gameObject, 190f, 14f, 700f, 48f);
        _title.raycastTarget = false;
        Ui.Btn(t, "X", W - 66f, 24f, 40f, 40f, Close);

        Tab[] tabs = { Tab.Quests, Tab.Contracts, Tab.Tales, Tab.Village };
        // Tabs share the width of both columns plus their gap: (470 + 530 + 20) / 4 = 255 px each,
        // drawn 249 px wide so that 6 px separate them.
        float tabW = (ListW + DetW + 20f) / tabs.Length;
        for (int i = 0; i < tabs.Length; i++)
        {
            // A new local for each loop pass, so each click handler captures its own tab instead
            // of the final value of i.
            Tab tab = tabs[i];
            Button b = Ui.Btn(t, Loc.T("tab_" + tab.ToString().ToLowerInvariant()), ListX + i * tabW, 90f, tabW - 6f, 40f, () => SwitchTab(tab));
            _tabs.Add(new KeyValuePair<Tab, Button>(tab, b));
        }

        _content = Ui.Scroll(t, "VV_List", ListX, ListY, ListW, ListH, out _scroll);
        // Placed over the list area and given text only when the current tab has nothing to list.
        _empty = Ui.Txt(t, "", 16, Ui.Grey, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleCenter);
        Ui.Place(_empty.gameObject, ListX + 30f, ListY + 60f, ListW - 60f, 400f);
        _empty.raycastTarget = false;

        // The dark detail panel is 56 px shorter than the column (464 px), leaving the bottom
        // strip for the two action buttons at DetY + DetH - 46.
        Image detPanel = Ui.Img(t, "Detail", DetX, DetY, DetW, DetH - 56f, Ui.PanelDark);
        _detContent = Ui.Scroll(detPanel.transform, "VV_Detail", 0f, 0f, DetW, DetH - 56f, out _detScroll);
        _detail = Ui.Txt(_detContent, "", 16, Ui.Beige, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
        // Text grows downward past its rect; RefreshDetail forces a layout rebuild so the scroll
        // content takes the new height.
        _detail.verticalOverflow = VerticalWrapMode.Overflow;
        _detail.raycastTarget = false;

        // The two buttons split the detail width: (530 - 8) / 2 = 261 px each, with B starting 8
        // px to the right of A's end.
        _btnA = Ui.Btn(t, "", DetX, DetY + DetH - 46f, (DetW - 8f) / 2f, 42f, DoA);
        _btnB = Ui.Btn(t, "", DetX + (DetW + 8f) / 2f, DetY + DetH - 46f, (DetW - 8f) / 2f, 42f, DoB);

        _status = Ui.Txt(t, "", 15, Ui.Yellow, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleCenter);
        Ui.Place(_status.gameObject, ListX, H - 56f, W - 2 * ListX, 26f);
        _status.raycastTarget = false;
        // The hint text is filled with the configured journal key when the panel is built.
        Text hint = Ui.Txt(t, Loc.T("journal_hint", Plugin.JournalKey.Value.ToString()), 13, Ui.Grey, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleCenter);
        Ui.Place(hint.gameObject, ListX, H - 34f, W - 2 * ListX, 20f);
        hint.raycastTarget = false;

        _root.SetActive(false);
    }

    /// <summary>
    /// Changing tab drops the selection, tale page and pending abandon, then highlights the chosen
    /// tab button in orange.
    /// </summary>
    private static void SwitchTab(Tab tab)
    {
        _tab = tab;
        _sel = "";
        _talePage = 0;
        _confirm = "";
        foreach (var kv in _tabs) Ui.SetBtnColor(kv.Value, kv.Key == tab ? Ui.Orange : Ui.Beige);
        Refresh();
    }

    private static void Refresh()
    {
        if (_root == null) return;
        _title.text = Loc.T("journal_title");
        // Every refresh rebuilds the list from scratch, so _rows is emptied alongside the
        // destroyed row objects.
        Ui.Clear(_content);
        _rows.Clear();
        _empty.text = "";

        Saga saga = VillageClient.Saga;
        Content c = Content.Current;
        // Until the first snapshot arrives the list shows a connecting message; RefreshDetail
        // still runs to reset the detail pane and buttons.
        if (!VillageClient.HasData)
        {
            _empty.text = Loc.T("c_connecting");
            RefreshDetail();
            return;
        }

        switch (_tab)
        {
        case Tab.Quests:
        {
            List<QuestState> active = new();
            List<QuestState> done = new();
            foreach (QuestState q in saga.Quests.Values)
            {
                // Completed contracts are left out of the completed list; only completed quests
                // with no contract are counted there.
                if (q.Status == QuestState.Active) active.Add(q);
                else if (q.Status == QuestState.Done && q.Contract == null) done.Add(q);
            }
            // Newest started quests come first, and the first of them becomes the default
            // selection.
            active.Sort((a, b) => b.Started.CompareTo(a.Started));
            foreach (QuestState q in active)
            {
                QuestDef def = saga.Def(q.Id, c);
                if (def == null) continue;
                // Readiness is checked against the quest's turn-in role, with fetch items counted.
                bool ready = Cond.IsReady(q.Id, saga, c, VillageClient.Ctx(def.TurnInRole), countFetch: true);
                string pin = saga.Pins.Contains(q.Id) ? "<color=#FFD24A>»</color> " : "";
                AddRow(q.Id, pin + "<b>" + QuestText.Title(def) + "</b>" + (ready ? "  <color=#8FD16A>" + Loc.T("j_ready") + "</color>" : "")
                    + "\n<size=13><color=#A89F8A>" + ChainLabel(def) + "</color></size>");
            }
            if (done.Count > 0)
            {
                // The completed header row has no click action and gets a faint dark tint so it
                // reads as a divider rather than a selectable entry.
                Ui.Row(_content, "<color=#A89F8A>" + Loc.T("j_completed", done.Count) + "</color>", 14, null, out Text _).color = new Color(0, 0, 0, 0.2f);
                foreach (QuestState q in done)
                {
                    QuestDef def = c.Quest(q.Id);
                    // Quests finished more than once get a count suffix, e.g. three completions
                    // show "×3".
                    if (def != null) AddRow(q.Id, "<color=#A89F8A>" + def.Title + (q.Completions > 1 ? " ×" + q.Completions : "") + "</color>");
                }
            }
            if (active.Count == 0 && done.Count == 0) _empty.text = Loc.T("j_no_quests");
            // A selection that already exists is kept across refreshes; completed quests are never
            // chosen by default.
            if (_sel.Length == 0 && active.Count > 0) _sel = active[0].Id;
            break;
        }
        case Tab.Contracts:
        {
            // Taken contracts that are still active are listed before the offered ones; their
            // readiness is judged in the board context.
            foreach (QuestState q in saga.Quests.Values)
            {
                if (q.Contract == null || q.Status != QuestState.Active) continue;
                QuestDef def = q.Contract.ToQuest();
                bool ready = Cond.IsReady(q.Id, saga, c, VillageClient.Ctx("board"), countFetch: true);
                AddRow(q.Id, "<b>" + QuestText.Title(def) + "</b>  " + (ready ? "<color=#8FD16A>" + Loc.T("j_ready") + "</color>" : "<color=#A89F8A>" + Loc.T("j_taken") + "</color>"));
            }
            foreach (ContractInst inst in saga.Offered)
            {
                QuestDef def = inst.ToQuest();
                AddRow(inst.Id, QuestText.Title(def) + "\n<size=13><color=#C8B88A>" + QuestText.Rewards(def) + "</color></size>");
            }
            if (_rows.Count == 0) _empty.text = Loc.T("j_no_contracts");
            if (_sel.Length == 0 && _rows.Count > 0) _sel = _rows[0].Key;
            break;
        }
        case Tab.Tales:
        {
            foreach (TaleDef t in c.TaleList)
            {
                bool heard = saga.Tales.Contains(t.Id);
                // Tales not yet heard stay in the list, greyed out and naming the title of their
                // teller's role, so the player can see what is still missing.
                AddRow(t.Id, heard
                    ? "<b>" + Dialogue.Fill(t.Title, null) + "</b>"
                    : "<color=#7A7468>" + Loc.T("j_tale_unknown", Content.Current.Role(t.Teller).Title) + "</color>");
            }
            if (c.TaleList.Count == 0) _empty.text = Loc.T("j_no_tales");
            // The default is the first heard tale; if none has been heard the selection stays
            // empty and the detail pane shows the help text.
            if (_sel.Length == 0)
            {
                foreach (TaleDef t in c.TaleList) if (saga.Tales.Contains(t.Id)) { _sel = t.Id; break; }
            }
            break;
        }
        case Tab.Village:
        {
            // The village tab has no list; its detail pane is drawn from the saga alone.
            _sel = "";
            break;
        }
        }
        HighlightRows();
        RefreshDetail();
    }

    /// <summary>
    /// A chain with no localized "chain_" entry, where the lookup returns the key itself, is
    /// labelled as a side quest; the main saga chain shows its chapter when one is set.
    /// </summary>
    private static string ChainLabel(QuestDef q)
    {
        if (q.IsContract) return Loc.T("chain_contract");
        if (q.Chain == "saga" && q.Chapter > 0) return Loc.T("chain_saga_ch", q.Chapter);
        string key = "chain_" + q.Chain;
        string v = Loc.T(key);
        return v == key ? Loc.T("chain_side") : v;
    }

    private static void AddRow(string id, string text)
    {
        // A click only changes the selection, resets page and confirmation and redraws the detail;
        // the list itself is not rebuilt.
        Image row = Ui.Row(_content, text, 15, () =>
        {
            _sel = id;
            _talePage = 0;
            _confirm = "";
            HighlightRows();
            RefreshDetail();
        }, out _);
        _rows.Add(new KeyValuePair<string, Image>(id, row));
    }

    private static void HighlightRows()
    {
        foreach (var kv in _rows)
        {
            // Unity's overloaded null check skips rows whose objects have already been destroyed.
            if (kv.Value == null) continue;
            kv.Value.color = kv.Key == _sel ? Ui.RowSel : Ui.RowBase;
        }
    }

    private static void RefreshDetail()
    {
        if (_root == null) return;
        Saga saga = VillageClient.Saga;
        Content c = Content.Current;
        StringBuilder sb = new();
        // A and b are the button labels; one left empty hides its button, which is how each tab
        // decides which actions exist.
        string a = "", b = "";

        switch (_tab)
        {
        case Tab.Quests:
        case Tab.Contracts:
        {
            // Quests and contracts go through the same path: the id is resolved against the saga,
            // and no state for it on the contracts tab means the contract is only offered.
            QuestDef def = saga.Def(_sel, c);
            QuestState st = saga.Get(_sel);
            if (def == null)
            {
                sb.Append(_tab == Tab.Contracts ? Loc.T("j_contracts_help") : Loc.T("j_quests_help"));
                break;
            }
            sb.Append("<size=22><color=#FFB75E>").Append(QuestText.Title(def)).Append("</color></size>\n");
            sb.Append("<color=#A89F8A>").Append(ChainLabel(def));
            if (def.Giver.Length > 0) sb.Append(" · ").Append(Loc.T("j_from", Dialogue.NameOfRole(def.Giver, PlayerPos())));
            sb.Append("</color>\n\n");
            if (def.Summary.Length > 0) sb.Append(Dialogue.Fill(def.Summary, null)).Append("\n\n");
            sb.Append("<color=#C8B88A>").Append(Loc.T("d_goals")).Append("</color>\n")
              .Append(QuestText.Objectives(def, st, st != null && st.Status == QuestState.Active)).Append("\n\n");
            sb.Append("<color=#C8B88A>").Append(Loc.T("d_reward")).Append("</color> ").Append(QuestText.Rewards(def)).Append("\n\n");
            if (st != null && st.Status == QuestState.Active)
            {
                string where = def.IsContract
                    ? Loc.T("j_turnin_contract")
                    : Loc.T("j_turnin", Dialogue.NameOfRole(def.TurnInRole, PlayerPos()));
                sb.Append("<color=#A89F8A>").Append(where).Append("</color>");
                // Button A becomes a turn-in only for a ready contract while the journal was
                // opened at a board, otherwise pin or unpin; DoA checks the same conditions in the
                // same order.
                a = AtBoard(def) ? Loc.T("d_turn_in") : saga.Pins.Contains(def.Id) ? Loc.T("j_unpin") : Loc.T("j_pin");
                // After a first click the label switches to the confirm text until _confirmUntil
                // runs out.
                b = _confirm == def.Id ? Loc.T("j_abandon_confirm") : Loc.T("j_abandon");
            }
            else if (st == null && _tab == Tab.Contracts)
            {
                sb.Append("<color=#A89F8A>").Append(Loc.T("j_contract_take_hint")).Append("</color>");
                a = Loc.T("j_take");
            }
            else if (st != null && st.Status == QuestState.Done)
            {
                // Completed entries show the completion text and no buttons; an entry with no
                // state on the quests tab also gets no buttons.
                sb.Append("<color=#8FD16A>").Append(Loc.T("j_done_text")).Append("</color>");
                if (def.Complete.Length > 0) sb.Append("\n\n<i>").Append(Dialogue.Fill(def.Complete, null)).Append("</i>");
            }
            break;
        }
        case Tab.Tales:
        {
            TaleDef t = c.Tale(_sel);
            if (t == null || !saga.Tales.Contains(t.Id))
            {
                sb.Append(Loc.T("j_tales_help", saga.Tales.Count, c.Tales.Count));
                break;
            }
            // A tale with no pages still counts as one page; the clamp keeps _talePage in range
            // after paging or a change of tale, e.g. with 3 pages page 0 shows "1/3" and only
            // Next, page 2 only Prev.
            int pages = Mathf.Max(1, t.Pages.Count);
            _talePage = Mathf.Clamp(_talePage, 0, pages - 1);
            sb.Append("<size=22><color=#FFB75E>").Append(Dialogue.Fill(t.Title, null)).Append("</color></size>\n");
            sb.Append("<color=#A89F8A>").Append(Loc.T("j_page", _talePage + 1, pages)).Append("</color>\n\n");
            if (t.Pages.Count > 0) sb.Append(Dialogue.Fill(t.Pages[_talePage], null));
            if (_talePage > 0) a = Loc.T("j_prev");
            if (_talePage + 1 < pages) b = Loc.T("j_next");
            break;
        }
        case Tab.Village:
        {
            int tier = Cond.Tier(saga.Rep);
            sb.Append("<size=22><color=#FFB75E>").Append(Village.NameAt(PlayerPos())).Append("</color></size>\n\n");
            sb.Append(Loc.T("j_rep", saga.Rep, Loc.T("tier_" + tier))).Append('\n');
            // While a higher tier exists, Cond.Tiers[tier] is the next threshold; e.g. Rep 30
            // against a threshold of 50 reports 20 still needed.
            if (tier < Cond.Tiers.Length)
                sb.Append("<color=#A89F8A>").Append(Loc.T("j_next_tier", Cond.Tiers[tier] - saga.Rep, Loc.T("tier_" + (tier + 1)))).Append("</color>\n");
            sb.Append('\n');
            // Tiers run from 0 to Tiers.Length: tier 0 needs nothing and tier i needs Cond.Tiers[i
            // - 1]; tiers already reached are drawn in green.
            for (int i = 0; i <= Cond.Tiers.Length; i++)
            {
                string col = i <= tier ? "#8FD16A" : "#7A7468";
                int need = i == 0 ? 0 : Cond.Tiers[i - 1];
                sb.Append("<color=").Append(col).Append("><b>").Append(Loc.T("tier_" + i)).Append("</b> (").Append(need).Append(")</color> — ")
                  .Append(Loc.T("tier_perk_" + i)).Append('\n');
            }
            sb.Append('\n').Append(Loc.T("j_stats", saga.QuestsDone, saga.Tales.Count, c.Tales.Count));
            int near = 0;
            // Counts only villagers that are non-null and report Ready.
            foreach (Villager v in Villager.All) if (v != null && v.Ready) near++;
            if (near > 0) sb.Append('\n').Append(Loc.T("j_villagers_near", near));
            break;
        }
        }

        _detail.text = sb.ToString();
        // Resizes the scroll content at once so the new text can be scrolled in the same frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_detContent);
        _btnA.gameObject.SetActive(a.Length > 0);
        _btnB.gameObject.SetActive(b.Length > 0);
        Ui.SetBtnText(_btnA, a);
        Ui.SetBtnText(_btnB, b);
    }

    /// <summary>
    /// Turning in from the journal needs all three: it was opened at a notice board, the entry is a
    /// contract, and that contract is ready in the board context.
    /// </summary>
    private static bool AtBoard(QuestDef def) =>
        !Board.IsNone() && def != null && def.IsContract && Cond.IsReady(def.Id, VillageClient.Saga, Content.Current, VillageClient.Ctx("board"), countFetch: true);

    private static Vector3 PlayerPos()
    {
        // Without a local player the world origin is used for the name and distance lookups.
        return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
    }

    // --------------------------------------------------------------- actions

    private static void DoA()
    {
        Saga saga = VillageClient.Saga;
        switch (_tab)
        {
        case Tab.Quests:
        case Tab.Contracts:
        {
            QuestState st = saga.Get(_sel);
            if (st != null && st.Status == QuestState.Active && AtBoard(saga.Def(_sel, Content.Current)))
            {
                // TurnIn and the other client calls return an error string or null; only errors
                // are shown in the status line.
                string err = VillageClient.TurnIn(Board, _sel);
                if (err != null) SetStatus(err, false);
            }
            else if (st != null && st.Status == QuestState.Active) VillageClient.Pin(_sel);
            else if (st == null && _tab == Tab.Contracts)
            {
                // Taking an offered contract from the journal passes no board.
                string err = VillageClient.Contract(ZDOID.None, _sel);
                if (err != null) SetStatus(err, false);
            }
            break;
        }
        case Tab.Tales:
            // Button A is only shown past the first page, and RefreshDetail clamps the page in any
            // case.
            _talePage--;
            RefreshDetail();
            break;
        }
    }

    private static void DoB()
    {
        switch (_tab)
        {
        case Tab.Quests:
        case Tab.Contracts:
        {
            // Abandoning takes two clicks on the same entry: the first only arms the confirmation
            // for four seconds and relabels the button.
            if (_confirm != _sel)
            {
                _confirm = _sel;
                _confirmUntil = Time.time + 4f;
                RefreshDetail();
                return;
            }
            _confirm = "";
            string err = VillageClient.Abandon(_sel);
            if (err != null) SetStatus(err, false);
            // The selection is dropped so the next Refresh picks a default again.
            _sel = "";
            break;
        }
        case Tab.Tales:
            // Button B is only shown before the last page; the clamp in RefreshDetail catches
            // overshoot.
            _talePage++;
            RefreshDetail();
            break;
        }
    }
}
