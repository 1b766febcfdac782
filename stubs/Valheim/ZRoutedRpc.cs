// Stand-in for Valheim's ZRoutedRpc (the game is not available here): written from this project's calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public class ZRoutedRpc
{
    /// <summary>
    /// Nothing in this stub assigns instance, so it stays null until other code sets it; the game's
    /// ZRoutedRpc sets it in its own constructor.
    /// </summary>
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = Handler(f); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = Handler(f); }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name.GetStableHashCode()] = Handler(f); }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        Route(ZDOMan.GetSessionID(), targetPeerID, targetZDO, methodName, parameters);
    }

    // One routed message: the arguments go into a package; a copy goes to every peer it is for
    // (kept in the peer's m_received) and, when it is for everybody or for this session, it is
    // handled here at once. A test can call this with a peer's uid as sender to act as that peer.
    public void Route(long sender, long target, ZDOID targetZDO, string methodName, object[] parameters)
    {
        ZPackage args = new ZPackage();
        WriteArgs(args, parameters);
        byte[] data = args.GetArray();
        if (ZNet.instance != null)
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if ((target == Everybody || target == peer.m_uid) && peer.m_uid != sender)
                    peer.m_received.Add(new KeyValuePair<string, ZPackage>(methodName, new ZPackage(data)));
        if (target != Everybody && target != ZDOMan.GetSessionID()) return;
        int hash = methodName.GetStableHashCode();
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(hash, out Action<long, ZPackage> f)) f(sender, new ZPackage(data));
            return;
        }
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(targetZDO) : null;
        ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null) view.HandleRoutedRPC(hash, sender, new ZPackage(data));
    }

    internal static Action<long, ZPackage> Handler(Delegate f)
    {
        ParameterInfo[] ps = f.GetType().GetMethod("Invoke").GetParameters();
        return (sender, pkg) =>
        {
            object[] args = new object[ps.Length];
            args[0] = sender;
            for (int i = 1; i < args.Length; i++) args[i] = ReadArg(pkg, ps[i].ParameterType);
            try { f.DynamicInvoke(args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        };
    }

    // Arguments of types the package does not know are held by reference (local delivery only).
    private static readonly Dictionary<int, object> s_byReference = new Dictionary<int, object>();
    private static int s_nextReference;

    internal static void WriteArgs(ZPackage pkg, object[] args)
    {
        foreach (object a in args ?? Array.Empty<object>())
        {
            switch (a)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Enum v: pkg.Write(Convert.ToInt32(v)); break;
                case string[] v: pkg.Write(v.Length); foreach (string s in v) pkg.Write(s); break;
                default:
                    MethodInfo ser = a?.GetType().GetMethod("Serialize", new[] { typeof(ZPackage) });
                    if (ser != null) { ZPackage inner = new ZPackage(); ser.Invoke(a, new object[] { inner }); pkg.Write(inner); }
                    else { pkg.Write(++s_nextReference); s_byReference[s_nextReference] = a; }
                    break;
            }
        }
    }

    internal static object ReadArg(ZPackage pkg, Type t)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t.IsEnum) return Enum.ToObject(t, pkg.ReadInt());
        if (t == typeof(string[]))
        {
            string[] a = new string[pkg.ReadInt()];
            for (int i = 0; i < a.Length; i++) a[i] = pkg.ReadString();
            return a;
        }
        MethodInfo des = t.GetMethod("Deserialize", new[] { typeof(ZPackage) });
        if (des != null && t.GetMethod("Serialize", new[] { typeof(ZPackage) }) != null)
        {
            object o = Activator.CreateInstance(t);
            des.Invoke(o, new object[] { pkg.ReadPackage() });
            return o;
        }
        int key = pkg.ReadInt();
        s_byReference.Remove(key, out object held);
        return held;
    }
}
