/*
 * Entry point of the plugin. Awake binds every config entry, loads the embedded content as the
 * current content until the server replaces it, applies the Harmony patches and registers prefabs,
 * markers, shops and the console command. Update ticks the server once per second on the host, and
 * on clients with graphics it ticks the UI modules every frame. It then routes keys so that only
 * the foremost open window reacts, and the open hotkeys work only while nothing else has focus.
 * Language changes, seen through the config event or a periodic poll, reparse the content and
 * rebuild every window.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace VikingsVillage
{
    /// <summary>
    /// Jotunn is a hard dependency, and connecting players must have this mod at a matching minor
    /// version. The soft dependencies make those plugins load first when installed, but they are
    /// not required.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [BepInDependency("jalvazo.valheim.gods",         BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("jalvazo.valheim.guilds",       BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("jalvazo.valheim.marketplace",  BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.TradersExtended",     BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches made
        /// under this id.
        /// </summary>
        public const string PluginGUID = "jalvazo.valheim.vikingsvillage";
        public const string PluginName = "Vikings Village";
        public const string PluginVersion = "0.2.4";
        public const string DiscordUrl = "https://discord.gg/example-invite";

        public static Plugin Instance;
        public static ManualLogSource Log;

        /// <summary>
        /// Replaced in Awake by the parsed embedded files. If that parse throws, this empty
        /// instance stays in place.
        /// </summary>
        internal static Content LocalContent = new Content(); // embedded defaults — fallback used before anything else loads

        private Harmony _harmony;
        /// <summary>
        /// Static handle to the same Harmony object for other classes. It is null until Awake has
        /// applied the patches.
        /// </summary>
        internal static Harmony HarmonyInstance;
        /// <summary>
        /// Seconds gathered toward the next one-second server tick.
        /// </summary>
        private float _serverTick;

        // Config
        public static ConfigEntry<VillageLanguage> Language;
        public static ConfigEntry<KeyboardShortcut> JournalKey;
        public static ConfigEntry<KeyboardShortcut> ArchitectKey;
        public static ConfigEntry<bool> ShowTracker;
        public static ConfigEntry<float> TrackerOffsetY;
        public static ConfigEntry<float> TypingSpeed;
        public static ConfigEntry<bool> Bubbles;
        public static ConfigEntry<bool> AlwaysShowMarkers;
        public static ConfigEntry<bool> DebugLog;
        public static ConfigEntry<string> DefaultVillageName;
        public static ConfigEntry<int> MaxVillagers;
        public static ConfigEntry<float> GuardRespawnMinutes;
        public static ConfigEntry<float> BarkInterval;
        public static ConfigEntry<string> HammerCategory;
        public static ConfigEntry<bool> WorkersHarvestForReal;
        public static ConfigEntry<int> WorkerYield;
        public static ConfigEntry<int> StockpileLimit;
        public static ConfigEntry<float> HuntsmanDamage;
        public static ConfigEntry<string> ExtraAdmins;
        public static ConfigEntry<string> RepTiers;
        public static ConfigEntry<bool> CoinsToBank;
        public static ConfigEntry<float> RewardMultiplier;
        public static ConfigEntry<int> ContractsPerDay;
        public static ConfigEntry<int> SideQuestsOffered;
        public static ConfigEntry<float> SideQuestRotationMinutes;
        public static ConfigEntry<bool> GodsRewards;
        public static ConfigEntry<bool> GuildRewards;
        public static ConfigEntry<bool> AnnounceSaga;
        public static ConfigEntry<bool> NewcomerMapPin;
        public static ConfigEntry<int> DailyRepLimit;
        public static ConfigEntry<int> DailySideQuests;
        public static ConfigEntry<bool> RaidsEnabled;
        public static ConfigEntry<float> RaidChance;
        public static ConfigEntry<float> RaidMinutes;
        public static ConfigEntry<int> RaidCoins;
        public static ConfigEntry<int> RaidRep;
        public static ConfigEntry<bool> CaravanEnabled;
        public static ConfigEntry<float> CaravanIntervalMinutes;
        public static ConfigEntry<float> CaravanStayMinutes;
        public static ConfigEntry<int> MaxBlueprintPieces;
        public static ConfigEntry<float> SiteCostMultiplier;
        public static ConfigEntry<bool> Protect;
        public static ConfigEntry<bool> ProtectContainers;
        public static ConfigEntry<bool> ShowVillageName;

        /// <summary>
        /// Starts at "?" so the first OnLanguageChanged call goes ahead unless Content.ClientLang
        /// itself returns "?".
        /// </summary>
        private static string _lastLang = "?";

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Config.Bind returns the value stored in the config file when one exists, and the
            // default otherwise. The numbered section names group the entries.
            Language = Config.Bind("1 - Client", "LanguageMode", VillageLanguage.Auto,
                "Language of the village (windows, dialogues, tasks, tales, speech bubbles): " +
                "Auto (same as the game), English, Polish or Vietnamese (Tiếng Việt).");
            // Rebuilds right away when the setting is edited, without waiting for the frame poll
            // in Update.
            Language.SettingChanged += (sender, args) => OnLanguageChanged();
            JournalKey = Config.Bind("1 - Client", "JournalKey", new KeyboardShortcut(KeyCode.F4),
                "Opens the saga journal (tasks, contracts, tales, village standing).");
            // Uses the same main key as the journal, F4, with LeftControl added as a modifier. The
            // order of checks in Update depends on this.
            ArchitectKey = Config.Bind("1 - Client", "ArchitectKey", new KeyboardShortcut(KeyCode.F4, KeyCode.LeftControl),
                "Admins: opens the architect (ready-made buildings).");
            // Any stored binding whose main key is F5 is rewritten to the F4 defaults at every
            // start, so F5 cannot be kept as the main key for either window.
            if (JournalKey.Value.MainKey == KeyCode.F5) JournalKey.Value = new KeyboardShortcut(KeyCode.F4);
            if (ArchitectKey.Value.MainKey == KeyCode.F5) ArchitectKey.Value = new KeyboardShortcut(KeyCode.F4, KeyCode.LeftControl);
            ShowTracker = Config.Bind("1 - Client", "ShowPinnedTasks", true,
                "Show pinned tasks on the right side of the screen.");
            // The AcceptableValueRange limits the value to 0 through 1200. Other ranged entries
            // below work the same way.
            TrackerOffsetY = Config.Bind("1 - Client", "PinnedTasksTop", 300f,
                new ConfigDescription("Distance of the pinned tasks from the top of the screen (pixels, below the minimap).", new AcceptableValueRange<float>(0f, 1200f)));
            TypingSpeed = Config.Bind("1 - Client", "DialogueTypingSpeed", 90f,
                new ConfigDescription("Letters per second when villagers speak in the dialogue window (0 = instant).", new AcceptableValueRange<float>(0f, 1000f)));
            Bubbles = Config.Bind("1 - Client", "SpeechBubbles", true,
                "Villagers say things in speech bubbles above their heads.");
            AlwaysShowMarkers = Config.Bind("1 - Client", "AlwaysShowMarkers", false,
                "Admins: show village markers without holding a hammer.");
            DebugLog = Config.Bind("1 - Client", "DebugLog", false, "Extra log lines (prefab components, spawns).");

            DefaultVillageName = Config.Bind("2 - Villagers", "DefaultVillageName", "Northarun",
                "Name of a village whose stone has no name (and of villagers' homes without a village stone).");
            MaxVillagers = Config.Bind("2 - Villagers", "MaxVillagersPerVillage", 20,
                new ConfigDescription("Most villagers that come out of their homes in one village (each villager costs a little CPU for the player who simulates the area).", new AcceptableValueRange<int>(1, 80)));
            GuardRespawnMinutes = Config.Bind("2 - Villagers", "GuardRespawnMinutes", 20f,
                new ConfigDescription("Real minutes after which a fallen guard comes back home. Other villagers cannot be hurt.", new AcceptableValueRange<float>(0.5f, 1440f)));
            BarkInterval = Config.Bind("2 - Villagers", "BarkIntervalSeconds", 70f,
                new ConfigDescription("Average seconds between things a villager says aloud when players are near.", new AcceptableValueRange<float>(10f, 1200f)));
            ExtraAdmins = Config.Bind("2 - Villagers", "ExtraAdmins", "",
                "Server: extra village admins besides adminlist.txt — platform IDs separated by commas (e.g. Steam_76561198000000000 or just the number). The ID is shown when an action is refused.");
            WorkersHarvestForReal = Config.Bind("2 - Villagers", "WorkersHarvestForReal", false,
                "The woodcutter and the stonemason really damage trees and rocks (trees fall, rocks break — they do not grow back!). Off = they only work at them for show.");
            WorkerYield = Config.Bind("2 - Villagers", "WorkerYield", 4,
                new ConfigDescription("Items the woodcutter, stonemason and forager put into the stockpile chest after each trip (0 = nothing).", new AcceptableValueRange<int>(0, 50)));
            StockpileLimit = Config.Bind("2 - Villagers", "StockpileLimit", 200,
                new ConfigDescription("Workers stop adding an item once the stockpile chest holds this many of it.", new AcceptableValueRange<int>(0, 5000)));
            HuntsmanDamage = Config.Bind("2 - Villagers", "HuntsmanArrowDamage", 15f,
                new ConfigDescription("Damage of one arrow of the huntsman (he only hunts deer, boars, hares and necks — one or two arrows each). Monsters are the guards' job.", new AcceptableValueRange<float>(1f, 200f)));
            // Mathf.Approximately makes any stored value of about 4 become 15 at each start, so 4
            // itself cannot be kept.
            if (Mathf.Approximately(HuntsmanDamage.Value, 4f)) HuntsmanDamage.Value = 15f;   // old default

            HammerCategory = Config.Bind("2 - Villagers", "HammerCategory", "Village",
                "Hammer tab with the village markers and the notice board (admins only). Restart needed.");

            RepTiers = Config.Bind("3 - Quests", "ReputationTiers", "300,1000,2500,5000",
                "Reputation needed for Guest, Friend, Kin and Hero (four rising numbers).");
            // Spaces are removed before comparing, so "100, 300, 700, 1500" also matches. Any
            // other list is left as it is.
            if (RepTiers.Value.Replace(" ", "") == "100,300,700,1500") RepTiers.Value = "300,1000,2500,5000";   // old easy defaults
            DailyRepLimit = Config.Bind("3 - Quests", "DailyReputationLimit", 150,
                new ConfigDescription("Most reputation a player can earn per real day (UTC) from side tasks, contracts, deliveries and caravan defence. The saga and the Path of the Newcomer are not limited.", new AcceptableValueRange<int>(10, 100000)));
            DailySideQuests = Config.Bind("3 - Quests", "DailySideTasks", 4,
                new ConfigDescription("Side tasks a player can complete per real day (UTC). Contracts have their own limit (ContractsPerDay); the saga is not limited.", new AcceptableValueRange<int>(1, 100)));
            CoinsToBank = Config.Bind("3 - Quests", "CoinsToBank", true,
                "With Marketplace installed, coin rewards go straight to the player's bank account. Off = coins into the inventory.");
            RewardMultiplier = Config.Bind("3 - Quests", "RewardMultiplier", 1f,
                new ConfigDescription("Multiplies coin, reputation, favor and guild XP rewards.", new AcceptableValueRange<float>(0f, 10f)));
            ContractsPerDay = Config.Bind("3 - Quests", "ContractsPerDay", 3,
                new ConfigDescription("Daily contracts offered to each player (real day, UTC) and how many can be taken at once.", new AcceptableValueRange<int>(0, 10)));
            SideQuestsOffered = Config.Bind("3 - Quests", "SideQuestsAtOnce", 2,
                new ConfigDescription("Most side tasks a player can have at once — taken plus offered by villagers. The saga is always offered.", new AcceptableValueRange<int>(1, 50)));
            SideQuestRotationMinutes = Config.Bind("3 - Quests", "SideQuestRotationMinutes", 60f,
                new ConfigDescription("Real minutes after which villagers offer a different set of side tasks.", new AcceptableValueRange<float>(5f, 1440f)));
            GodsRewards = Config.Bind("3 - Quests", "FavorRewards", true,
                "With Favor of the Gods installed, some tasks give favor with the player's patron god.");
            GuildRewards = Config.Bind("3 - Quests", "GuildXpRewards", true,
                "With Guilds installed, some tasks give XP to the player's guild.");
            AnnounceSaga = Config.Bind("3 - Quests", "AnnounceSaga", true,
                "Tell everyone when a player completes a chapter of the saga or reaches Kin/Hero.");

            CaravanEnabled = Config.Bind("5 - Caravan", "Enabled", true,
                "Trade caravans visit villages where players are (a trader with rare goods and two escorts).");
            CaravanIntervalMinutes = Config.Bind("5 - Caravan", "IntervalMinutes", 90f,
                new ConfigDescription("Real minutes between caravan visits to a village (±20%).", new AcceptableValueRange<float>(5f, 1440f)));
            CaravanStayMinutes = Config.Bind("5 - Caravan", "StayMinutes", 15f,
                new ConfigDescription("Real minutes a caravan stays in the village before leaving.", new AcceptableValueRange<float>(2f, 240f)));
            RaidsEnabled = Config.Bind("5 - Caravan", "Raids", true,
                "Caravans can be ambushed on the road outside the village — a server event with a map marker; players who drive the raiders off get a reward.");
            RaidChance = Config.Bind("5 - Caravan", "RaidChance", 0.35f,
                new ConfigDescription("Chance that a caravan is ambushed on its way (0–1).", new AcceptableValueRange<float>(0f, 1f)));
            RaidMinutes = Config.Bind("5 - Caravan", "RaidMinutes", 8f,
                new ConfigDescription("Real minutes players have to drive the raiders off; after that the caravan is robbed and turns back.", new AcceptableValueRange<float>(2f, 60f)));
            RaidCoins = Config.Bind("5 - Caravan", "RaidRewardCoins", 60,
                new ConfigDescription("Coins for every defender (scaled by world progress).", new AcceptableValueRange<int>(0, 10000)));
            RaidRep = Config.Bind("5 - Caravan", "RaidRewardReputation", 40,
                new ConfigDescription("Reputation for every defender (counts against the daily limit).", new AcceptableValueRange<int>(0, 1000)));
            // Bound under the "3 - Quests" section even though it sits among the caravan entries.
            NewcomerMapPin = Config.Bind("3 - Quests", "NewcomerMapPin", true,
                "Players who have not finished the Path of the Newcomer see a map pin at the nearest jarl (server setting).");

            MaxBlueprintPieces = Config.Bind("4 - Architect", "MaxBlueprintPieces", 3000,
                new ConfigDescription("Most pieces one blueprint may place.", new AcceptableValueRange<int>(10, 20000)));
            SiteCostMultiplier = Config.Bind("4 - Architect", "ConstructionSiteCostMultiplier", 1f,
                new ConfigDescription("Construction sites placed from a blueprint (key B in the Architect) cost the sum of the building pieces' recipes times this.", new AcceptableValueRange<float>(0.05f, 20f)));

            Protect = Config.Bind("5 - Protection", "ProtectVillages", true,
                "Inside a village stone's radius players who are not admins cannot damage, remove or build pieces, change the terrain (hoe, cultivator, pickaxe digging), take beds, edit signs or item stands (like a ward). Doors, crafting stations, fires and shops work.");
            ProtectContainers = Config.Bind("5 - Protection", "ProtectChests", true,
                "Players who are not admins cannot open chests in a village. Chests next to the woodcutter's, stonemason's and forager's stockpiles stay open to everyone.");
            ShowVillageName = Config.Bind("1 - Client", "ShowVillageName", true,
                "Show the village name at the top of the screen when you enter a village.");

            // If parsing throws, LocalContent keeps its empty initial value and Content.Current is
            // not set here. Loading still goes on, so the patches and registrations below always
            // run. Errors reported by Parse are only logged as warnings.
            try
            {
                LocalContent = Content.Parse(Content.EmbeddedFiles());
                foreach (string w in LocalContent.Errors) Log.LogWarning("Content: " + w);
                Content.Current = LocalContent;     // until the server sends its version
            }
            catch (Exception e)
            {
                Log.LogError("Default content failed to load: " + e);
            }

            // Each PatchAll call applies the patch attributes of one named class, so a new patch
            // class has no effect until it is added here.
            _harmony = new Harmony(PluginGUID);
            _harmony.PatchAll(typeof(Patches));
            _harmony.PatchAll(typeof(CompatPatches));
            _harmony.PatchAll(typeof(Protection));
            _harmony.PatchAll(typeof(Architect));
            HarmonyInstance = _harmony;

            VillagerPrefabs.Register();
            Markers.Register();
            VillagePlot.Register();
            // Runs later, when ItemManager raises OnItemsRegistered, rather than inside Awake.
            ItemManager.OnItemsRegistered += VillagerPrefabs.FillVanillaShops;
            Shops.WriteTradersExtendedFiles();

            CommandManager.Instance.AddConsoleCommand(new VillageCommand());

            Log.LogInfo($"Vikings Village {PluginVersion} loaded ({LocalContent.Quests.Count} quests, {LocalContent.Tales.Count} tales).");
        }

        /// <summary>
        /// Order per frame: the server tick on the host, an early return on headless instances,
        /// module updates, clean-up without a player, then key handling in which the first open
        /// window consumes the input.
        /// </summary>
        private void Update()
        {
            // Server tick
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                _serverTick += Time.deltaTime;
                if (_serverTick >= 1f)
                {
                    // Resetting to zero instead of subtracting drops any overshoot. At 60 fps,
                    // about 60 frames add up to 1 second, so ticks come at one second or a little
                    // more apart, and never more than once per frame.
                    _serverTick = 0f;
                    // Catching here keeps one failing tick from stopping later ticks or the client
                    // code below.
                    try { VillageServer.Tick(); }
                    catch (Exception e) { Log.LogError("Village server tick: " + e); }
                }
            }

            // A headless instance has no UI or local player, so everything below runs only on
            // clients with graphics.
            if (GUIManager.IsHeadless()) return;
            // Polls every 120 frames, about every two seconds at 60 fps. OnLanguageChanged returns
            // at once when the language is unchanged, so the poll costs little.
            if (Time.frameCount % 120 == 0) OnLanguageChanged();

            // These module updates run every frame, before the input handling and even when there
            // is no local player.
            Ui.Tick();
            VillageClient.Update();
            DialogueUI.Update();
            JournalUI.Update();
            AdminUI.Update();
            Architect.Update();
            TrackerHud.Update();
            Protection.Update();

            Player player = Player.m_localPlayer;
            // Without a local player, every village window is closed and any architect placement
            // is cancelled, so nothing stays open across logout or the main menu.
            if (player == null)
            {
                if (DialogueUI.IsOpen) DialogueUI.Close();
                if (JournalUI.IsOpen) JournalUI.Close();
                if (AdminUI.IsOpen) AdminUI.Close();
                if (Architect.IsOpen) Architect.Close();
                if (Architect.Placing) Architect.CancelPlace();
                return;
            }

            bool esc = ZInput.GetKeyDown(KeyCode.Escape, false);
            bool typing = Ui.IsTyping;

            // Each open-window block returns, so a key that window handles cannot also fall
            // through and open another window in the same frame.
            if (DialogueUI.IsOpen)
            {
                // Use is ignored on the frame the dialogue opened and the next one. If it opened
                // on frame 100, a Use press counts only from frame 102, so the press that opened
                // it does not close it again.
                bool usePress = ZInput.GetButtonDown("Use") && Time.frameCount > DialogueUI.OpenedFrame + 1;
                if (esc || usePress || player.IsDead() || DialogueUI.TooFar()) DialogueUI.Close();
                return;
            }

            if (JournalUI.IsOpen)
            {
                // The journal key toggles the journal closed only when no text field has focus and
                // the frame guard has passed. Escape and the player's death close it at any time.
                if (esc || (!typing && JournalKey.Value.IsDown() && Time.frameCount > JournalUI.OpenedFrame + 1) || player.IsDead()) JournalUI.Close();
                return;
            }

            if (AdminUI.IsOpen)
            {
                // The admin window ignores the journal key and closes only on Escape or the
                // player's death.
                if (esc || player.IsDead()) AdminUI.Close();
                return;
            }

            if (Architect.IsOpen)
            {
                // The architect window closes only on Escape, not when the player dies.
                if (esc) Architect.Close();
                return;
            }

            // The hotkeys do nothing while typing, or while the console, the chat, a text input,
            // the menu or the map is active.
            bool inMenu = typing || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) ||
                          TextInput.IsVisible() || Menu.IsVisible() || Minimap.IsOpen();
            if (inMenu) return;

            // The architect shortcut is tested first. With the defaults both shortcuts use F4 and
            // differ only by LeftControl, and the else keeps a single press from opening both
            // windows.
            if (ArchitectKey.Value.IsDown()) Architect.Open();
            else if (JournalKey.Value.IsDown() && !InventoryGui.IsVisible()) JournalUI.Open(JournalUI.Tab.Quests);
        }

        /// <summary>
        /// Reparses the server content and the local content from their raw files in the new
        /// language, then rebuilds every window. Content is reparsed only when it has files and is
        /// still in another language. _lastLang is updated before parsing, so a parse that fails is
        /// logged and not retried until the language changes again, but the windows are still
        /// rebuilt.
        /// </summary>
        internal static void OnLanguageChanged()
        {
            string lang = Content.ClientLang;
            if (lang == _lastLang) return;
            _lastLang = lang;
            try
            {
                if (Content.Current != null && Content.Current.Files.Count > 0 && Content.Current.Lang != lang)
                    Content.Current = Content.Parse(Content.Current.Files, lang);
                if (LocalContent.Files.Count > 0 && LocalContent.Lang != lang)
                    LocalContent = Content.Parse(LocalContent.Files, lang);
            }
            catch (Exception e) { Log.LogWarning("Language switch: " + e.Message); }
            DialogueUI.Rebuild();
            JournalUI.Rebuild();
            AdminUI.Rebuild();
            Architect.Rebuild();
            TrackerHud.Rebuild();
        }

        private void OnDestroy()
        {
            // Removes only the patches registered under this plugin's Harmony id.
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        /// <summary>
        /// True while any village window is open. Architect placement is not counted.
        /// </summary>
        public static bool AnyWindowOpen => DialogueUI.IsOpen || JournalUI.IsOpen || AdminUI.IsOpen || Architect.IsOpen;

        /// <summary>True on the frame a village window closed — used to eat the key press that closed it.</summary>
        public static bool ClosedThisFrame =>
            DialogueUI.ClosedFrame == Time.frameCount || JournalUI.ClosedFrame == Time.frameCount ||
            AdminUI.ClosedFrame == Time.frameCount || Architect.ClosedFrame == Time.frameCount;
    }
}
