// Stand-in for Unity's UnityEngine.EventSystems: event data, handler interfaces and EventTrigger; no
// input module.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        /// <summary>
        /// Only Left and Right exist here, while Unity also has Middle.
        /// </summary>
        public enum InputButton { Left, Right }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public bool dragging { get; set; }
    }

    public enum EventTriggerType { PointerEnter }

    /// <summary>
    /// Only pointer-enter entries are dispatched here, while Unity's EventTrigger handles every
    /// trigger type, including clicks, drags and drops.
    /// </summary>
    public class EventTrigger : MonoBehaviour, IPointerEnterHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerEnter;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            foreach (Entry e in triggers.ToArray())
                if (e.eventID == EventTriggerType.PointerEnter) e.callback.Invoke(eventData);
        }
    }
}
