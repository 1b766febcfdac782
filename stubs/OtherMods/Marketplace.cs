// Stand-in for the Marketplace plug-in (it cannot be had here): written from this project's calls — MarketplaceApi.IsReady
// and Credit, and MarketUI.IsOpen. A bank balance per player; the console line "market" opens the market and shows it.
using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using OtherMods;

namespace Marketplace
{
    [BepInPlugin("jalvazo.valheim.marketplace", "Marketplace", "1.3.0")]
    public class MarketplacePlugin : BaseUnityPlugin
    {
        internal static MarketplacePlugin Instance;

        void Awake()
        {
            Instance = this;
            MarketplaceApi.Bank.Clear();
            MarketUI.IsOpen = false;
            CommandManager.Instance.AddConsoleCommand(new MarketCommand());
        }

        void OnDestroy() { if (Instance == this) Instance = null; }
    }

    public static class MarketplaceApi
    {
        internal static readonly Dictionary<long, long> Bank = new Dictionary<long, long>();

        public static bool IsReady() => MarketplacePlugin.Instance != null && ZNet.instance != null;

        public static void Credit(long playerId, string playerName, long amount, string reason)
        {
            Bank[playerId] = Local.Get(Bank, playerId, 0L) + amount;
            MarketplacePlugin.Instance.Logger.LogInfo($"Bank: {playerName} +{amount} ({reason}), balance {Bank[playerId]}");
        }

        public static long Balance(long playerId) => Local.Get(Bank, playerId, 0L);
    }

    public static class MarketUI
    {
        public static bool IsOpen;
    }

    internal class MarketCommand : ConsoleCommand
    {
        public override string Name => "market";
        public override string Help => "market [close]: the market and your bank balance";

        public override void Run(string[] args)
        {
            MarketUI.IsOpen = !(args.Length > 0 && args[0] == "close");
            Local.Say(MarketUI.IsOpen ? $"Market open. Bank of {Local.Name}: {MarketplaceApi.Balance(Local.Pid)} coins." : "Market closed.");
        }
    }
}
