// Stand-in for Unity's UnityEngine.UIElements scheduler (Unity is not on this machine): items run on the stand-in frame loop.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    /// <summary>
    /// Only Pause, Resume, StartingIn and Every are declared in this stub; Unity's
    /// IVisualElementScheduledItem also has element, isActive, ExecuteLater, Until and ForDuration.
    /// </summary>
    public interface IVisualElementScheduledItem
    {
        void Pause();
        void Resume();
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    public struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime => now - start;
    }

    // Runs once per frame: scheduled items (only while their element is on a panel), then geometry reports.
    internal static class UiLoop
    {
        private static readonly List<ScheduledItem> s_items = new List<ScheduledItem>();
        private static readonly List<VisualElement> s_geometry = new List<VisualElement>();
        private static bool s_hooked;

        // Milliseconds of frame time seen so far (sum of Time.unscaledDeltaTime).
        internal static double NowMs { get; private set; }

        internal static void Add(ScheduledItem item)
        {
            Hook();
            s_items.Add(item);
        }

        internal static void Remove(ScheduledItem item) => s_items.Remove(item);

        internal static void QueueGeometry(VisualElement element)
        {
            Hook();
            if (!s_geometry.Contains(element))
            {
                s_geometry.Add(element);
            }
        }

        private static void Hook()
        {
            if (!s_hooked)
            {
                s_hooked = true;
                Player.FrameTicked += Tick;
            }
        }

        private static void Tick()
        {
            NowMs += Time.unscaledDeltaTime * 1000.0;
            foreach (ScheduledItem item in s_items.ToArray())
            {
                try
                {
                    item.Tick(NowMs);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            VisualElement[] pending = s_geometry.ToArray();
            s_geometry.Clear();
            foreach (VisualElement element in pending)
            {
                Rect now = element.layout;
                Rect old = element.ReportedLayout ?? new Rect(float.NaN, float.NaN, float.NaN, float.NaN);
                if (element.panel == null || (old.x == now.x && old.y == now.y && old.width == now.width && old.height == now.height))
                {
                    continue;
                }
                element.ReportedLayout = now;
                element.SendEvent(GeometryChangedEvent.GetPooled(old, now));
            }
        }
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private readonly VisualElement _owner;
        private readonly Action<TimerState> _action;
        private long _delay;
        private long _interval;
        private double _start;
        private double _last = -1;
        private bool _active;

        public ScheduledItem(VisualElement owner, Action<TimerState> action)
        {
            _owner = owner;
            _action = action;
            Resume();
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            _delay = delayMs;
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            _interval = intervalMs;
            return this;
        }

        public void Pause()
        {
            _active = false;
            UiLoop.Remove(this);
        }

        public void Resume()
        {
            if (_active)
            {
                return;
            }
            _active = true;
            _start = UiLoop.NowMs;
            _last = -1;
            UiLoop.Add(this);
        }

        // Runs after the delay, then every interval; without an interval it runs once.
        internal void Tick(double now)
        {
            if (!_active || _owner.panel == null || now - (_last < 0 ? _start : _last) < (_last < 0 ? _delay : _interval))
            {
                return;
            }
            var state = new TimerState { start = (long)(_last < 0 ? _start : _last), now = (long)now };
            _last = now;
            if (_interval <= 0)
            {
                Pause();
            }
            _action(state);
        }
    }
}
