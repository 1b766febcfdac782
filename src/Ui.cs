/*
 * Factory helpers that build uGUI elements under a parent, mostly through Jotunn's GUIManager, and
 * lay them out by one rule: Place anchors each element to its parent's top-left corner, with y
 * growing downward. Txt, Btn and Row pass fonts through FontFor, so Vietnamese text gets an OS
 * font. Tick must be called regularly so best-fit texts redraw after the font texture is rebuilt.
 * Scroll returns a content transform that Row fills and Clear empties, and the lazily created font
 * is shared static state.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VikingsVillage
{
    /// <summary>Shared helpers for building the mod's uGUI panels.</summary>
    internal static class Ui
    {
        /// <summary>
        /// _fontHooked ensures the texture-rebuilt handler is added only once. The handler sets
        /// _fontDirty and Tick clears it, while _vi caches the OS font for Vietnamese.
        /// </summary>
        private static bool _fontHooked;
        private static bool _fontDirty;
        private static Font _vi;

        public static readonly Color PanelDark = new Color(0f, 0f, 0f, 0.38f);
        public static readonly Color RowBase = new Color(0.32f, 0.22f, 0.12f, 0.55f);
        public static readonly Color RowSel = new Color(0.95f, 0.62f, 0.2f, 0.6f);
        public static readonly Color Grey = new Color(0.75f, 0.72f, 0.66f, 1f);
        public static readonly Color Bad = new Color(1f, 0.45f, 0.38f, 1f);
        public static readonly Color Good = new Color(0.6f, 0.9f, 0.45f, 1f);

        /// <summary>
        /// These read Jotunn's theme colours on each access, so GUIManager.Instance must exist when
        /// they are used.
        /// </summary>
        public static Color Beige { get { return Jotunn.Managers.GUIManager.Instance.ValheimBeige; } }
        public static Color Orange { get { return Jotunn.Managers.GUIManager.Instance.ValheimOrange; } }
        public static Color Yellow { get { return Jotunn.Managers.GUIManager.Instance.ValheimYellow; } }

        /// <summary>Refreshes best-fit texts after the font texture was rebuilt.</summary>
        public static void Tick()
        {
            // The event is hooked on the first Tick, not at load, so rebuilds before that are not
            // seen.
            if (!_fontHooked)
            {
                _fontHooked = true;
                Font.textureRebuilt += f => { _fontDirty = true; };
            }
            if (!_fontDirty) return;
            _fontDirty = false;
            // Any number of rebuilds between ticks causes a single pass. The pass also covers
            // inactive texts, and only best-fit texts are refreshed.
            foreach (Text t in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t != null && t.resizeTextForBestFit) t.FontTextureChanged();
        }

        public static void Place(GameObject go, float x, float y, float w, float h)
        {
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // y is measured down from the parent's top edge, so Place(go, 10, 30, 100, 20) puts
            // the top-left corner at (10, -30) with a size of 100 by 20.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        public static GameObject Group(Transform parent, string name, float x, float y, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Layer 5 is Unity's built-in UI layer.
            go.layer = 5;
            go.transform.SetParent(parent, false);
            Place(go, x, y, w, h);
            return go;
        }

        public static Image Img(Transform parent, string name, float x, float y, float w, float h, Color c)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.layer = 5;
            go.transform.SetParent(parent, false);
            Place(go, x, y, w, h);
            Image img = go.GetComponent<Image>();
            img.color = c;
            return img;
        }

        /// <summary>Vietnamese needs an OS font with the full glyph set; other languages keep the given font.</summary>
        public static Font FontFor(Font f)
        {
            if (!Loc.IsVietnamese) return f;
            // The font is created once and cached. If creation throws, _vi stays null, the given
            // font is returned, and the next call tries again.
            if (_vi == null)
            {
                try { _vi = Font.CreateDynamicFontFromOSFont(new string[] { "Segoe UI", "Arial", "Tahoma", "Noto Sans", "DejaVu Sans", "Liberation Sans" }, 16); }
                catch { _vi = null; }
            }
            return _vi != null ? _vi : f;
        }

        public static Text Txt(Transform parent, string s, int size, Color c, Font font, TextAnchor align)
        {
            font = FontFor(font);
            // The text is created with a dark outline and a provisional size of 100 by 30. Callers
            // set the real rectangle with Place.
            GameObject go = Jotunn.Managers.GUIManager.Instance.CreateText(s, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, font, size, c, true, new Color(0f, 0f, 0f, 0.9f), 100f, 30f, false);
            Text t = go.GetComponent<Text>();
            t.alignment = align;
            // Rich text is on so markup such as the tracker's bold and colour tags renders.
            // Vertical overflow truncates unless a caller changes it.
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        public static Text Fit(Text t, int min, int max)
        {
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = min;
            t.resizeTextMaxSize = max;
            return t;
        }

        public static Button Btn(Transform parent, string label, float x, float y, float w, float h, UnityAction onClick)
        {
            GameObject go = Jotunn.Managers.GUIManager.Instance.CreateButton(label, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, w, h);
            Place(go, x, y, w, h);
            Button b = go.GetComponent<Button>();
            if (onClick != null) b.onClick.AddListener(onClick);
            // Navigation is off, so arrow keys or a pad do not move the selection between these
            // buttons.
            b.navigation = new Navigation { mode = Navigation.Mode.None };
            Text t = b.GetComponentInChildren<Text>(true);
            if (t != null)
            {
                t.font = FontFor(t.font);
                t.resizeTextForBestFit = true;
                t.resizeTextMinSize = 10;
                // The label shrinks to no less than 10 to fit, starting from its own size, or from
                // 16 when that size is zero.
                t.resizeTextMaxSize = t.fontSize > 0 ? t.fontSize : 16;
            }
            return b;
        }

        public static InputField Field(Transform parent, float x, float y, float w, float h, int limit)
        {
            GameObject go = Jotunn.Managers.GUIManager.Instance.CreateInputField(parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, InputField.ContentType.Standard, "", 16, w, h);
            Place(go, x, y, w, h);
            InputField field = go.GetComponent<InputField>();
            field.characterLimit = limit;
            return field;
        }

        public static void SetBtnText(Button b, string s)
        {
            if (b == null) return;
            Text t = b.GetComponentInChildren<Text>(true);
            if (t != null)
            {
                t.text = s;
                return;
            }
            // Falls back to a TextMeshPro label when the button has no legacy Text. SetBtnColor
            // below has no such fallback.
            TMPro.TMP_Text tmp = b.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (tmp != null) tmp.text = s;
        }

        public static void SetBtnColor(Button b, Color c)
        {
            if (b == null) return;
            Text t = b.GetComponentInChildren<Text>(true);
            if (t != null) t.color = c;
        }

        /// <summary>A vertical scroll view whose content stacks its children and grows with them.</summary>
        public static RectTransform Scroll(Transform parent, string name, float x, float y, float w, float h, out GameObject scroll)
        {
            scroll = Jotunn.Managers.GUIManager.Instance.CreateScrollView(parent, false, true, 8f, 10f, Jotunn.Managers.GUIManager.Instance.ValheimScrollbarHandleColorBlock,
                new Color(0.1568628f, 0.1019608f, 0.0627451f, 1f), w, h);
            scroll.name = name;
            Place(scroll, x, y, w, h);
            ScrollRect sr = scroll.GetComponent<ScrollRect>();
            // The ScrollRect may sit on the returned root or on a child, so both are searched.
            if (sr == null) sr = scroll.GetComponentInChildren<ScrollRect>(true);
            sr.scrollSensitivity = 40f;
            sr.horizontal = false;
            RectTransform content = sr.content;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            // The content spans the full width and grows downward from the top. Its zero size lets
            // the fitter below set the height.
            content.sizeDelta = Vector2.zero;
            VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>();
            if (layout == null) layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(6, 6, 6, 6);
            layout.spacing = 4f;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fitter = content.GetComponent<ContentSizeFitter>();
            if (fitter == null) fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // Preferred-size height makes the content as tall as its stacked children, so the
            // scroll range follows what was added.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return content;
        }

        /// <summary>A clickable list row with one text label.</summary>
        public static Image Row(RectTransform content, string text, int size, UnityAction onClick, out Text label)
        {
            var go = new GameObject("Row", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.layer = 5;
            go.transform.SetParent(content, false);
            Image bg = go.GetComponent<Image>();
            bg.color = RowBase;
            Button b = go.GetComponent<Button>();
            // The row's background is the button's target graphic, so hover and press tint it.
            b.targetGraphic = bg;
            b.navigation = new Navigation { mode = Navigation.Mode.None };
            if (onClick != null) b.onClick.AddListener(onClick);
            VerticalLayoutGroup layout = go.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 6, 6);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            label = Txt(go.transform, text, size, Beige, Jotunn.Managers.GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.raycastTarget = false;
            // Rows are at least 30 high, and taller labels grow the row through its own layout
            // group.
            go.GetComponent<LayoutElement>().minHeight = 30f;
            return bg;
        }

        public static bool IsTyping
        {
            get
            {
                if (EventSystem.current == null || EventSystem.current.currentSelectedGameObject == null) return false;
                InputField field = EventSystem.current.currentSelectedGameObject.GetComponent<InputField>();
                // Selection alone is not enough; the selected object must hold an InputField that
                // currently has focus.
                return field != null && field.isFocused;
            }
        }

        public static void Clear(RectTransform content)
        {
            // Destroy is deferred to the end of the frame, so childCount does not drop until then.
            // Iterating backward keeps each index valid regardless.
            for (int i = content.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(content.GetChild(i).gameObject);
        }
    }
}
