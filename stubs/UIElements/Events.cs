// Stand-in for UI Toolkit events: the callback registry (RegisterCallback/UnregisterCallback with the
// trickle-down and bubble-up phases), SendEvent dispatch along the element's parents, and the event
// types the views handle (pointer, click, change, geometry). Disabled elements get no pointer or
// click events.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown
    {
        NoTrickleDown = 0,
        TrickleDown = 1
    }

    public enum MouseButton
    {
        /// <summary>
        /// Unity's MouseButton also names the right and middle buttons; this stub names only the
        /// left one, so 1 and 2 have no name here.
        /// </summary>
        LeftMouse = 0
    }

    public abstract class EventBase
    {
        public CallbackEventHandler target { get; set; }

        public bool bubbles { get; protected set; } = true;

        public bool tricklesDown { get; protected set; } = true;

        internal bool isPropagationStopped { get; private set; }

        internal virtual bool NeedsEnabledTarget => false;

        public void StopPropagation()
        {
            isPropagationStopped = true;
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Unity takes the event from a pool, and the caller must dispose of it to return it; this
        /// stub creates a new instance on each call and keeps no pool.
        /// </summary>
        public static T GetPooled()
        {
            return new T();
        }
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }

        public int button { get; set; }

        internal override bool NeedsEnabledTarget => true;

        public static T GetPooled(int pointerId)
        {
            T evt = GetPooled();
            evt.pointerId = pointerId;
            return evt;
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent>
    {
    }

    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent>
    {
    }

    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent>
    {
    }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        public PointerEnterEvent()
        {
            bubbles = false;
        }
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        public PointerLeaveEvent()
        {
            bubbles = false;
        }
    }

    public sealed class ClickEvent : PointerEventBase<ClickEvent>
    {
    }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public int pointerId { get; set; }
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public GeometryChangedEvent()
        {
            bubbles = false;
            tricklesDown = false;
        }
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
    }

    public abstract class CallbackEventHandler
    {
        private readonly List<(Type Type, Delegate Callback, Action<EventBase> Invoke, TrickleDown Phase)> _callbacks =
            new List<(Type, Delegate, Action<EventBase>, TrickleDown)>();

        internal abstract CallbackEventHandler ParentHandler { get; }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            UnregisterCallback(callback, useTrickleDown);
            _callbacks.Add((typeof(TEventType), callback, evt => callback((TEventType)evt), useTrickleDown));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            _callbacks.RemoveAll(entry =>
                entry.Type == typeof(TEventType) && Equals(entry.Callback, callback) && entry.Phase == useTrickleDown);
        }

        /// <summary>Dispatches at once: trickle-down from the root, the target, bubble-up, then the target's own default action.</summary>
        public void SendEvent(EventBase e)
        {
            // Unity's VisualElement.SendEvent does nothing for an element that is not in a panel;
            // this stub dispatches at once whether or not the target's tree belongs to a panel.
            e.target ??= this;
            CallbackEventHandler target = e.target;
            if (!target.CanReceive(e))
            {
                return;
            }

            var path = new List<CallbackEventHandler>();
            for (CallbackEventHandler handler = target.ParentHandler; handler != null; handler = handler.ParentHandler)
            {
                path.Add(handler);
            }

            if (e.tricklesDown)
            {
                for (int index = path.Count - 1; index >= 0 && !e.isPropagationStopped; index--)
                {
                    path[index].Invoke(e, TrickleDown.TrickleDown);
                }
            }

            if (!e.isPropagationStopped)
            {
                target.Invoke(e, null);
            }

            if (e.bubbles)
            {
                for (int index = 0; index < path.Count && !e.isPropagationStopped; index++)
                {
                    path[index].Invoke(e, TrickleDown.NoTrickleDown);
                }
            }

            target.ExecuteDefaultAction(e);
        }

        internal virtual bool CanReceive(EventBase evt)
        {
            return true;
        }

        /// <summary>What the element itself does with an event once its callbacks have run (e.g. a button's click).</summary>
        protected virtual void ExecuteDefaultAction(EventBase evt)
        {
        }

        private void Invoke(EventBase e, TrickleDown? only)
        {
            foreach ((Type Type, Delegate Callback, Action<EventBase> Invoke, TrickleDown Phase) entry in _callbacks.ToArray())
            {
                if (entry.Type == e.GetType() && (only == null || entry.Phase == only))
                {
                    entry.Invoke(e);
                }
            }
        }
    }

    /// <summary>Pointer capture by pointer id: the capturing element is only recorded (no pointer routing here).</summary>
    public static class PointerCaptureHelper
    {
        private static readonly Dictionary<int, CallbackEventHandler> Captures = new Dictionary<int, CallbackEventHandler>();

        public static void CapturePointer(this CallbackEventHandler handler, int pointerId)
        {
            if (Captures.TryGetValue(pointerId, out CallbackEventHandler previous) && previous != handler)
            {
                ReleasePointer(previous, pointerId);
            }

            Captures[pointerId] = handler;
        }

        public static bool HasPointerCapture(this CallbackEventHandler handler, int pointerId)
        {
            return Captures.TryGetValue(pointerId, out CallbackEventHandler captured) && captured == handler;
        }

        public static void ReleasePointer(this CallbackEventHandler handler, int pointerId)
        {
            if (!HasPointerCapture(handler, pointerId))
            {
                return;
            }

            Captures.Remove(pointerId);
            PointerCaptureOutEvent evt = PointerCaptureOutEvent.GetPooled();
            evt.pointerId = pointerId;
            handler.SendEvent(evt);
        }
    }
}
