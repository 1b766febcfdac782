// Stand-in for Valheim's Terminal, Console and Chat (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using UnityEngine;

// A text window with its lines; typed lines go to the commands.
public class Terminal : MonoBehaviour
{
    public List<string> m_chatBuffer = new List<string>();
    public int m_maxBufferLength = 300;
    public bool m_focused;

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > m_maxBufferLength) m_chatBuffer.RemoveAt(0);
    }

    // A custom (Jotunn) command gets the line first; the game's own commands are not here yet.
    public bool TryRunCommand(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return false;
        AddString(line);
        if (Jotunn.Managers.CommandManager.Instance.TryRun(line)) return true;
        AddString("unknown command: " + line.Split(' ')[0]);
        return false;
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    void Awake() => instance = this;

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void SetVisible(bool visible) => m_visible = m_focused = visible;

    public override void AddString(string text)
    {
        base.AddString(text);
        System.Console.WriteLine(text);
    }

    public void Print(string text) => AddString(text);
}

public class Chat : Terminal
{
    // Words over someone's head.
    public class NpcText
    {
        public GameObject m_gameObject;
        public Vector3 m_offset;
        public float m_cullDistance;
        public float m_timeout;
        public string m_topic;
        public string m_text;
        public bool m_large;
    }

    public static Chat instance;
    public readonly List<NpcText> m_npcTexts = new List<NpcText>();

    void Awake() => instance = this;

    void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_focused;

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        ClearNpcText(talker);
        m_npcTexts.Add(new NpcText
        {
            m_gameObject = talker, m_offset = offset, m_cullDistance = cullDistance, m_timeout = Time.time + ttl,
            m_topic = ObjectKit.Localize(topic), m_text = ObjectKit.Localize(text), m_large = large
        });
    }

    public void ClearNpcText(GameObject talker) => m_npcTexts.RemoveAll(t => t.m_gameObject == talker);

    void Update() => m_npcTexts.RemoveAll(t => t.m_gameObject == null || Time.time > t.m_timeout);
}
