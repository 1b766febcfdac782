/*
 * Draws a top-right list of pinned active quests with their objectives, refreshed at most every
 * 0.75 seconds rather than every frame. Update is meant to run each frame. It hides the panel when
 * the tracker setting is off or another screen or the large map is open, builds the panel lazily
 * through Build, and rewrites its single text on each refresh. Rebuild destroys the panel so the
 * next Update recreates it with current settings.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsVillage
{
    /// <summary>On-screen list of the pinned quests and their objectives.</summary>
    internal static class TrackerHud
    {
        /// <summary>
        /// Build creates _root and _text together, and Rebuild drops them. _timer counts down to
        /// the next refresh and starts at zero, so the first Update refreshes at once.
        /// </summary>
        private static GameObject _root;
        private static Text _text;
        private static float _timer;

        public static void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            // The timer is reset before any checks, so a failed Build is retried 0.75 seconds
            // later, not every frame.
            _timer = 0.75f;
            bool show = Plugin.ShowTracker.Value && Player.m_localPlayer != null && VillageClient.HasData && VillageClient.Saga.Pins.Count > 0 &&
                Hud.instance != null && !Hud.IsUserHidden() && !DialogueUI.IsOpen && !JournalUI.IsOpen && !InventoryGui.IsVisible() &&
                (Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large);
            if (!show)
            {
                // Hiding only deactivates the panel, which is kept for reuse.
                if (_root != null) _root.SetActive(false);
                return;
            }
            if (_root == null && !Build()) return;
            var sb = new StringBuilder();
            Saga saga = VillageClient.Saga;
            Content content = Content.Current;
            foreach (string id in saga.Pins)
            {
                QuestState state = saga.Get(id);
                QuestDef def = saga.Def(id, content);
                // Only pins of active quests are listed. A pinned quest that is missing or has
                // another status is skipped, but it stays pinned.
                if (state == null || def == null || state.Status != QuestState.Active) continue;
                // Puts a blank line between quests, with none before the first.
                if (sb.Length > 0) sb.Append("\n\n");
                bool ready = Cond.IsReady(id, saga, content, VillageClient.Ctx(def.TurnInRole), true);
                sb.Append("<b><color=#FFB75E>").Append(QuestText.Title(def)).Append("</color></b>");
                if (ready) sb.Append("  <color=#8FD16A>").Append(Loc.T("j_ready")).Append("</color>");
                sb.Append('\n').Append("<size=13>").Append(QuestText.Objectives(def, state, true)).Append("</size>");
            }
            _text.text = sb.ToString();
            // The panel shows only if at least one pinned quest was active, so pins of non-active
            // quests alone leave it hidden.
            _root.SetActive(sb.Length > 0);
        }

        private static bool Build()
        {
            // Returns false while Jotunn's GUI root does not exist yet. Nothing is created in that
            // case, so a later call can try again.
            if (Jotunn.Managers.GUIManager.CustomGUIBack == null) return false;
            _root = new GameObject("VV_Tracker", typeof(RectTransform));
            _root.layer = 5;
            _root.transform.SetParent(Jotunn.Managers.GUIManager.CustomGUIBack.transform, false);
            RectTransform rt = (RectTransform)_root.transform;
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            // Anchored to the top-right corner, 24 units left and TrackerOffsetY down. The offset
            // is read only here, so a new value takes effect only after Rebuild.
            rt.anchoredPosition = new Vector2(-24f, -Plugin.TrackerOffsetY.Value);
            rt.sizeDelta = new Vector2(330f, 420f);
            _text = Ui.Txt(_root.transform, "", 15, Ui.Beige, Jotunn.Managers.GUIManager.Instance.AveriaSerif, TextAnchor.UpperRight);
            Ui.Place(_text.gameObject, 0f, 0f, 330f, 420f);
            _text.raycastTarget = false;
            // Overflow lets long lists draw below the 420-high box instead of being cut off.
            _text.verticalOverflow = VerticalWrapMode.Overflow;
            return true;
        }

        public static void Rebuild()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            // Zeroing the timer makes the next Update rebuild at once.
            _timer = 0f;
        }
    }
}
