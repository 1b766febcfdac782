// Stand-in for Valheim's HUD and menus (MessageHud, Hud, Menu, TextInput) (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// Builds the stand-in windows as plain uGUI trees (panels, labels, buttons), so they can be read and clicked.
static class GuiKit
{
    static int s_escapeFrame = -1;

    public static GameObject Panel(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    public static Text Label(Transform parent, string text)
    {
        var go = new GameObject("Text", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Text t = go.AddComponent<Text>();
        t.text = text;
        return t;
    }

    public static Button Button(Transform parent, string label, UnityAction onClick)
    {
        var go = new GameObject(label, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Button b = go.AddComponent<Button>();
        b.onClick.AddListener(onClick);
        Label(go.transform, label);
        return b;
    }

    public static void Clear(Transform parent)
    {
        for (int i = parent.childCount - 1; i >= 0; i--) Object.DestroyImmediate(parent.GetChild(i).gameObject);
    }

    public static string Items(Inventory inv)
    {
        var sb = new StringBuilder();
        foreach (ItemDrop.ItemData item in inv.GetAllItems()) sb.Append(' ').Append(ObjectKit.Localize(item.m_shared.m_name)).Append(" x").Append(item.m_stack).Append(',');
        return sb.Length == 0 ? " empty" : sb.ToString(0, sb.Length - 1);
    }

    // A window closed by Escape keeps the main menu from opening on the same key press.
    public static void TookEscape() => s_escapeFrame = Time.frameCount;

    public static bool EscapeTaken => s_escapeFrame == Time.frameCount;

    public static bool AnyOpen() => InventoryGui.IsVisible() || StoreGui.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || Console.IsVisible();
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public class Message
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public float m_time;
    }

    public static MessageHud instance;
    public float m_messageTime = 4f;
    public readonly List<Message> m_messages = new List<Message>();
    public string m_biomeFoundText = "";
    public float m_biomeFoundTime;

    void Awake() => instance = this;

    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// The icon and quiet arguments are ignored here, while Valheim shows the icon beside a
    /// top-left message.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool quiet = false, bool localize = true)
    {
        if (string.IsNullOrEmpty(text)) return;
        m_messages.Add(new Message { m_type = type, m_text = localize ? ObjectKit.Localize(text) : text, m_amount = amount, m_time = Time.time });
    }

    /// <summary>
    /// playStinger is ignored here; in Valheim it decides whether the biome music stinger plays
    /// with the banner.
    /// </summary>
    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        m_biomeFoundText = ObjectKit.Localize(text);
        m_biomeFoundTime = Time.time;
    }

    // What is on screen now: the banner, then the messages not yet faded.
    public List<string> GetShown()
    {
        var shown = new List<string>();
        if (m_biomeFoundText.Length > 0 && Time.time - m_biomeFoundTime < m_messageTime) shown.Add("[banner] " + m_biomeFoundText);
        foreach (Message m in m_messages) shown.Add("[" + m.m_type + "] " + m.m_text + (m.m_amount > 1 ? " x" + m.m_amount : ""));
        return shown;
    }

    void Update() => m_messages.RemoveAll(m => Time.time - m.m_time > m_messageTime);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;

    void Awake() => instance = this;

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    GameObject m_root;

    void Awake()
    {
        instance = this;
        m_root = GuiKit.Panel(transform, "Menu");
        GuiKit.Label(m_root.transform, "Menu");
        GuiKit.Button(m_root.transform, "Continue", Hide);
        m_root.SetActive(false);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;

    public void Show() => m_root.SetActive(true);

    public void Hide() => m_root.SetActive(false);

    // Escape opens the menu, or closes it again; a window that took the same key press goes first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape) || GuiKit.EscapeTaken) return;
        if (IsVisible()) Hide();
        else if (!GuiKit.AnyOpen()) Show();
    }
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

// The prompt that asks for a line of text (a sign's words).
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public InputField m_inputField;
    Text m_topic;
    GameObject m_panel;
    TextReceiver m_receiver;

    void Awake()
    {
        instance = this;
        m_panel = GuiKit.Panel(transform, "TextInput");
        m_topic = GuiKit.Label(m_panel.transform, "");
        var field = new GameObject("Input", typeof(RectTransform));
        field.transform.SetParent(m_panel.transform, false);
        m_inputField = field.AddComponent<InputField>();
        GuiKit.Button(m_panel.transform, "OK", OnEnter);
        GuiKit.Button(m_panel.transform, "Cancel", Hide);
        m_panel.SetActive(false);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_panel.activeSelf;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_receiver = sign;
        m_topic.text = ObjectKit.Localize(topic);
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
        m_panel.SetActive(true);
    }

    public void OnEnter()
    {
        string text = m_inputField.text;
        if (m_inputField.characterLimit > 0 && text.Length > m_inputField.characterLimit) text = text.Substring(0, m_inputField.characterLimit);
        if (m_receiver != null) m_receiver.SetText(text);
        Hide();
    }

    public void Hide()
    {
        m_receiver = null;
        m_panel.SetActive(false);
    }

    void Update()
    {
        if (!IsVisible()) return;
        if (Input.GetKeyDown(KeyCode.Return)) OnEnter();
        else if (Input.GetKeyDown(KeyCode.Escape)) { GuiKit.TookEscape(); Hide(); }
    }
}
