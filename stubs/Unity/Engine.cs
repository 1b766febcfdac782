// Stand-in for Unity's player loop, Time and Debug (Unity is not available here): the host drives frames through Engine.Frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<GameObject> _objects = new List<GameObject>();
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, float at)> _destroyQueue = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        static float _fixedAcc;

        internal static void Register(GameObject go) => _objects.Add(go);
        internal static IEnumerable<GameObject> AllObjects()
        {
            foreach (var g in _objects.ToArray()) if (!g._destroyed) yield return g;
        }

        // --- messages ---
        internal static MethodInfo FindMethod(Type t, string name)
        {
            lock (_methods)
            {
                if (_methods.TryGetValue((t, name), out var m)) return m;
                for (var k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(Object); k = k.BaseType)
                {
                    m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) break;
                }
                _methods[(t, name)] = m;
                return m;
            }
        }
        internal static void Send(Object target, string name)
        {
            MethodInfo m = FindMethod(target.GetType(), name);
            if (m == null) return;
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        // --- lifecycle ---
        internal static void Added(Component c)
        {
            if (c is MonoBehaviour mb) _behaviours.Add(mb);
            if (c is Behaviour b && c._go.activeInHierarchy) Activate(b);
        }
        static void Activate(Behaviour b)
        {
            if (b._destroyed) return;
            if (!b._awoken) { b._awoken = true; Send(b, "Awake"); }
            if (!b._destroyed && b._enabled && !b._onEnabled && b._go.activeInHierarchy) { b._onEnabled = true; Send(b, "OnEnable"); }
        }
        internal static void ActivationChanged(GameObject go, bool now)
        {
            if (go._destroyed) return;
            foreach (var c in go._comps.ToArray())
            {
                if (now && !go.activeInHierarchy) return;
                if (!(c is Behaviour b) || b._destroyed) continue;
                if (now) Activate(b);
                else if (b._onEnabled) { b._onEnabled = false; Send(b, "OnDisable"); }
            }
            foreach (var ch in go._transform._children.ToArray())
                if (ch._go._activeSelf && !ch._go._building) ActivationChanged(ch._go, now);
        }

        internal static void SwapToRect(GameObject go)
        {
            var old = go._transform;
            var rt = new RectTransform { _go = go, _lp = old._lp, _lr = old._lr, _ls = old._ls, _parent = old._parent };
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            foreach (var ch in old._children) { ch._parent = rt; rt._children.Add(ch); }
            go._comps[go._comps.IndexOf(old)] = rt;
            go._transform = rt;
            old._destroyed = true;
        }

        // --- destruction ---
        internal static void ScheduleDestroy(Object obj, float t)
        {
            float at = t > 0 ? Time.time + t : float.NegativeInfinity;
            _destroyQueue.Add((obj, at));
        }
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            if (obj is GameObject go) DestroyGameObject(go, true);
            else if (obj is Transform tr) DestroyGameObject(tr._go, true);
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c._go?._comps.Remove(c);
            }
            else obj._destroyed = true;
        }
        static void DestroyComponent(Component c)
        {
            if (c._destroyed) return;
            if (c is Behaviour b)
            {
                if (b._onEnabled) { b._onEnabled = false; Send(b, "OnDisable"); }
                if (b._awoken) Send(b, "OnDestroy");
            }
            c._destroyed = true;
        }
        static void DestroyGameObject(GameObject go, bool detach)
        {
            if (go._destroyed) return;
            if (go.activeInHierarchy) ActivationChanged(go, false);
            foreach (var ch in go._transform._children.ToArray()) DestroyGameObject(ch._go, false);
            foreach (var c in go._comps.ToArray()) if (!(c is Transform)) DestroyComponent(c);
            go._transform._destroyed = true;
            go._destroyed = true;
            if (detach && go._transform._parent != null) go._transform._parent._children.Remove(go._transform);
        }

        // --- find ---
        internal static List<T> Find<T>(bool includeInactive, FindObjectsSortMode sort) where T : Object
        {
            var l = new List<T>();
            foreach (var o in Find(typeof(T), includeInactive)) l.Add((T)o);
            if (sort == FindObjectsSortMode.InstanceID) l.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return l;
        }
        internal static List<Object> Find(Type type, bool includeInactive)
        {
            var l = new List<Object>();
            for (int i = 0; i < _objects.Count; i++)
            {
                var g = _objects[i];
                if (g._destroyed || g._building || (!includeInactive && !g.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(g)) l.Add(g);
                foreach (var c in g._comps) if (!c._destroyed && type.IsInstanceOfType(c)) l.Add(c);
            }
            return l;
        }

        // --- instantiate ---
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original is null || original._destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?._go;
            if (srcGo == null)
            {
                var copy = original is Material mat ? new Material(mat) : original.CloneShallow();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            var root = CloneTree(srcGo, map, pairs);
            root.name = srcGo.name + "(Clone)";
            var visited = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (var (s, d) in pairs)
            {
                if (s is Behaviour sb) ((Behaviour)d)._enabled = sb._enabled;
                // This walks every instance field the type declares, private ones included.
                // Unity's Instantiate copies only public or [SerializeField] fields and leaves the
                // others as the clone's constructor set them, so a private field here can carry
                // over where in Unity it would not.
                for (var t = s.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object v = f.GetValue(s), c = CopyValue(v, map, visited);
                        // Unity copies what it serializes; a field it doesn't, such as a queue the copy would share, keeps the clone's own value.
                        if ((f.Attributes & FieldAttributes.NotSerialized) == 0 && (!ReferenceEquals(c, v) || c is null or string or Object || c.GetType().IsValueType)) f.SetValue(d, c);
                    }
            }
            var rt = root._transform;
            if (parent != null)
            {
                rt._parent = parent; parent._children.Add(rt);
                if (worldStays && pos == null) { rt.position = srcGo._transform.position; rt.rotation = srcGo._transform.rotation; }
            }
            if (pos != null) rt.position = pos.Value;
            if (rot != null) rt.rotation = rot.Value;
            foreach (var g in map.Values) if (g is GameObject cg) cg._building = false;
            if (root.activeInHierarchy) ActivationChanged(root, true);
            if (original is GameObject) return root;
            return (Object)map[original];
        }
        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, src._transform is RectTransform, true)
            { layer = src.layer, tag = src.tag };
            go._activeSelf = src._activeSelf;
            map[src] = go;
            var st = src._transform; var dt = go._transform;
            dt._lp = st._lp; dt._lr = st._lr; dt._ls = st._ls;
            map[st] = dt;
            pairs.Add((st, dt));
            foreach (var c in src._comps)
            {
                if (c is Transform || c._destroyed) continue;
                Component n;
                try { n = (Component)Activator.CreateInstance(c.GetType(), true); }
                catch (MissingMethodException) { n = (Component)RuntimeHelpers.GetUninitializedObject(c.GetType()); }
                n._go = go;
                go._comps.Add(n);
                if (n is MonoBehaviour mb) _behaviours.Add(mb);
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (var ch in st._children)
            {
                if (ch._destroyed) continue;
                var cg = CloneTree(ch._go, map, pairs);
                cg._transform._parent = dt; dt._children.Add(cg._transform);
            }
            return go;
        }
        static bool DeepCopied(Type t) =>
            t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t)
            && t != typeof(string) && t.Assembly != typeof(object).Assembly && !t.IsArray;
        static object CopyValue(object v, Dictionary<object, object> map, Dictionary<object, object> visited)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : v;
            if (visited.TryGetValue(v, out var done)) return done;
            var t = v.GetType();
            // A clone gets a new, empty event, so even persistent listeners are lost. Unity copies
            // the serialized persistent calls and drops only listeners added at run time through
            // AddListener.
            if (v is Events.UnityEventBase) return visited[v] = Activator.CreateInstance(t);
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                visited[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, visited), i);
                return na;
            }
            if (t.IsGenericType)
            {
                var g = t.GetGenericTypeDefinition();
                if (g == typeof(List<>))
                {
                    var src = (IList)v; var nl = (IList)Activator.CreateInstance(t);
                    visited[v] = nl;
                    foreach (var e in src) nl.Add(CopyValue(e, map, visited));
                    return nl;
                }
                // Dictionary contents, and HashSet contents below, are copied into the clone.
                // Unity doesn't serialize Dictionary or HashSet fields, so in Unity the clone
                // keeps whatever its own field initializer made.
                if (g == typeof(Dictionary<,>))
                {
                    var src = (IDictionary)v; var nd = (IDictionary)Activator.CreateInstance(t);
                    visited[v] = nd;
                    foreach (DictionaryEntry e in src) nd[CopyValue(e.Key, map, visited)] = CopyValue(e.Value, map, visited);
                    return nd;
                }
                if (g == typeof(HashSet<>))
                {
                    var nh = Activator.CreateInstance(t, v);
                    visited[v] = nh;
                    return nh;
                }
            }
            if (DeepCopied(t))
            {
                var n = RuntimeHelpers.GetUninitializedObject(t);
                visited[v] = n;
                for (var k = t; k != null && k != typeof(object); k = k.BaseType)
                    foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(n, CopyValue(f.GetValue(v), map, visited));
                return n;
            }
            return v;
        }

        // --- the frame ---
        static bool Runs(MonoBehaviour mb) => !mb._destroyed && mb._enabled && mb._awoken && mb._go.activeInHierarchy;
        static void Phase(string name, bool requireStarted)
        {
            foreach (var mb in _behaviours.ToArray())
                if (Runs(mb) && (!requireStarted || mb._started)) Send(mb, name);
        }
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            _behaviours.RemoveAll(b => b._destroyed);
            foreach (var mb in _behaviours.ToArray())
                if (Runs(mb) && !mb._started) { mb._started = true; Send(mb, "Start"); }
            float fdt = Time.fixedDeltaTime > 0 ? Time.fixedDeltaTime : 0.02f;
            _fixedAcc += Time.deltaTime;
            float frameDt = Time.deltaTime;
            // This runs as many fixed steps as the accumulator holds, with no cap. A deltaTime of
            // 1 at the default 0.02 gives 50 FixedUpdate calls in one frame, where Unity clamps
            // the frame's time through Time.maximumDeltaTime first.
            while (_fixedAcc >= fdt)
            {
                _fixedAcc -= fdt;
                Time.inFixed = true;
                Phase("FixedUpdate", true);
                Time.inFixed = false;
            }
            Phase("Update", true);
            Phase("LateUpdate", true);
            FlushDestroys();
        }
        static void FlushDestroys()
        {
            for (int guard = 0; guard < 10 && _destroyQueue.Count > 0; guard++)
            {
                var now = _destroyQueue.FindAll(d => d.at <= Time.time);
                _destroyQueue.RemoveAll(d => d.at <= Time.time);
                if (now.Count == 0) break;
                foreach (var (o, _) in now) DestroyNow(o);
            }
            _objects.RemoveAll(g => g._destroyed);
        }

        public static void Reset()
        {
            foreach (var g in _objects.ToArray()) if (!g._destroyed && g._transform._parent == null) DestroyGameObject(g, true);
            _objects.Clear();
            _behaviours.Clear();
            _destroyQueue.Clear();
            _fixedAcc = 0;
            Time.ResetClock();
            Input.ResetAll();
        }
    }

    public static class Time
    {
        static double _time;
        static float _dt;
        internal static bool inFixed;
        /// <summary>
        /// This gives the frame's time even inside FixedUpdate, unlike Unity, which returns
        /// Time.fixedTime there.
        /// </summary>
        public static float time => (float)_time;
        public static float deltaTime => inFixed ? fixedDeltaTime : _dt;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt)
        {
            // The step is taken as given, with no clamp, unlike Unity, which never lets deltaTime
            // exceed Time.maximumDeltaTime.
            _dt = dt;
            _time += _dt;
            frameCount++;
        }
        // A new world in the same process: the clock runs on (it never goes back in a running game), so the
        // plug-in's time-stamped caches from the last world age out as they would when a player rejoins.
        internal static void ResetClock()
        {
            _dt = 0; fixedDeltaTime = 0.02f;
        }
    }

    /// <summary>
    /// There are three members with values 0, 1 and 2. Unity's LogType has Error 0, Assert 1,
    /// Warning 2, Log 3 and Exception 4, so Exception and Log cast to or from an int differ from
    /// Unity.
    /// </summary>
    public enum LogType { Error, Log, Exception }

    public static class Debug
    {
        public static Action<LogType, string> Sink = (t, s) => System.Console.Error.WriteLine(s);
        /// <summary>
        /// The exception's text goes to Sink, which by default writes it to standard error. In
        /// Unity it passes through the log handler to the Console and the player log.
        /// </summary>
        public static void LogException(Exception exception) => Sink?.Invoke(LogType.Exception, exception?.ToString());
    }
}
