// Stand-in for the Unity engine: the UI components and events that the CrossPromo plugin calls.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
            {
                Debug.Run(() => call());
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            listeners.Add(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in listeners.ToArray())
            {
                Debug.Run(() => call(arg0));
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : Component
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class RawImage : Component
    {
        public Texture texture { get; set; }
    }

    public class Text : Component
    {
        public string text { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public enum EventTriggerType
    {
        /// <summary>
        /// Only PointerDown exists in this stub, with the same value 2 it has in Unity, where the
        /// enum has many more members.
        /// </summary>
        PointerDown = 2
    }

    public class BaseEventData
    {
    }

    public class EventTrigger : Component
    {
        public List<Entry> triggers { get; } = new List<Entry>();

        /// <summary>
        /// Delivers a press to the entries for <see cref="EventTriggerType.PointerDown"/>.
        /// </summary>
        public void OnPointerDown(BaseEventData eventData)
        {
            foreach (Entry entry in triggers.ToArray())
            {
                if (entry.eventID == EventTriggerType.PointerDown)
                {
                    entry.callback.Invoke(eventData);
                }
            }
        }

        public class Entry
        {
            public EventTriggerType eventID;
            /// <summary>
            /// Null by default here, unlike Unity, where each Entry starts with a new TriggerEvent.
            /// An entry left without one makes OnPointerDown throw.
            /// </summary>
            public TriggerEvent callback;
        }

        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }
    }
}
