// Stand-in for Jotunn's GUIManager (Jotunn is not available here): written from this project's calls. Builders return real GameObject trees; fonts and sprites are inert.
using System;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager _instance;
        public static GUIManager Instance => _instance ??= new GUIManager();

        // Host hook: set for a dedicated server (no screen).
        public static bool Headless;
        /// <summary>
        /// Jotunn reports headless when the graphics device is the null device, while this stub
        /// only returns the flag that the host sets.
        /// </summary>
        public static bool IsHeadless() => Headless;

        private static GameObject _front, _back;
        private static int _blockCount;

        // Every screen-space window of the plug-ins hangs under these two canvases (front above back).
        public static GameObject CustomGUIFront => Headless ? null : Root(ref _front, "CustomGUIFront");
        public static GameObject CustomGUIBack => Headless ? null : Root(ref _back, "CustomGUIBack");

        // Host hook: true while an open window has taken the player's input.
        public static bool InputBlocked => _blockCount > 0;

        public static void BlockInput(bool block) => _blockCount = Math.Max(0, _blockCount + (block ? 1 : -1));

        internal static void Reset()
        {
            if (_front != null) Object.DestroyImmediate(_front);
            if (_back != null) Object.DestroyImmediate(_back);
            _front = _back = null;
            _blockCount = 0;
            _instance = null;
        }

        /// <summary>
        /// Each canvas is built on first use and kept across scene loads by DontDestroyOnLoad,
        /// whereas Jotunn recreates CustomGUIFront and CustomGUIBack inside the game's GUI on every
        /// scene change.
        /// </summary>
        private static GameObject Root(ref GameObject field, string name)
        {
            if (field == null)
            {
                field = new GameObject(name, typeof(RectTransform), typeof(Canvas));
                field.layer = 5;
                ((RectTransform)field.transform).sizeDelta = new Vector2(1920f, 1080f);
                Object.DontDestroyOnLoad(field);
            }
            return field;
        }

        private Font _averia, _averiaBold, _norse;
        public Font AveriaSerif => MakeFont(ref _averia, "AveriaSerifLibre-Regular");
        public Font AveriaSerifBold => MakeFont(ref _averiaBold, "AveriaSerifLibre-Bold");
        public Font NorseBold => MakeFont(ref _norse, "Norsebold");

        private static Font MakeFont(ref Font field, string name)
        {
            if (field == null) field = new Font { name = name };
            return field;
        }

        public Color ValheimOrange => new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimYellow => new Color(1f, 0.82f, 0.3f, 1f);
        public Color ValheimBeige => new Color(0.9f, 0.85f, 0.72f, 1f);

        public ColorBlock ValheimScrollbarHandleColorBlock => new ColorBlock
        {
            normalColor = new Color(0.84f, 0.53f, 0.22f, 1f),
            highlightedColor = new Color(1f, 0.69f, 0.32f, 1f),
            pressedColor = new Color(0.62f, 0.38f, 0.15f, 1f),
            selectedColor = new Color(0.84f, 0.53f, 0.22f, 1f),
            disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };

        private static GameObject Make(string name, Transform parent, params Type[] components)
        {
            var go = new GameObject(name, components);
            go.layer = 5;
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        private static RectTransform Place(GameObject go, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return rt;
        }

        // Fills the parent, inset by the given margins.
        private static void Stretch(GameObject go, float insetX, float insetY)
        {
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(-2f * insetX, -2f * insetY);
        }

        /// <summary>
        /// The outline and outlineColor arguments are ignored here, whereas Jotunn adds an Outline
        /// effect in that colour when outline is true.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = Make("Text", parent, typeof(RectTransform), typeof(Text));
            Place(go, anchorMin, anchorMax, position, width, height);
            var t = go.GetComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            if (addContentSizeFitter)
            {
                var fitter = go.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = Make("Button", parent, typeof(RectTransform), typeof(Image), typeof(Button));
            Place(go, anchorMin, anchorMax, position, width, height);
            var img = go.GetComponent<Image>();
            img.color = new Color(0.45f, 0.3f, 0.17f, 1f);
            go.GetComponent<Button>().targetGraphic = img;
            var label = CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, ValheimBeige, true, Color.black, 0f, 0f, false);
            Stretch(label, 4f, 2f);
            label.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            var go = Make("InputField", parent, typeof(RectTransform), typeof(Image), typeof(InputField));
            Place(go, anchorMin, anchorMax, position, width, height);
            var img = go.GetComponent<Image>();
            img.color = new Color(0.1f, 0.07f, 0.04f, 0.9f);

            var placeholder = CreateText(placeholderText, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, fontSize, new Color(0.6f, 0.6f, 0.6f, 0.8f), false, Color.black, 0f, 0f, false);
            placeholder.name = "Placeholder";
            Stretch(placeholder, 8f, 4f);
            placeholder.GetComponent<Text>().alignment = TextAnchor.MiddleLeft;

            var textGo = CreateText("", go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, fontSize, Color.white, false, Color.black, 0f, 0f, false);
            Stretch(textGo, 8f, 4f);
            var text = textGo.GetComponent<Text>();
            text.alignment = TextAnchor.MiddleLeft;
            text.supportRichText = false;

            var field = go.GetComponent<InputField>();
            field.targetGraphic = img;
            field.textComponent = text;
            field.placeholder = placeholder.GetComponent<Text>();
            field.contentType = contentType;
            return go;
        }

        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar, float handleSize,
            float handleDistanceToBorder, ColorBlock handleColors, Color slidingAreaBackgroundColor, float width, float height)
        {
            var go = Make("ScrollView", parent, typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            Place(go, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height);
            go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.2f);

            float barSpace = handleSize + 2f * handleDistanceToBorder;
            var viewport = Make("Viewport", go.transform, typeof(RectTransform), typeof(Image));
            var vrt = (RectTransform)viewport.transform;
            vrt.anchorMin = Vector2.zero;
            vrt.anchorMax = Vector2.one;
            vrt.pivot = new Vector2(0f, 1f);
            vrt.anchoredPosition = Vector2.zero;
            vrt.sizeDelta = new Vector2(showVerticalScrollbar ? -barSpace : 0f, showHorizontalScrollbar ? -barSpace : 0f);
            viewport.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

            var content = Make("Content", viewport.transform, typeof(RectTransform));
            var crt = (RectTransform)content.transform;
            crt.anchorMin = new Vector2(0f, 1f);
            crt.anchorMax = new Vector2(1f, 1f);
            crt.pivot = new Vector2(0.5f, 1f);
            crt.anchoredPosition = Vector2.zero;
            crt.sizeDelta = Vector2.zero;

            var sr = go.GetComponent<ScrollRect>();
            sr.viewport = vrt;
            sr.content = crt;
            sr.horizontal = showHorizontalScrollbar;

            if (showVerticalScrollbar)
                Bar(go, "Scrollbar Vertical", new Vector2(1f, 0f), Vector2.one, new Vector2(-handleDistanceToBorder - handleSize / 2f, 0f),
                    new Vector2(handleSize, -2f * handleDistanceToBorder), handleColors, slidingAreaBackgroundColor);
            if (showHorizontalScrollbar)
                Bar(go, "Scrollbar Horizontal", Vector2.zero, new Vector2(1f, 0f), new Vector2(0f, handleDistanceToBorder + handleSize / 2f),
                    new Vector2(-2f * handleDistanceToBorder, handleSize), handleColors, slidingAreaBackgroundColor);
            return go;
        }

        // Looks only: a track with a handle, no dragging.
        private static void Bar(GameObject scroll, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size,
            ColorBlock handleColors, Color background)
        {
            var bar = Make(name, scroll.transform, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)bar.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            bar.GetComponent<Image>().color = background;
            var handle = Make("Handle", bar.transform, typeof(RectTransform), typeof(Image));
            Stretch(handle, 0f, 0f);
            handle.GetComponent<Image>().color = handleColors.normalColor;
        }

        /// <summary>
        /// The draggable flag is ignored here; Jotunn adds a drag-window component to the panel
        /// when it is set.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            var go = Make("Woodpanel", parent, typeof(RectTransform), typeof(Image));
            Place(go, anchorMin, anchorMax, position, width, height);
            go.GetComponent<Image>().color = new Color(0.36f, 0.24f, 0.13f, 0.97f);
            return go;
        }
    }
}
