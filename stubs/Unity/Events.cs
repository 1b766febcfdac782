// Stand-in for UnityEngine.Events (Unity is not available here): written from this project's calls.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        public abstract int ListenerCount { get; }
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public override int ListenerCount => _calls.Count;
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }

    /// <summary>
    /// This stub has no way to add listeners, so Invoke never calls anything. Unity's generic event
    /// accepts listeners through AddListener.
    /// </summary>
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public override int ListenerCount => _calls.Count;
        public void Invoke(T0 arg0) { foreach (var c in _calls.ToArray()) c(arg0); }
    }
}
