// Stand-in for Valheim's ZNetView (the game is not available here): written from this project's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    // Set by ZNetScene while it instantiates an object for a ZDO that exists already.
    internal static ZDO s_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    [NonSerialized] private ZDO m_zdo;
    [NonSerialized] private Dictionary<int, Action<long, ZPackage>> m_functions;
    private Dictionary<int, Action<long, ZPackage>> Functions => m_functions ??= new Dictionary<int, Action<long, ZPackage>>();

    private void Awake()
    {
        m_functions = null;
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else
        {
            if (ZDOMan.instance == null) return;
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    internal void ResetZDO() { m_zdo = null; }

    public void Register(string name, Action<long> f) { Functions[name.GetStableHashCode()] = ZRoutedRpc.Handler(f); }
    public void Register<T>(string name, Action<long, T> f) { Functions[name.GetStableHashCode()] = ZRoutedRpc.Handler(f); }
    public void Register<T, U>(string name, Action<long, T, U> f) { Functions[name.GetStableHashCode()] = ZRoutedRpc.Handler(f); }

    // To the object's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid() && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(int hash, long sender, ZPackage args)
    {
        if (Functions.TryGetValue(hash, out Action<long, ZPackage> f)) f(sender, args);
    }
}
