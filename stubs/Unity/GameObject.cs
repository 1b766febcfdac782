// Stand-in for UnityEngine's GameObject (Unity is not available here): written from this project's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _comps = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true;
        internal bool _building;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            _transform = rect ? new RectTransform() : new Transform();
            _transform._go = this;
            _comps.Add(_transform);
            Engine.Register(this);
            if (components != null) foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, bool rect, bool building)
        {
            this.name = name;
            _building = building;
            _transform = rect ? new RectTransform() : new Transform();
            _transform._go = this;
            _comps.Add(_transform);
            Engine.Register(this);
        }

        public Transform transform => _transform;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (_destroyed) return false;
                for (var t = _transform; t != null; t = t._parent) if (!t._go._activeSelf || t._go._building) return false;
                return true;
            }
        }
        public void SetActive(bool value)
        {
            if (_activeSelf == value || _destroyed) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now) Engine.ActivationChanged(this, now);
        }
        /// <summary>
        /// This is a plain string comparison, so a tag that is not defined just gives false. Unity
        /// reports an error for a tag that is not defined in the project.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            // On a destroyed object this returns null quietly. Unity throws a
            // MissingReferenceException here instead.
            if (_destroyed) return null;
            if (componentType == typeof(RectTransform))
            {
                if (_transform is RectTransform rt) return rt;
                Engine.SwapToRect(this);
                return _transform;
            }
            if (componentType == typeof(Transform)) return _transform;
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(rc.type) == null) AddComponent(rc.type);
            // DisallowMultipleComponent is not checked, so a second copy of such a component is
            // added. Unity refuses to add it and returns null.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._go = this;
            _comps.Add(c);
            Engine.Added(c);
            return c;
        }

        static bool Alive(Component c) => !c._destroyed;
        public T GetComponent<T>()
        {
            foreach (var c in _comps) if (c is T t && Alive(c)) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in _comps) if (type.IsInstanceOfType(c) && Alive(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in _comps) if (c is T t && Alive(c)) results.Add(t);
        }

        void Walk(bool includeInactive, Func<Component, bool> visit)
        {
            if (!includeInactive && !activeInHierarchy) return;
            WalkDown(this, includeInactive, visit);
        }
        static bool WalkDown(GameObject g, bool includeInactive, Func<Component, bool> visit)
        {
            if (g._destroyed || (!includeInactive && !g._activeSelf)) return false;
            foreach (var c in g._comps.ToArray()) if (Alive(c) && visit(c)) return true;
            foreach (var ch in g._transform._children.ToArray()) if (WalkDown(ch._go, includeInactive, visit)) return true;
            return false;
        }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T found = default;
            Walk(includeInactive, c => { if (c is T t) { found = t; return true; } return false; });
            return found;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Walk(includeInactive, c => { if (c is T t) results.Add(t); return false; });
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = _transform; t != null; t = t._parent)
                if (includeInactive || t._go.activeInHierarchy)
                    foreach (var c in t._go._comps) if (c is T r && Alive(c)) return r;
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var l = new List<T>();
            for (var t = _transform; t != null; t = t._parent)
                if (includeInactive || t._go.activeInHierarchy)
                    foreach (var c in t._go._comps) if (c is T r && Alive(c)) l.Add(r);
            return l.ToArray();
        }

        public static GameObject Find(string name)
        {
            foreach (var g in Engine.AllObjects())
                if (g.activeInHierarchy && (name.Contains('/') ? Transform.PathMatches(g._transform, name) : g.name == name)) return g;
            return null;
        }
    }
}
