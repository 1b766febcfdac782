// Shared bits of the stand-ins for the other plug-ins (they cannot be had here): the local player and a console reply.
using System.Collections.Generic;

namespace OtherMods
{
    internal static class Local
    {
        public static long Pid => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        public static string Name => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
        public static void Say(string text) { if (Console.instance != null) Console.instance.Print(text); }

        public static V Get<K, V>(Dictionary<K, V> d, K key, V none) => d.TryGetValue(key, out V v) ? v : none;
    }
}
