// Stand-in for the Guilds plug-in (it cannot be had here): written from this project's calls — GuildsApi.GetGuildTag,
// AddGuildXp and LocalInGuild, and GuildUI.IsOpen. A guild per player and XP per guild; the console line
// "guild [join <TAG>|leave]" opens the guild window, joins or leaves and shows the XP.
using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using OtherMods;

namespace Guilds
{
    [BepInPlugin("jalvazo.valheim.guilds", "Guilds", "1.2.5")]
    public class GuildsPlugin : BaseUnityPlugin
    {
        internal static GuildsPlugin Instance;

        void Awake()
        {
            Instance = this;
            GuildsApi.Members.Clear();
            GuildsApi.Xp.Clear();
            GuildUI.IsOpen = false;
            CommandManager.Instance.AddConsoleCommand(new GuildCommand());
        }

        void OnDestroy() { if (Instance == this) Instance = null; }
    }

    public static class GuildsApi
    {
        internal static readonly Dictionary<long, string> Members = new Dictionary<long, string>();
        internal static readonly Dictionary<string, long> Xp = new Dictionary<string, long>();

        public static string GetGuildTag(long playerId) => GuildsPlugin.Instance != null ? Local.Get(Members, playerId, "") : "";

        // The XP goes to the player's guild; a player outside any guild earns none.
        public static long AddGuildXp(long playerId, long amount, string reason)
        {
            string tag = GetGuildTag(playerId);
            if (tag.Length == 0 || amount <= 0) return 0;
            Xp[tag] = Local.Get(Xp, tag, 0L) + amount;
            GuildsPlugin.Instance.Logger.LogInfo($"Guild [{tag}] +{amount} XP ({reason}), now {Xp[tag]}");
            return amount;
        }

        public static bool LocalInGuild() => GetGuildTag(Local.Pid).Length > 0;
    }

    public static class GuildUI
    {
        public static bool IsOpen;
    }

    internal class GuildCommand : ConsoleCommand
    {
        public override string Name => "guild";
        public override string Help => "guild [join <TAG>|leave|close]: your guild and its XP";

        public override void Run(string[] args)
        {
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (sub == "close") { GuildUI.IsOpen = false; Local.Say("Guild window closed."); return; }
            GuildUI.IsOpen = true;
            if (sub == "join" && args.Length > 1) GuildsApi.Members[Local.Pid] = args[1].ToUpperInvariant();
            else if (sub == "leave") GuildsApi.Members.Remove(Local.Pid);
            string tag = GuildsApi.GetGuildTag(Local.Pid);
            Local.Say(tag.Length == 0 ? "Guilds: you are in no guild (guild join <TAG>)."
                : $"Guild [{tag}]: {Local.Get(GuildsApi.Xp, tag, 0L)} XP.");
        }
    }
}
