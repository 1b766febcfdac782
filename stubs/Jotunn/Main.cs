// Stand-in for Jotunn's plug-in entry and network-compatibility attribute (Jotunn is not available here): written from this project's calls.
using System;
using BepInEx;
using Jotunn.Managers;

namespace Jotunn
{
    // Loaded by the stand-in chainloader before the plug-ins that depend on it; a new boot starts
    // the managers afresh.
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "1.0.0";

        private void Awake() => Reset();

        public static void Reset()
        {
            PrefabManager.Reset();
            ItemManager.Reset();
            PieceManager.Reset();
            CommandManager.Reset();
            GUIManager.Reset();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Extensions
{
    // src imports this namespace and calls nothing in it; a referenced assembly's namespace exists only through a type in it.
    public static class GameObjectExtensions { }
}
