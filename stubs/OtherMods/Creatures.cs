// Stand-ins for the PassiveTree and StarLevelSystem plug-ins (they cannot be had here): written from this project's calls —
// the methods it keeps away from villagers (PassiveTree.CreatureRarity.Give, RarityRoll.RollStars and Sync,
// StarLevelSystem.modules.CreatureSetup.CreatureSetupQueue.Enqueue). Each new creature in the world gets a rarity and
// extra stars; every call is logged, so what was skipped can be seen.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;

namespace PassiveTree
{
    [BepInPlugin("PassiveTree", "PassiveTree", "1.0.0")]
    public class PassiveTreePlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        readonly HashSet<Character> _seen = new HashSet<Character>();

        void Awake() { Log = Logger; }

        void Update()
        {
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c.IsPlayer() || !_seen.Add(c)) continue;
                CreatureRarity.Give(c);
                RarityRoll.RollStars(c);
                RarityRoll.Sync(c);
            }
        }
    }

    public static class CreatureRarity
    {
        public static void Give(Character character) => PassiveTreePlugin.Log.LogInfo(character.GetHoverName() + " is rare.");
    }

    public static class RarityRoll
    {
        public static void RollStars(Character character)
        {
            character.SetLevel(character.GetLevel() + 1);
            PassiveTreePlugin.Log.LogInfo(character.GetHoverName() + " rolls a star.");
        }

        public static void Sync(Character character) => PassiveTreePlugin.Log.LogInfo(character.GetHoverName() + " synced.");
    }
}

namespace StarLevelSystem
{
    [BepInPlugin("StarLevelSystem", "StarLevelSystem", "1.0.0")]
    public class StarLevelSystemPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        readonly HashSet<Character> _seen = new HashSet<Character>();

        void Awake() { Log = Logger; }

        void Update()
        {
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
                if (c != null && !c.IsPlayer() && _seen.Add(c)) modules.CreatureSetup.CreatureSetupQueue.Enqueue(c);
        }
    }
}

namespace StarLevelSystem.modules.CreatureSetup
{
    public static class CreatureSetupQueue
    {
        public static void Enqueue(Character character) => StarLevelSystemPlugin.Log.LogInfo(character.GetHoverName() + " set up.");
    }
}
