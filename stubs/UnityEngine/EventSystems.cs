// Stand-in for UnityEngine.EventSystems: the EventSystem that takes the start's clicks (a pointer that moves
// onto an object, presses and releases there) and sends them to the object's pointer handlers, nearest
// handler up the hierarchy first, as Unity's input module does after its raycast.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Delivers pointer events to objects the caller names directly, with no raycast or hit test,
    /// and sends no drag or scroll events although those handler interfaces exist.
    /// </summary>
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public class BaseEventData
    {
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        /// <summary>
        /// Both cameras are always null here; Unity gives the camera of the raycast that found the
        /// object.
        /// </summary>
        public Camera pressEventCamera => null;
        public Camera enterEventCamera => null;
    }

    public enum EventTriggerType { PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4 }

    public class UIBehaviour : MonoBehaviour { }

    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        [Serializable] public class TriggerEvent : UnityEvent<BaseEventData> { }
        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }
        [SerializeField] List<Entry> m_Delegates = new List<Entry>();
        public List<Entry> triggers { get => m_Delegates; set => m_Delegates = value; }

        void Execute(EventTriggerType id, BaseEventData data)
        {
            foreach (var e in m_Delegates.ToArray()) if (e.eventID == id) e.callback?.Invoke(data);
        }
        public void OnPointerEnter(PointerEventData d) => Execute(EventTriggerType.PointerEnter, d);
        public void OnPointerExit(PointerEventData d) => Execute(EventTriggerType.PointerExit, d);
        public void OnPointerDown(PointerEventData d) => Execute(EventTriggerType.PointerDown, d);
        public void OnPointerUp(PointerEventData d) => Execute(EventTriggerType.PointerUp, d);
        public void OnPointerClick(PointerEventData d) => Execute(EventTriggerType.PointerClick, d);
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        GameObject _hovered, _pressed;

        void OnEnable() { if (current == null) current = this; }
        /// <summary>
        /// Disabling the current system leaves current null even if another one is enabled, whereas
        /// Unity falls back to another enabled EventSystem.
        /// </summary>
        void OnDisable() { if (current == this) current = null; }

        /// <summary>
        /// This only stores the object; Unity also sends deselect and select events to the old and
        /// new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        /// <summary>The screen point a click at <paramref name="target"/> lands on: the centre of its rect.</summary>
        internal static Vector2 ScreenPointOf(GameObject target)
        {
            var t = target.transform;
            return t is RectTransform rt ? (Vector2)rt.TransformPoint(rt.rect.center) : (Vector2)t.position;
        }

        static GameObject HandlerOf<T>(GameObject start) where T : class, IEventSystemHandler
        {
            for (var t = start?.transform; t != null; t = t.parent)
                if (t.gameObject.GetComponents<T>().Any(h => !(h is Behaviour b) || b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }

        static void Send<T>(GameObject go, PointerEventData data, Action<T, PointerEventData> call) where T : class, IEventSystemHandler
        {
            if (go == null) return;
            foreach (var h in go.GetComponents<T>())
                if (!(h is Behaviour b) || b.isActiveAndEnabled)
                {
                    // Unity's event system logs a handler's exception and goes on with the frame.
                    try { call(h, data); }
                    catch (Exception e) { Debug.LogException(e); }
                }
        }

        static IEnumerable<GameObject> Chain(GameObject go)
        {
            for (var t = go?.transform; t != null; t = t.parent) yield return t.gameObject;
        }

        /// <summary>Moves the pointer onto <paramref name="target"/> (exit and enter events) and presses there.</summary>
        internal void PointerDown(GameObject target, Vector2 position)
        {
            var data = new PointerEventData { position = position };
            var newChain = Chain(target).ToList();
            foreach (var g in Chain(_hovered).Where(g => !newChain.Contains(g)).ToList())
                Send<IPointerExitHandler>(g, data, (h, d) => h.OnPointerExit(d));
            var oldChain = Chain(_hovered).ToList();
            _hovered = target;
            foreach (var g in newChain.Where(g => !oldChain.Contains(g)).Reverse().ToList())
                Send<IPointerEnterHandler>(g, data, (h, d) => h.OnPointerEnter(d));
            _pressed = target;
            var down = HandlerOf<IPointerDownHandler>(target);
            Send<IPointerDownHandler>(down, data, (h, d) => h.OnPointerDown(d));
            if (target != null && target) currentSelectedGameObject = HandlerOf<IPointerClickHandler>(target) ?? target;
        }

        /// <summary>Releases the pointer: up to the pressed object, click to its click handler.</summary>
        internal void PointerUp(Vector2 position)
        {
            var data = new PointerEventData { position = position };
            var target = _pressed;
            _pressed = null;
            if (target == null) return;
            Send<IPointerUpHandler>(HandlerOf<IPointerUpHandler>(target), data, (h, d) => h.OnPointerUp(d));
            // The click goes to the pressed object wherever the pointer is released; Unity sends a
            // click only when the release lands over the same object.
            Send<IPointerClickHandler>(HandlerOf<IPointerClickHandler>(target), data, (h, d) => h.OnPointerClick(d));
        }
    }
}
