// Stand-in for the Favor of the Gods plug-in (it cannot be had here): written from this project's calls — GodsApi.GetPatron,
// AddFavor and LocalPatron, and GodsUI.IsOpen. A patron per player and favor per player and patron; the console line
// "gods [patron <god>]" opens the shrine, chooses a patron and shows the favor.
using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using OtherMods;

namespace Gods
{
    [BepInPlugin("jalvazo.valheim.gods", "Favor of the Gods", "1.0.1")]
    public class GodsPlugin : BaseUnityPlugin
    {
        internal static GodsPlugin Instance;

        void Awake()
        {
            Instance = this;
            GodsApi.Patrons.Clear();
            GodsApi.Favor.Clear();
            GodsUI.IsOpen = false;
            CommandManager.Instance.AddConsoleCommand(new GodsCommand());
        }

        void OnDestroy() { if (Instance == this) Instance = null; }
    }

    public static class GodsApi
    {
        internal static readonly string[] All = { "odin", "thor", "freya", "njord", "loki" };
        internal static readonly Dictionary<long, string> Patrons = new Dictionary<long, string>();
        internal static readonly Dictionary<string, float> Favor = new Dictionary<string, float>();

        public static string GetPatron(long playerId) => GodsPlugin.Instance != null ? Local.Get(Patrons, playerId, "") : "";

        // Favor goes to the player's patron; without one there is no one to give it to.
        public static float AddFavor(long playerId, string playerName, float amount, string reason)
        {
            string god = GetPatron(playerId);
            if (god.Length == 0 || amount <= 0f) return 0f;
            string key = playerId + ":" + god;
            Favor[key] = Local.Get(Favor, key, 0f) + amount;
            GodsPlugin.Instance.Logger.LogInfo($"Favor: {playerName} +{amount} with {god} ({reason}), now {Favor[key]}");
            return amount;
        }

        public static string LocalPatron() => GetPatron(Local.Pid);

        public static float FavorOf(long playerId, string god) => Local.Get(Favor, playerId + ":" + god, 0f);
    }

    public static class GodsUI
    {
        public static bool IsOpen;
    }

    internal class GodsCommand : ConsoleCommand
    {
        public override string Name => "gods";
        public override string Help => "gods [patron <odin|thor|freya|njord|loki>] [close]: the shrines";

        public override void Run(string[] args)
        {
            if (args.Length > 0 && args[0] == "close") { GodsUI.IsOpen = false; Local.Say("Shrines closed."); return; }
            GodsUI.IsOpen = true;
            if (args.Length > 1 && args[0] == "patron")
            {
                string god = args[1].ToLowerInvariant();
                if (System.Array.IndexOf(GodsApi.All, god) < 0) { Local.Say("No god called " + args[1] + "."); return; }
                GodsApi.Patrons[Local.Pid] = god;
            }
            string mine = GodsApi.LocalPatron();
            Local.Say(mine.Length == 0 ? "At the shrines. No patron yet: gods patron <god>."
                : $"At the shrines. Patron of {Local.Name}: {mine}, favor {GodsApi.FavorOf(Local.Pid, mine)}.");
        }
    }
}
