// Stand-in for UnityEngine.EventSystems (Unity is not available here): written from this project's calls.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> _all = new List<EventSystem>();
        static EventSystem _current;
        GameObject _selected;
        public static EventSystem current
        {
            get { if (_current) return _current; _all.RemoveAll(e => !e); return _current = _all.Count > 0 ? _all[_all.Count - 1] : null; }
            set => _current = value;
        }
        public GameObject currentSelectedGameObject => _selected ? _selected : null;
        protected virtual void OnEnable() { _all.Add(this); if (!_current) _current = this; }
        protected virtual void OnDisable() { _all.Remove(this); if (_current == this) _current = null; }
        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, null);
        /// <summary>
        /// Handlers run on every live component that implements the interface, including disabled
        /// ones, and a selection change made from inside OnSelect or OnDeselect is allowed to go
        /// ahead. Unity's event system skips disabled behaviours and refuses, with an error, to
        /// select while a selection is already in progress.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (_selected == selected) return;
            var old = _selected;
            _selected = selected;
            if (old) foreach (var h in old.GetComponents<IDeselectHandler>()) h.OnDeselect(pointer ?? new BaseEventData(this));
            if (selected) foreach (var h in selected.GetComponents<ISelectHandler>()) h.OnSelect(pointer ?? new BaseEventData(this));
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button;
    }

    public interface IEventSystemHandler { }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
}
