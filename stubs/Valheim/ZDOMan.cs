// Stand-in for Valheim's ZDOMan (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;
    private const int PageSize = 256;
    private readonly long m_sessionID;
    private uint m_nextID = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<int, List<ZDO>> m_objectsByPrefab = new Dictionary<int, List<ZDO>>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; }

    public static long GetSessionID() { return instance != null ? instance.m_sessionID : 0L; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(m_sessionID, m_nextID++);
        ZDO z = new ZDO(id, position, prefabHash);
        z.SetOwner(m_sessionID);
        Add(z);
        return z;
    }

    private void Add(ZDO z)
    {
        m_objectsByID[z.m_uid] = z;
        if (!m_objectsByPrefab.TryGetValue(z.GetPrefab(), out List<ZDO> list)) m_objectsByPrefab[z.GetPrefab()] = list = new List<ZDO>();
        list.Add(z);
    }

    public ZDO GetZDO(ZDOID id)
    {
        return !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        if (m_objectsByPrefab.TryGetValue(zdo.GetPrefab(), out List<ZDO> list)) list.Remove(zdo);
        zdo.Invalidate();
        if (ZNetScene.instance != null) ZNetScene.instance.OnZDODestroyed(zdo);
    }

    internal List<ZDO> GetAllZDOs() { return new List<ZDO>(m_objectsByID.Values); }

    // Appends the next page of matches; true once the last page has been handed out.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        if (!m_objectsByPrefab.TryGetValue(prefab.GetStableHashCode(), out List<ZDO> list) || index >= list.Count) return true;
        int n = Mathf.Min(PageSize, list.Count - index);
        zdos.AddRange(list.GetRange(index, n));
        index += n;
        return index >= list.Count;
    }

    internal void Save(ZPackage pkg)
    {
        List<ZDO> keep = new List<ZDO>();
        foreach (ZDO z in m_objectsByID.Values) if (z.Persistent) keep.Add(z);
        pkg.Write(m_nextID);
        pkg.Write(keep.Count);
        foreach (ZDO z in keep) z.Save(pkg);
    }

    internal void Load(ZPackage pkg)
    {
        m_nextID = pkg.ReadUInt();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            ZDO z = ZDO.Load(pkg);
            z.SetOwner(m_sessionID);
            Add(z);
        }
    }
}
