// Stand-in for Valheim's ZNet and ZNetPeer (the game is not available here): written from this project's calls.
// A listen server: the host plays in the same process; other peers exist only when a test adds them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetPeer
{
    public class Socket
    {
        public string m_hostName = "";
        public string GetHostName() { return m_hostName; }
    }

    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public long m_playerID;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public Socket m_socket;
    // What was routed to this peer: method name and its argument package.
    public readonly List<KeyValuePair<string, ZPackage>> m_received = new List<KeyValuePair<string, ZPackage>>();
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // Set by the host before the world starts.
    public static string Root = ".";
    public static string WorldName = "Village";
    public static bool Dedicated;
    public static bool Guest;
    private const long SessionID = 1000001L;
    // A new world starts on day 1, in the morning.
    private const double StartTime = EnvMan.DayLength * 1.3;

    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime = StartTime;
    // The world's global keys; ZoneSystem works on this same list.
    internal readonly List<string> m_globalKeys = new List<string>();

    private string WorldFile => Path.Combine(Root, "worlds", WorldName + ".db");

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan(SessionID);
        ZRoutedRpc.instance = new ZRoutedRpc();
        if (!File.Exists(WorldFile)) return;
        ZPackage pkg = new ZPackage(File.ReadAllBytes(WorldFile));
        pkg.ReadInt();
        m_netTime = pkg.ReadDouble();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_globalKeys.Add(pkg.ReadString());
        ZDOMan.instance.Load(pkg);
    }

    private void Update() { m_netTime += Time.deltaTime; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (ZDOMan.instance != null)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(m_netTime);
            pkg.Write(m_globalKeys.Count);
            foreach (string k in m_globalKeys) pkg.Write(k);
            ZDOMan.instance.Save(pkg);
            Directory.CreateDirectory(Path.GetDirectoryName(WorldFile));
            File.WriteAllBytes(WorldFile, pkg.GetArray());
        }
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }

    public bool IsServer() { return true; }
    public bool IsDedicated() { return Dedicated; }
    public string GetWorldName() { return WorldName; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public ZNetPeer GetServerPeer() { return null; }
    public ZNetPeer GetPeer(long uid) { return m_peers.Find(p => p.m_uid == uid); }

    public double GetTimeSeconds() { return m_netTime; }
    public DateTime GetTime() { return new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond)); }
    public void SetNetTime(double seconds) { m_netTime = seconds; }

    // adminlist.txt in the root: one id a line, '//' starts a comment; "Steam_123" also matches "123".
    public bool IsAdmin(string id)
    {
        string file = Path.Combine(Root, "adminlist.txt");
        if (string.IsNullOrEmpty(id) || !File.Exists(file)) return false;
        string bare = id.Substring(id.IndexOf('_') + 1);
        foreach (string line in File.ReadAllLines(file))
        {
            string entry = line.Trim();
            if (entry.Length > 0 && !entry.StartsWith("//") && (entry == id || entry == bare)) return true;
        }
        return false;
    }

    public bool LocalPlayerIsAdminOrHost()
    {
        return !Guest || IsAdmin(Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString());
    }
}
