// Stand-in for Valheim's Minimap (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon3, EventArea }

    public enum MapMode { None, Small, Large }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public readonly List<PinData> m_pins = new List<PinData>();

    void Awake() => instance = this;

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode) => m_mode = mode;

    /// <summary>
    /// Only records the pin here; nothing is drawn, unlike Valheim's map, which shows its icon.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    // M opens and closes the large map; Escape closes it.
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.M) && (IsOpen() || !GuiKit.AnyOpen())) SetMapMode(IsOpen() ? MapMode.Small : MapMode.Large);
        else if (IsOpen() && Input.GetKeyDown(KeyCode.Escape)) { GuiKit.TookEscape(); SetMapMode(MapMode.Small); }
    }
}
