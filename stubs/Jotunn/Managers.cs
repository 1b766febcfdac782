// Stand-in for Jotunn's prefab, item, piece and command managers (Jotunn is not available here): written from this project's calls and the host's hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        private static PrefabManager _instance;
        public static PrefabManager Instance => _instance ??= new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;
        private ZNetScene _scene;
        private bool _vanillaFired;

        internal static void Reset()
        {
            if (_instance != null && _instance._container != null) Object.DestroyImmediate(_instance._container);
            _instance = null;
            OnVanillaPrefabsAvailable = null;
        }

        // Clones live under an inactive object, so none of them wakes up or shows in the world.
        private Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("JotunnPrefabs");
                    _container.SetActive(false);
                    Object.DontDestroyOnLoad(_container);
                }
                return _container.transform;
            }
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = GetPrefab(baseName);
            if (source == null)
            {
                Log.LogWarning($"Could not clone {baseName} as {name}: no such prefab");
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            var clone = Clone(name, prefab);
            AddPrefab(clone);
            return clone;
        }

        internal GameObject Clone(string name, GameObject source)
        {
            var clone = Object.Instantiate(source, Container);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null) { Log.LogWarning("AddPrefab: the prefab is null"); return; }
            if (_prefabs.TryGetValue(prefab.name, out var known) && known != null && known != prefab)
            {
                Log.LogWarning($"A prefab named {prefab.name} was already added");
                return;
            }
            _prefabs[prefab.name] = prefab;
            if (_scene != null) RegisterInScene(_scene, prefab);
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out var p) && p != null) return p;
            var scene = _scene != null ? _scene : ZNetScene.instance;
            if (scene != null && (p = scene.GetPrefab(name)) != null) return p;
            if (ObjectDB.instance != null && (p = ObjectDB.instance.GetItemPrefab(name)) != null) return p;
            return null;
        }

        // Host hook: ZNetScene.Awake calls this once its vanilla prefabs are registered.
        public void OnSceneAwake(ZNetScene scene)
        {
            _scene = scene;
            // The flag makes this fire once per boot, however often ZNetScene wakes. Jotunn's
            // OnVanillaPrefabsAvailable instead runs again on every main-menu start until a
            // handler unsubscribes, so handlers tested here never see that second call.
            if (!_vanillaFired)
            {
                _vanillaFired = true;
                Fire(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
            }
            foreach (var p in _prefabs.Values.ToList()) if (p != null) RegisterInScene(scene, p);
            if (ObjectDB.instance != null) PieceManager.Instance.PutIntoTables(ObjectDB.instance);
        }

        private static void RegisterInScene(ZNetScene scene, GameObject prefab)
        {
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[scene.GetPrefabHash(prefab)] = prefab;
        }

        internal static void Fire(Action handlers, string what)
        {
            if (handlers == null) return;
            foreach (Action h in handlers.GetInvocationList())
            {
                try { h(); }
                catch (Exception e) { Log.LogError($"{what} handler {h.Method.DeclaringType?.Name}.{h.Method.Name} failed: {e}"); }
            }
        }
    }

    public class ItemManager
    {
        private static ItemManager _instance;
        public static ItemManager Instance => _instance ??= new ItemManager();

        public static event Action OnItemsRegistered;

        internal static void Reset()
        {
            _instance = null;
            OnItemsRegistered = null;
        }

        // Host hook: ObjectDB.Awake calls this once its items are in.
        public void OnObjectDBAwake(ObjectDB db)
        {
            PieceManager.Instance.PutIntoTables(db);
            PrefabManager.Fire(OnItemsRegistered, nameof(OnItemsRegistered));
        }
    }

    public class PieceManager
    {
        private static PieceManager _instance;
        public static PieceManager Instance => _instance ??= new PieceManager();

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> _categories = new Dictionary<string, Piece.PieceCategory>(StringComparer.OrdinalIgnoreCase);

        internal static void Reset() => _instance = null;

        public void AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null)
            {
                PrefabManager.Log.LogWarning("AddPiece: the piece has no prefab");
                return;
            }
            _pieces.RemoveAll(p => p.PiecePrefab == null || p.PiecePrefab.name == customPiece.PiecePrefab.name);
            _pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            if (ObjectDB.instance != null) PutIntoTables(ObjectDB.instance);
        }

        // A vanilla category by its name, else a new value past the vanilla ones, the same for the
        // same name.
        public Piece.PieceCategory GetPieceCategory(string name)
        {
            if (Enum.TryParse(name, true, out Piece.PieceCategory c) && Enum.IsDefined(typeof(Piece.PieceCategory), c)) return c;
            if (!_categories.TryGetValue(name, out c))
            {
                int max = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<object>().Select(Convert.ToInt32).DefaultIfEmpty(0).Max();
                c = (Piece.PieceCategory)(max + 1 + _categories.Count);
                _categories[name] = c;
            }
            return c;
        }

        internal void PutIntoTables(ObjectDB db)
        {
            foreach (var cp in _pieces)
            {
                if (cp.PiecePrefab == null || string.IsNullOrEmpty(cp.PieceTable)) continue;
                var table = FindTable(db, cp.PieceTable);
                if (table == null)
                {
                    PrefabManager.Log.LogWarning($"Piece {cp.PiecePrefab.name}: no piece table {cp.PieceTable}");
                    continue;
                }
                if (!table.m_pieces.Contains(cp.PiecePrefab)) table.m_pieces.Add(cp.PiecePrefab);
            }
        }

        // "Hammer" names the tool item whose build pieces form the table, or the table object itself.
        private static PieceTable FindTable(ObjectDB db, string name)
        {
            var tool = db.GetItemPrefab(name);
            var table = TableOf(tool);
            if (table != null) return table;
            foreach (var item in db.m_items)
            {
                table = TableOf(item);
                if (table != null && table.gameObject.name == name) return table;
            }
            return null;
        }

        private static PieceTable TableOf(GameObject item)
        {
            if (item == null) return null;
            var drop = item.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
            var table = drop.m_itemData.m_shared.m_buildPieces;
            return table != null ? table : null;
        }
    }

    public class CommandManager
    {
        private static CommandManager _instance;
        public static CommandManager Instance => _instance ??= new CommandManager();

        private readonly Dictionary<string, ConsoleCommand> _commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

        internal static void Reset() => _instance = null;

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrWhiteSpace(cmd.Name)) return;
            if (_commands.ContainsKey(cmd.Name)) PrefabManager.Log.LogWarning($"Console command {cmd.Name} replaced");
            _commands[cmd.Name] = cmd;
        }

        // Host hook: the console offers each typed line here first; true = a custom command took it.
        public bool TryRun(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;
            var parts = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (!_commands.TryGetValue(parts[0], out var cmd)) return false;
            try { cmd.Run(parts.Skip(1).ToArray()); }
            catch (Exception e) { PrefabManager.Log.LogError($"Console command {cmd.Name} failed: {e}"); }
            return true;
        }
    }
}
