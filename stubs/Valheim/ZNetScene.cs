// Stand-in for Valheim's ZNetScene (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    // Filled before the scene object is activated; Awake registers them by name hash.
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        m_prefabs.Add(TerrainComp.CreatePrefab());
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[GetPrefabHash(prefab)] = prefab;
        Jotunn.Managers.PrefabManager.Instance.OnSceneAwake(this);
    }

    // Objects for the ZDOs of a loaded world.
    private void Start() { CreateObjects(); }

    /// <summary>
    /// Owned instances' transforms go into their ZDOs every frame here; in the game a
    /// ZSyncTransform component on the object does this.
    /// </summary>
    private void LateUpdate()
    {
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
        {
            if (kv.Value == null || !kv.Key.IsOwner()) continue;
            kv.Key.SetPosition(kv.Value.transform.position);
            kv.Key.SetRotation(kv.Value.transform.rotation);
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public int GetPrefabHash(GameObject prefab) { return Utils.GetPrefabName(prefab).GetStableHashCode(); }
    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null; }

    public ZNetView FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = ZDOMan.instance != null ? FindInstance(ZDOMan.instance.GetZDO(id)) : null;
        return view != null ? view.gameObject : null;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_initZDO = zdo;
        GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.s_initZDO = null;
        return go;
    }

    /// <summary>
    /// Every ZDO without an object gets one, however far away; the game creates only those in the
    /// active area near the player.
    /// </summary>
    public void CreateObjects()
    {
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
            if (FindInstance(zdo) == null) CreateObject(zdo);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }
    internal void RemoveInstance(ZDO zdo) { m_instances.Remove(zdo); }

    internal void OnZDODestroyed(ZDO zdo)
    {
        ZNetView view = FindInstance(zdo);
        m_instances.Remove(zdo);
        if (view == null) return;
        view.ResetZDO();
        Object.Destroy(view.gameObject);
    }
}
