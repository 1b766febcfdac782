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

    // A custom (Jotunn) command gets the line first, then the game's own commands.
    public bool TryRunCommand(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return false;
        AddString(line);
        if (Jotunn.Managers.CommandManager.Instance.TryRun(line)) return true;
        if (RunGameCommand(line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries))) return true;
        AddString("unknown command: " + line.Split(' ')[0]);
        return false;
    }

    // spawn PREFAB [n] (items into the inventory, anything else in front of the player), goto X Z, pos, tod 0..1 (-1 = off),
    // skiptime S, setkey KEY.
    bool RunGameCommand(string[] a)
    {
        Player p = Player.m_localPlayer;
        string cmd = a[0].ToLowerInvariant();
        switch (cmd)
        {
            case "spawn":
            {
                GameObject prefab = a.Length > 1 ? Host.FindPrefab(a[1]) : null;
                if (prefab == null) { AddString(a.Length > 1 ? "Missing object " + a[1] : "Usage: spawn PREFAB [amount]"); return true; }
                int n = a.Length > 2 && int.TryParse(a[2], out int k) ? Mathf.Max(1, k) : 1;
                Vector3 at = p != null ? p.transform.position + p.transform.forward * 2.5f : Vector3.zero;
                if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
                // Items go straight into the inventory here, while the game's spawn command puts
                // every prefab, items included, in the world in front of the player.
                if (prefab.GetComponent<ItemDrop>() != null && p != null)
                {
                    ItemDrop.ItemData item = p.GetInventory().AddItem(prefab, n);
                    AddString(item != null ? "Spawned " + n + " " + prefab.name + " into the inventory" : "No room for " + n + " " + prefab.name);
                    return true;
                }
                for (int i = 0; i < n; i++)
                {
                    Vector3 pos = at + new Vector3((i % 5) * 1.2f, 0f, (i / 5) * 1.2f);
                    if (ZoneSystem.instance != null) pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                    Quaternion rot = p != null ? Quaternion.LookRotation(-p.transform.forward) : Quaternion.identity;
                    Instantiate(prefab, pos, rot).SetActive(true);
                }
                AddString("Spawned " + (n > 1 ? n + " " : "") + prefab.name + " at " + Pos(at));
                return true;
            }
            case "goto":
            {
                if (p == null) { AddString("No local player"); return true; }
                if (a.Length < 3 || !Num(a[1], out float x) || !Num(a[a.Length - 1], out float z)) { AddString("Usage: goto X Z"); return true; }
                Vector3 pos = new Vector3(x, 0f, z);
                pos.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : 0f;
                p.TeleportTo(pos, p.transform.rotation, true);
                AddString("Teleported to " + Pos(pos));
                return true;
            }
            case "pos":
                AddString(p != null ? "Player position (X,Y,Z): " + Pos(p.transform.position) : "No local player");
                return true;
            case "tod":
            {
                if (EnvMan.instance == null || a.Length < 2 || !Num(a[1], out float t)) { AddString("Usage: tod 0..1 (-1 = normal time)"); return true; }
                EnvMan.instance.m_debugTimeOfDay = t >= 0f;
                EnvMan.instance.m_debugTime = Mathf.Clamp01(t);
                AddString(t >= 0f ? "Setting time of day: " + Mathf.Clamp01(t).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "Time of day back to normal");
                return true;
            }
            case "skiptime":
            {
                if (ZNet.instance == null) return false;
                float s = a.Length > 1 && Num(a[1], out float v) ? v : 240f;
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + s);
                AddString("Skipping " + s.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s" + (EnvMan.instance != null ? ", day " + EnvMan.instance.GetDay() : ""));
                return true;
            }
            case "setkey":
                if (ZoneSystem.instance == null || a.Length < 2) { AddString("Usage: setkey KEY"); return true; }
                ZoneSystem.instance.SetGlobalKey(a[1]);
                AddString("Setting global key " + a[1].ToLowerInvariant());
                return true;
        }
        return false;
    }

    static bool Num(string s, out float v) => float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);

    static string Pos(Vector3 p) => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", p.x, p.y, p.z);
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    void Awake() => instance = this;

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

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

    // Chat lines show on the screen, so they are printed too.
    public override void AddString(string text)
    {
        base.AddString(text);
        System.Console.WriteLine("[Chat] " + Host.Plain(text));
    }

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
