// Stand-in for Valheim's ObjectDB and Recipe (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using UnityEngine;

// The item prefabs and recipes, found by prefab name or its hash. Custom items join on Awake.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    int m_registered = -1;

    void Awake()
    {
        instance = this;
        UpdateRegisters();
        Jotunn.Managers.ItemManager.Instance.OnObjectDBAwake(this);
        UpdateRegisters();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject go in m_items)
            if (go != null) m_itemByHash[Utils.GetPrefabName(go).GetStableHashCode()] = go;
        m_registered = m_items.Count;
    }

    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_registered != m_items.Count) UpdateRegisters();
        return m_itemByHash.TryGetValue(hash, out GameObject go) && go != null ? go : null;
    }
}
