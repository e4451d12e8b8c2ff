// Stand-in for Unity's UnityEngine.UIElements.VisualElement (Unity is not on this machine): the element tree, classes, events, focus.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode
    {
        Position,
        Ignore
    }

    public abstract class Focusable : IEventHandler
    {
        public bool focusable { get; set; }

        public abstract FocusController focusController { get; }

        public abstract void Focus();

        public abstract void Blur();

        public abstract void SendEvent(EventBase e);
    }

    public class VisualElement : Focusable, IVisualElementScheduler
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly HashSet<string> _classes = new HashSet<string>();
        private List<Callback> _callbacks;
        private bool _enabledSelf = true;
        private InlineStyle _style;
        internal Rect? ReportedLayout;
        internal List<StyleSheet> StyleSheets;

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool visible { get; set; } = true;
        public VisualElement parent { get; private set; }
        public IPanel panel { get; private set; }
        public virtual VisualElement contentContainer => this;
        public IStyle style => _style ??= new InlineStyle(this);
        public IResolvedStyle resolvedStyle => new ResolvedStyle(this);
        public IVisualElementScheduler schedule => this;
        public override FocusController focusController => panel?.focusController;

        // ---- Tree ----

        public int childCount => contentContainer._children.Count;

        public VisualElement this[int index] => contentContainer._children[index];

        public IEnumerable<VisualElement> Children() => contentContainer._children;

        public VisualElement ElementAt(int index) => this[index];

        public int IndexOf(VisualElement element) => contentContainer._children.IndexOf(element);

        public void Add(VisualElement child) => contentContainer.HierarchyInsert(contentContainer._children.Count, child);

        public void Insert(int index, VisualElement element) => contentContainer.HierarchyInsert(index, element);

        public void Remove(VisualElement element)
        {
            if (element == null || element.parent != contentContainer)
            {
                throw new ArgumentException("This VisualElement is not my child");
            }
            contentContainer.HierarchyRemoveAt(contentContainer._children.IndexOf(element));
        }

        public void RemoveAt(int index) => contentContainer.HierarchyRemoveAt(index);

        public void Clear()
        {
            VisualElement container = contentContainer;
            while (container._children.Count > 0)
            {
                container.HierarchyRemoveAt(container._children.Count - 1);
            }
        }

        public void RemoveFromHierarchy() => parent?.HierarchyRemoveAt(parent._children.IndexOf(this));

        public void BringToFront()
        {
            if (parent != null)
            {
                parent._children.Remove(this);
                parent._children.Add(this);
                LayoutChanged();
            }
        }

        public bool Contains(VisualElement child)
        {
            for (VisualElement e = child?.parent; e != null; e = e.parent)
            {
                if (e == this)
                {
                    return true;
                }
            }
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (VisualElement e = parent; e != null; e = e.parent)
            {
                if (e is T found)
                {
                    return found;
                }
            }
            return null;
        }

        internal List<VisualElement> HierarchyChildren => _children;

        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child == null || child == this)
            {
                throw new ArgumentException("Cannot add null or itself as a child");
            }
            if (child.parent == this && _children.IndexOf(child) < index)
            {
                index--;
            }
            child.RemoveFromHierarchy();
            child.parent = this;
            _children.Insert(index, child);
            LayoutChanged();
            child.SetPanel(panel);
        }

        internal void HierarchyRemoveAt(int index)
        {
            VisualElement child = _children[index];
            child.SetPanel(null);
            _children.RemoveAt(index);
            child.parent = null;
            LayoutChanged();
        }

        // Attach/Detach events go to every element whose panel changes, parent first.
        internal void SetPanel(IPanel next)
        {
            if (panel == next)
            {
                return;
            }
            if (panel != null)
            {
                SendEvent(DetachFromPanelEvent.GetPooled(panel, next));
                if (panel.focusController.focusedElement == this)
                {
                    panel.focusController.Set(null, false);
                }
                PointerCaptureHelper.ReleaseAll(this);
            }
            IPanel origin = panel;
            panel = next;
            if (next != null)
            {
                ReportedLayout = null;
                UiLoop.QueueGeometry(this);
                SendEvent(AttachToPanelEvent.GetPooled(origin, next));
            }
            foreach (VisualElement child in _children.ToArray())
            {
                child.SetPanel(next);
            }
        }

        // ---- Classes ----

        public void AddToClassList(string className)
        {
            _classes.Add(className);
            LayoutChanged();
        }

        public void RemoveFromClassList(string className)
        {
            _classes.Remove(className);
            LayoutChanged();
        }

        public bool ClassListContains(string cls) => _classes.Contains(cls);

        internal IEnumerable<string> Classes => _classes;

        public void EnableInClassList(string className, bool enable)
        {
            LayoutChanged();
            if (enable)
            {
                _classes.Add(className);
            }
            else
            {
                _classes.Remove(className);
            }
        }

        // ---- Enabled state ----

        public bool enabledSelf => _enabledSelf;

        public bool enabledInHierarchy => _enabledSelf && (parent == null || parent.enabledInHierarchy);

        public void SetEnabled(bool value)
        {
            _enabledSelf = value;
            if (!value && focusController?.focusedElement is VisualElement focused && (focused == this || Contains(focused)))
            {
                focused.Blur();
            }
        }

        // ---- Layout, plainly: on a panel, elements stack in a column in tree order, each as wide as its parent; a
        // leaf is a 20 px line, a parent as high as its shown children; an inline left or top places an element over
        // the column, and an inline width or height wins. The panel's root is a 1920 x 1080 screen. Off a panel,
        // only the inline values count. ----

        private const float LineHeight = 20f;
        private static int s_layoutVersion;
        private int _layoutVersion = -1;
        private Rect _flow;

        // Any change to the tree, a class or an inline position, size or display lays the panel out again when next read.
        internal static void LayoutChanged() => s_layoutVersion++;

        public Rect layout
        {
            get
            {
                if (style.display == DisplayStyle.None)
                {
                    return default;
                }
                if (panel == null)
                {
                    return new Rect(Px(style.left), Px(style.top), Px(style.width), Px(style.height));
                }
                if (_layoutVersion != s_layoutVersion)
                {
                    VisualElement root = panel.visualTree;
                    root.Flow(Px(root.style.top), 1920f, false);
                    if (root.style.height.keyword != StyleKeyword.Undefined)
                    {
                        root._flow.height = 1080f;
                    }
                }
                return _flow;
            }
        }

        // Lays this element out at that top and its subtree under it; returns the height it takes in its parent's column.
        private float Flow(float top, float parentWidth, bool hidden)
        {
            _layoutVersion = s_layoutVersion;
            hidden |= resolvedStyle.display == DisplayStyle.None;
            float width = style.width.keyword == StyleKeyword.Undefined ? Px(style.width) : parentWidth;
            float height = 0f;
            foreach (VisualElement child in _children)
            {
                bool placed = child.style.left.keyword == StyleKeyword.Undefined || child.style.top.keyword == StyleKeyword.Undefined;
                float taken = child.Flow(placed ? Px(child.style.top) : height, width, hidden);
                height += placed ? 0f : taken;
            }
            height = style.height.keyword == StyleKeyword.Undefined ? Px(style.height) : height > 0f ? height : LineHeight;
            _flow = hidden ? default : new Rect(Px(style.left), top, width, height);
            return hidden ? 0f : height;
        }

        /// <summary>
        /// Only the parents' layout offsets are summed, and the inline rotate is never applied.
        /// Unity's worldBound takes the element's transform into account.
        /// </summary>
        public Rect worldBound
        {
            get
            {
                Rect local = layout;
                if (parent == null)
                {
                    return local;
                }
                Rect outer = parent.worldBound;
                return new Rect(outer.x + local.x, outer.y + local.y, local.width, local.height);
            }
        }

        /// <summary>
        /// Unity's contentRect leaves out padding and border. Here it is always the whole layout
        /// size, so an inline paddingLeft does not shrink it.
        /// </summary>
        public Rect contentRect => new Rect(0f, 0f, layout.width, layout.height);

        public Vector2 WorldToLocal(Vector2 p) => new Vector2(p.x - worldBound.x, p.y - worldBound.y);

        public Rect WorldToLocal(Rect r) => new Rect(r.x - worldBound.x, r.y - worldBound.y, r.width, r.height);

        /// <summary>
        /// Empty in this stub, whereas Unity asks for the element to be drawn again.
        /// </summary>
        public void MarkDirtyRepaint()
        {
        }

        /// <summary>
        /// Percent lengths and keywords such as Auto come out as 0 px here, whereas Unity resolves
        /// a percentage against the parent's size. For example, width = new Length(50,
        /// LengthUnit.Percent) gives a layout width of 0 in both the off-panel and the Flow paths.
        /// </summary>
        private static float Px(StyleLength length)
        {
            return length.keyword == StyleKeyword.Undefined && length.value.unit == LengthUnit.Pixel ? length.value.value : 0f;
        }

        // ---- Focus ----

        public override void Focus()
        {
            // Unity's Focus also requires the element to be visible and displayed. This stub
            // checks only focusable, being on a panel and enabledInHierarchy, so a hidden or
            // display-none element can take focus here.
            if (focusable && panel != null && enabledInHierarchy)
            {
                panel.focusController.Set(this, true);
            }
        }

        public override void Blur()
        {
            if (panel != null && panel.focusController.focusedElement == this)
            {
                panel.focusController.Set(null, true);
            }
        }

        // ---- Events: trickle down from the root, the target, then bubble up ----

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            _callbacks ??= new List<Callback>();
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            if (_callbacks.Exists(c => c.Original.Equals(callback) && c.Trickle == trickle))
            {
                return;
            }
            _callbacks.Add(new Callback(typeof(TEventType), callback, trickle, e => callback((TEventType)e)));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            _callbacks?.RemoveAll(c => c.Original.Equals(callback) && c.Trickle == trickle);
        }

        // Whether a click, pointer, key or change callback listens here: what a user can act on.
        internal bool Listens => _callbacks != null && _callbacks.Exists(c =>
            c.Type == typeof(ClickEvent) || c.Type == typeof(PointerDownEvent) || c.Type == typeof(PointerUpEvent)
            || c.Type == typeof(PointerMoveEvent) || c.Type == typeof(PointerEnterEvent) || c.Type == typeof(PointerLeaveEvent)
            || c.Type == typeof(KeyDownEvent) || c.Type == typeof(KeyUpEvent)
            || (c.Type.IsGenericType && c.Type.GetGenericTypeDefinition() == typeof(ChangeEvent<>)));

        public override void SendEvent(EventBase e)
        {
            e.target ??= this;
            VisualElement target = e.target as VisualElement ?? this;
            if (e.SkipsDisabled && !target.enabledInHierarchy)
            {
                return;
            }
            var path = new List<VisualElement>();
            for (VisualElement p = target.parent; p != null; p = p.parent)
            {
                path.Add(p);
            }
            if (e.TricklesDown)
            {
                for (int i = path.Count - 1; i >= 0 && !e.PropagationStopped; i--)
                {
                    path[i].Invoke(e, true);
                }
            }
            if (!e.PropagationStopped)
            {
                target.Invoke(e, true);
                if (!e.ImmediateStopped)
                {
                    target.Invoke(e, false);
                }
            }
            if (e.Bubbles)
            {
                for (int i = 0; i < path.Count && !e.PropagationStopped; i++)
                {
                    path[i].Invoke(e, false);
                }
            }
            e.CurrentTarget = null;
        }

        private void Invoke(EventBase e, bool trickle)
        {
            if (_callbacks == null)
            {
                return;
            }
            e.CurrentTarget = this;
            Type type = e.GetType();
            foreach (Callback callback in _callbacks.ToArray())
            {
                if (callback.Type != type || callback.Trickle != trickle)
                {
                    continue;
                }
                try
                {
                    callback.Invoke(e);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
                if (e.ImmediateStopped)
                {
                    return;
                }
            }
        }

        private sealed class Callback
        {
            public readonly Type Type;
            public readonly Delegate Original;
            public readonly bool Trickle;
            public readonly Action<EventBase> Invoke;

            public Callback(Type type, Delegate original, bool trickle, Action<EventBase> invoke)
            {
                Type = type;
                Original = original;
                Trickle = trickle;
                Invoke = invoke;
            }
        }

        // ---- Scheduling ----

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action<TimerState> timerUpdateEvent) => new ScheduledItem(this, timerUpdateEvent);

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action updateEvent) => new ScheduledItem(this, _ => updateEvent());
    }

    public enum MouseButton
    {
        LeftMouse,
        RightMouse,
        MiddleMouse
    }

    // The element holding each pointer; PointerCaptureOutEvent goes to the one losing it.
    public static class PointerCaptureHelper
    {
        private static readonly Dictionary<int, IEventHandler> s_captures = new Dictionary<int, IEventHandler>();

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            s_captures.TryGetValue(pointerId, out IEventHandler previous);
            if (previous == handler)
            {
                return;
            }
            // Only the element losing the pointer is told, through SendCaptureOut. Unity also
            // sends PointerCaptureEvent to the element that takes the pointer; this stub never
            // does.
            s_captures[pointerId] = handler;
            SendCaptureOut(previous, pointerId);
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (handler.HasPointerCapture(pointerId))
            {
                s_captures.Remove(pointerId);
                SendCaptureOut(handler, pointerId);
            }
        }

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId)
        {
            return handler != null && s_captures.TryGetValue(pointerId, out IEventHandler e) && e == handler;
        }

        internal static IEventHandler Holder(int pointerId) => s_captures.TryGetValue(pointerId, out IEventHandler e) ? e : null;

        internal static void ReleaseAll(IEventHandler handler)
        {
            foreach (KeyValuePair<int, IEventHandler> capture in new List<KeyValuePair<int, IEventHandler>>(s_captures))
            {
                if (capture.Value == handler)
                {
                    handler.ReleasePointer(capture.Key);
                }
            }
        }

        private static void SendCaptureOut(IEventHandler handler, int pointerId)
        {
            if (handler != null)
            {
                PointerCaptureOutEvent e = PointerCaptureOutEvent.GetPooled();
                e.pointerId = pointerId;
                handler.SendEvent(e);
            }
        }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    internal sealed class Panel : IPanel
    {
        public Panel(VisualElement root)
        {
            visualTree = root;
            focusController = new FocusController();
            root.SetPanel(this);
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
    }

    public sealed class FocusController
    {
        internal FocusController()
        {
        }

        public Focusable focusedElement { get; private set; }

        // FocusOut (old), FocusIn (new), then Blur (old).
        internal void Set(VisualElement next, bool notify)
        {
            var previous = focusedElement as VisualElement;
            if (previous == next)
            {
                return;
            }
            focusedElement = next;
            if (!notify)
            {
                return;
            }
            previous?.SendEvent(FocusOutEvent.GetPooled());
            next?.SendEvent(FocusInEvent.GetPooled());
            // After this BlurEvent, Unity also sends FocusEvent to the newly focused element; this
            // stub sends none.
            previous?.SendEvent(BlurEvent.GetPooled());
        }
    }
}
