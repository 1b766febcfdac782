/*
 * Routed-RPC table for the village mod, plus the network helpers its handlers share. Register
 * binds each method name to a server-side or client-side handler on the routed RPC instance, and
 * ToServer sends calls to the id that ServerId finds. Handlers turn a sender uid into a player id,
 * name, position or admin status through Resolve, PositionOf and IsAdminSender; each of these
 * treats the local session id as the host's own player. On a client, admin status is asked of the
 * server and kept in static fields until ResetAdmin clears them. Gzip and Gunzip are a matching
 * UTF-8 text compression pair.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VikingsVillage
{
    internal static class Rpc
    {
        /// <summary>
        /// Routed method names. Register and the senders look handlers up by these strings, so both
        /// sides must use the same ones.
        /// </summary>
        public const string Request = "VV_Request";
        public const string ContentReq = "VV_ContentReq";
        public const string Act = "VV_Act";
        public const string Kill = "VV_Kill";
        public const string Keys = "VV_Keys";
        public const string Pin = "VV_Pin";
        public const string Event = "VV_Event";
        public const string Admin = "VV_Admin";
        public const string Reload = "VV_Reload";
        public const string AdminCheck = "VV_AdminCheck";
        public const string AdminState = "VV_AdminState";
        public const string State = "VV_State";
        public const string Content = "VV_Content";
        public const string Result = "VV_Result";
        public const string Deliver = "VV_Deliver";
        public const string Announce = "VV_Announce";

        /// <summary>
        /// Whether the server has told us we are an admin.
        /// </summary>
        public static bool ServerSaysAdmin;
        /// <summary>
        /// Set when any AdminState reply arrives, whatever its value. It stops LocalIsAdmin from
        /// asking again and chooses the message AdminDenied returns.
        /// </summary>
        public static bool AdminAnswered;

        /// <summary>
        /// Returns without binding anything when the routed RPC instance does not exist yet, so a
        /// call made before then leaves every name unbound. Server and client handlers are bound on
        /// every machine, and the quoted names have no constant in this class.
        /// </summary>
        public static void Register()
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            if (r == null) return;
            r.Register(Request, new Action<long>(VillageServer.RPC_Request));
            r.Register(ContentReq, new Action<long>(VillageServer.RPC_ContentRequest));
            r.Register<ZPackage>(Act, new Action<long, ZPackage>(VillageServer.RPC_Act));
            r.Register<ZPackage>(Kill, new Action<long, ZPackage>(VillageServer.RPC_Kill));
            r.Register<ZPackage>(Keys, new Action<long, ZPackage>(VillageServer.RPC_Keys));
            r.Register<string>(Pin, new Action<long, string>(VillageServer.RPC_Pin));
            r.Register<string>(Event, new Action<long, string>(VillageServer.RPC_Event));
            r.Register<string, int>("VV_CaravanNews", new System.Action<long, string, int>(Caravan.RPC_News));
            r.Register<ZPackage>("VV_Levels", new System.Action<long, ZPackage>(VillageLevels.RPC_Levels));
            r.Register<ZPackage>("VV_PlotGive", new System.Action<long, ZPackage>(VillageLevels.RPC_PlotGive));
            r.Register<ZPackage>("VV_Raid", new System.Action<long, ZPackage>(Caravan.RPC_Raid));
            r.Register<ZPackage>("VV_RaidPin", new System.Action<long, ZPackage>(Caravan.RPC_RaidPin));
            r.Register<string>(Admin, new Action<long, string>(VillageServer.RPC_Admin));
            r.Register(Reload, new Action<long>(VillageServer.RPC_Reload));
            r.Register(AdminCheck, new Action<long>(RPC_AdminCheck));
            r.Register<bool>(AdminState, new Action<long, bool>(RPC_AdminState));
            r.Register<ZPackage>(State, new Action<long, ZPackage>(VillageClient.RPC_State));
            r.Register<ZPackage>(Rpc.Content, new Action<long, ZPackage>(VillageClient.RPC_Content));
            r.Register<ZPackage>(Result, new Action<long, ZPackage>(VillageClient.RPC_Result));
            r.Register<ZPackage>(Deliver, new Action<long, ZPackage>(VillageClient.RPC_Deliver));
            r.Register<ZPackage>(Announce, new Action<long, ZPackage>(VillageClient.RPC_Announce));
        }

        /// <summary>
        /// On the server this is its own session id. On a client it is the server peer's uid. It is
        /// 0 when there is no network or no server peer yet, and callers treat 0 as no target.
        /// </summary>
        public static long ServerId()
        {
            if (ZNet.instance == null) return 0;
            if (ZNet.instance.IsServer()) return ZDOMan.GetSessionID();
            ZNetPeer sp = ZNet.instance.GetServerPeer();
            return sp != null ? sp.m_uid : 0;
        }

        public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// The call is dropped, not queued, when there is no routed RPC instance or ServerId is 0.
        /// </summary>
        public static void ToServer(string method, params object[] args)
        {
            long target = ServerId();
            if (ZRoutedRpc.instance == null || target == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(target, method, args);
        }

        /// <summary>
        /// The player id behind a sender uid. On the host, sender is the host's ZDOID.userID --
        /// not the player id -- so local players are handled separately.
        /// </summary>
        public static bool Resolve(long sender, out long pid, out string name)
        {
            pid = 0;
            name = "";
            // On the host, a call from itself carries its own session id, so the player comes from
            // the local Player object.
            if (sender == ZDOMan.GetSessionID())
            {
                if (Player.m_localPlayer == null) return false;
                pid = Player.m_localPlayer.GetPlayerID();
                name = Player.m_localPlayer.GetPlayerName();
                return pid != 0;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            // Prefers the player id stored on the peer's character object and falls back to the
            // peer's own id when that object is missing or holds 0. A final 0 makes the method
            // return false.
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo != null) pid = zdo.GetLong(ZDOVars.s_playerID, 0L);
            if (pid == 0) pid = peer.m_playerID;
            name = peer.m_playerName ?? "";
            return pid != 0;
        }

        /// <summary>
        /// Splits the same way as Resolve: the host's own calls use the local player's transform. A
        /// peer uses its character object's position, or its reference position when that object is
        /// not loaded. Only an unknown peer or a missing local player fails.
        /// </summary>
        public static bool PositionOf(long sender, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (sender == ZDOMan.GetSessionID())
            {
                if (Player.m_localPlayer == null) return false;
                pos = Player.m_localPlayer.transform.position;
                return true;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            pos = zdo != null ? zdo.GetPosition() : peer.m_refPos;
            return true;
        }

        /// <summary>
        /// Whether the player behind a sender uid is on the server's admin list.
        /// </summary>
        public static bool IsAdminSender(long sender)
        {
            // Any exception during the lookup counts as not admin.
            try
            {
                if (sender == ZDOMan.GetSessionID())
                    return ZNet.instance.LocalPlayerIsAdminOrHost();
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null || peer.m_socket == null) return false;
                string host = peer.m_socket.GetHostName() ?? "";
                if (ZNet.instance.IsAdmin(host)) return true;
                // Also try the id without its platform prefix, and with the Steam prefix.
                string bare = Bare(host);
                // Example: a host name "Steam_76" that fails as is gets tried as "76" and again as
                // "Steam_76". A name with no underscore is tried as is and then with the prefix.
                if (bare.Length > 0 && (ZNet.instance.IsAdmin(bare) || ZNet.instance.IsAdmin("Steam_" + bare)))
                    return true;
                // A console admin whose hostname differs from their player id can be added here.
                string[] extra = (Plugin.ExtraAdmins.Value ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Each entry is cut the same way, so "X_76" in the setting matches a peer whose
                // host name cuts to "76". An empty bare name never matches.
                for (int i = 0; i < extra.Length; i++)
                    if (Bare(extra[i]) == bare && bare.Length > 0) return true;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Trims, then drops everything up to and including the first underscore; null becomes
        /// empty. "A_B_C" gives "B_C", and "abc" stays "abc".
        /// </summary>
        private static string Bare(string id)
        {
            id = (id ?? "").Trim();
            int cut = id.IndexOf('_');
            return cut >= 0 ? id.Substring(cut + 1) : id;
        }

        /// <summary>
        /// Time the last AdminCheck was sent. Starting at -100 puts any Time.time more than 5
        /// seconds past it, so the first LocalIsAdmin call asks at once.
        /// </summary>
        private static float _adminAskAt = -100f;

        /// <summary>
        /// Returns true at once for a local admin or host, or after a positive server reply.
        /// Otherwise it returns false while the question is pending, so callers see false until
        /// AdminState lands.
        /// </summary>
        public static bool LocalIsAdmin()
        {
            try
            {
                if (ZNet.instance == null) return false;
                // Otherwise ask the server, at most every five seconds until it has answered.
                if (ZNet.instance.LocalPlayerIsAdminOrHost() || ServerSaysAdmin) return true;
                // Nothing is asked before a server id is known. Once any answer has arrived, a
                // negative one holds until ResetAdmin.
                if (!AdminAnswered && Time.time - _adminAskAt > 5f && ServerId() != 0)
                {
                    _adminAskAt = Time.time;
                    ToServer(AdminCheck);
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Restores the startup state, including the ask timer, so the next LocalIsAdmin call asks
        /// the server again straight away.
        /// </summary>
        public static void ResetAdmin()
        {
            ServerSaysAdmin = false;
            AdminAnswered = false;
            _adminAskAt = -100f;
        }

        /// <summary>
        /// Returns "?" when the local user cannot be read.
        /// </summary>
        public static string LocalId()
        {
            try { return UserInfo.GetLocalUser().UserId.ToString(); }
            catch { return "?"; }
        }

        /// <summary>
        /// Before any reply the message says the check is still running. After a negative reply it
        /// uses the key that is given the local user id.
        /// </summary>
        public static string AdminDenied()
        {
            return Loc.T(AdminAnswered ? "admin_only_id" : "admin_checking", LocalId());
        }

        /// <summary>
        /// Server side of the check. Non-server instances ignore it. A refusal is logged with the
        /// peer's name and host name, and the verdict goes back to the asker as AdminState in
        /// either case.
        /// </summary>
        private static void RPC_AdminCheck(long sender)
        {
            if (!IsServer) return;
            bool ok = IsAdminSender(sender);
            if (!ok)
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                Plugin.Log.LogInfo("Vikings Village: " +
                    (peer != null ? peer.m_playerName + " (" + (peer.m_socket != null ? peer.m_socket.GetHostName() : "?") + ")" : "player") +
                    " is not an admin. Add the ID to adminlist.txt or to the ExtraAdmins setting.");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AdminState, ok);
        }

        /// <summary>
        /// Stores the verdict and marks the question answered, which ends LocalIsAdmin's polling.
        /// </summary>
        private static void RPC_AdminState(long sender, bool ok)
        {
            ServerSaysAdmin = ok;
            AdminAnswered = true;
        }

        /// <summary>
        /// Everyone online: the host and connected clients, as player id + routed uid + position.
        /// Players not yet fully in the world have no character and are left out.
        /// </summary>
        public static List<OnlinePlayer> Online()
        {
            List<OnlinePlayer> list = new List<OnlinePlayer>();
            if (ZNet.instance == null) return list;
            // The local player is added only when this instance is not a dedicated server.
            if (Player.m_localPlayer != null && !ZNet.instance.IsDedicated())
            {
                OnlinePlayer me = new OnlinePlayer();
                me.Pid = Player.m_localPlayer.GetPlayerID();
                me.Uid = ZDOMan.GetSessionID();
                me.Name = Player.m_localPlayer.GetPlayerName();
                me.Pos = Player.m_localPlayer.transform.position;
                list.Add(me);
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers with no character yet are skipped. The id falls back from the character
                // object to the peer as in Resolve, and a peer still at 0 is skipped.
                if (peer.m_characterID.IsNone()) continue;
                OnlinePlayer o = new OnlinePlayer();
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null)
                {
                    o.Pid = zdo.GetLong(ZDOVars.s_playerID, 0L);
                    o.Pos = zdo.GetPosition();
                }
                else o.Pos = peer.m_refPos;
                if (o.Pid == 0) o.Pid = peer.m_playerID;
                if (o.Pid == 0) continue;
                o.Uid = peer.m_uid;
                o.Name = peer.m_playerName ?? "";
                list.Add(o);
            }
            return list;
        }

        /// <summary>
        /// Returns the default id when the platform layer throws.
        /// </summary>
        public static Splatform.PlatformUserID LocalPlatformId()
        {
            try { return Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID; }
            catch { return default(Splatform.PlatformUserID); }
        }

        /// <summary>
        /// The inner using closes the gzip stream before ToArray, which writes its final block;
        /// reading the buffer inside that block would give cut-off data. Null text compresses as
        /// empty.
        /// </summary>
        public static byte[] Gzip(string text)
        {
            byte[] raw = System.Text.Encoding.UTF8.GetBytes(text ?? "");
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress))
                    gz.Write(raw, 0, raw.Length);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Inverse of Gzip: reads in 16 KiB chunks until Read returns 0, then decodes the whole
        /// output as UTF-8.
        /// </summary>
        public static string Gunzip(byte[] data)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(data))
            using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
            using (System.IO.MemoryStream outMs = new System.IO.MemoryStream())
            {
                byte[] buf = new byte[16 * 1024];
                int n;
                while ((n = gz.Read(buf, 0, buf.Length)) > 0) outMs.Write(buf, 0, n);
                return System.Text.Encoding.UTF8.GetString(outMs.ToArray());
            }
        }
    }

    /// <summary>
    /// One entry from Online. Pid is the player id, Uid is the routed uid to send RPCs to, and Pos
    /// is the last known world position.
    /// </summary>
    internal class OnlinePlayer
    {
        public long Pid;
        public long Uid;
        public string Name = "";
        public Vector3 Pos;
    }
}
