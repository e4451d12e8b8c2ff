// Stand-in for Unity's UnityEngine.UIElements events (Unity is not on this machine): event types and their propagation.
using System;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown
    {
        NoTrickleDown,
        TrickleDown
    }

    /// <summary>
    /// Only SendEvent is declared in this stub; Unity's IEventHandler also declares HandleEvent,
    /// HasTrickleDownHandlers and HasBubbleUpHandlers.
    /// </summary>
    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase : IDisposable
    {
        internal virtual bool Bubbles => true;
        internal virtual bool TricklesDown => true;
        internal virtual bool SkipsDisabled => false;
        internal bool PropagationStopped;
        internal bool ImmediateStopped;
        internal bool DefaultPrevented;
        internal VisualElement CurrentTarget;

        public IEventHandler target { get; set; }

        public void StopPropagation() => PropagationStopped = true;

        public void StopImmediatePropagation()
        {
            PropagationStopped = true;
            ImmediateStopped = true;
        }

        public void PreventDefault() => DefaultPrevented = true;

        /// <summary>
        /// Dispose does nothing in this stub, unlike Unity, where disposing a pooled event hands it
        /// back to its pool.
        /// </summary>
        public void Dispose()
        {
        }
    }

    // Not pooled here: GetPooled hands out a fresh event.
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        internal override bool SkipsDisabled => true;

        // Settable so stand-in callers can describe the pointer.
        public Vector3 position { get; set; }
        public int pointerId { get; set; }
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }

        public Vector3 localPosition
        {
            get
            {
                Rect bound = CurrentTarget?.worldBound ?? default;
                return position - new Vector3(bound.x, bound.y, 0f);
            }
        }
    }

    public sealed class ClickEvent : PointerEventBase<ClickEvent>
    {
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent>
    {
    }

    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent>
    {
    }

    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent>
    {
    }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        internal override bool Bubbles => false;
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool Bubbles => false;
    }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public int pointerId { get; internal set; }
    }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        internal override bool SkipsDisabled => true;

        public KeyCode keyCode { get; private set; }
        public char character { get; private set; }
        public EventModifiers modifiers { get; private set; }

        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            T e = GetPooled();
            e.character = c;
            e.keyCode = keyCode;
            e.modifiers = modifiers;
            return e;
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent>
    {
    }

    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent>
    {
    }

    /// <summary>
    /// The focus events here carry no relatedTarget or direction, which Unity's focus events
    /// expose.
    /// </summary>
    public sealed class FocusInEvent : EventBase<FocusInEvent>
    {
    }

    public sealed class FocusOutEvent : EventBase<FocusOutEvent>
    {
    }

    public sealed class BlurEvent : EventBase<BlurEvent>
    {
        internal override bool Bubbles => false;
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            ChangeEvent<T> e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;

        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            GeometryChangedEvent e = GetPooled();
            e.oldRect = oldRect;
            e.newRect = newRect;
            return e;
        }
    }

    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;

        public IPanel originPanel { get; private set; }
        public IPanel destinationPanel { get; private set; }

        public static AttachToPanelEvent GetPooled(IPanel originPanel, IPanel destinationPanel)
        {
            AttachToPanelEvent e = GetPooled();
            e.originPanel = originPanel;
            e.destinationPanel = destinationPanel;
            return e;
        }
    }

    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;

        public IPanel originPanel { get; private set; }
        public IPanel destinationPanel { get; private set; }

        public static DetachFromPanelEvent GetPooled(IPanel originPanel, IPanel destinationPanel)
        {
            DetachFromPanelEvent e = GetPooled();
            e.originPanel = originPanel;
            e.destinationPanel = destinationPanel;
            return e;
        }
    }
}
