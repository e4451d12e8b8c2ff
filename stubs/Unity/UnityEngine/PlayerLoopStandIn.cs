// Stand-in for Unity's player loop (Unity is not on this machine): not Unity API, the host's hook to run frames.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine.StandIn
{
    public static class Player
    {
        private static readonly MainThreadContext s_context = new MainThreadContext();
        private static readonly List<GameObject> s_live = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_waiting = new List<Coroutine>();
        private static readonly List<Coroutine> s_endOfFrame = new List<Coroutine>();
        private static readonly List<Object> s_destroyQueue = new List<Object>();
        private static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();
        private static bool s_quitDone;

        // Raised once per frame, after Update.
        public static event Action FrameTicked;

        public static bool IsQuitting { get; private set; }

        internal static int FrameCount { get; private set; }

        // Makes the calling thread the main thread: async continuations and web-request completions run in Frame.
        public static void Install() => SynchronizationContext.SetSynchronizationContext(s_context);

        // Queues work for the next Frame; safe from any thread.
        internal static void Post(Action action) => s_context.Post(_ => action(), null);

        /// <summary>
        /// Each frame runs posted work, pending Start calls, Update, FrameTicked, ordinary
        /// coroutine steps, LateUpdate, end-of-frame coroutines and then queued destroys; unlike
        /// Unity's loop, this method sends no FixedUpdate or OnGUI and does no rendering, and it
        /// sets only the unscaled delta time.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Install();
            FrameCount++;
            Time.unscaledDeltaTime = deltaTime;
            s_context.RunQueued();
            RunStarts();
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.IsLive && mb.Started)
                {
                    mb.SendMessageNow("Update");
                }
            }
            Guard(() => FrameTicked?.Invoke());
            StepWaiting(s_waiting);
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.IsLive && mb.Started)
                {
                    mb.SendMessageNow("LateUpdate");
                }
            }
            StepWaiting(s_endOfFrame);
            ProcessDestroys();
            if (IsQuitting)
            {
                Quit();
            }
        }

        // Raises the quitting path once: OnApplicationQuit, then every object is destroyed.
        public static void Quit()
        {
            IsQuitting = true;
            if (s_quitDone)
            {
                return;
            }
            s_quitDone = true;
            Broadcast("OnApplicationQuit");
            foreach (GameObject go in s_live.ToArray())
            {
                if (go.transform.parent == null)
                {
                    go.DestroyNow();
                }
            }
            ProcessDestroys();
        }

        internal static void RequestQuit() => IsQuitting = true;

        // Ends the run, if any, and starts a new one in this process, as a fresh player would: no objects,
        // nothing queued, and PlayerPrefs read again from the data folder. Tests run one player per test.
        public static void Restart()
        {
            Quit();
            while (s_context.HasQueued) s_context.Drop();
            s_pendingStart.Clear();
            s_waiting.Clear();
            s_endOfFrame.Clear();
            IsQuitting = false;
            s_quitDone = false;
            Application.ClearFocusHandlers();
            PlayerPrefs.Reload();
            Install();
        }

        public static void SetPaused(bool paused) => Broadcast("OnApplicationPause", paused);

        public static void SetFocus(bool focused)
        {
            Broadcast("OnApplicationFocus", focused);
            Guard(() => Application.RaiseFocusChanged(focused));
        }

        internal static void Register(GameObject go) => s_live.Add(go);

        internal static void Unregister(GameObject go) => s_live.Remove(go);

        internal static IEnumerable<T> FindLive<T>() where T : Object
        {
            foreach (GameObject go in s_live.ToArray())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                if (go is T self)
                {
                    yield return self;
                }
                foreach (Component c in go.Components.ToArray())
                {
                    if (c is T t)
                    {
                        yield return t;
                    }
                }
            }
        }

        internal static void ScheduleDestroy(Object obj)
        {
            if (!s_destroyQueue.Contains(obj))
            {
                s_destroyQueue.Add(obj);
            }
        }

        internal static void QueueStart(MonoBehaviour mb)
        {
            if (!s_pendingStart.Contains(mb))
            {
                s_pendingStart.Add(mb);
            }
        }

        internal static void StartCoroutine(Coroutine co) => Step(co);

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_waiting.ToArray())
            {
                if (co.Owner == owner)
                {
                    co.Stopped = true;
                }
            }
            foreach (Coroutine co in s_endOfFrame.ToArray())
            {
                if (co.Owner == owner)
                {
                    co.Stopped = true;
                }
            }
        }

        private static void RunStarts()
        {
            MonoBehaviour[] pending = s_pendingStart.ToArray();
            s_pendingStart.Clear();
            foreach (MonoBehaviour mb in pending)
            {
                if (!mb.IsLive || mb.Started)
                {
                    continue;
                }
                mb.Started = true;
                if (mb.SendMessageNow("Start") is IEnumerator routine)
                {
                    mb.StartCoroutine(routine);
                }
            }
        }

        private static List<MonoBehaviour> Behaviours()
        {
            var all = new List<MonoBehaviour>();
            foreach (GameObject go in s_live.ToArray())
            {
                foreach (Component c in go.Components)
                {
                    if (c is MonoBehaviour mb)
                    {
                        all.Add(mb);
                    }
                }
            }
            return all.OrderBy(Order).ToList();
        }

        private static int Order(MonoBehaviour mb)
        {
            Type type = mb.GetType();
            if (!s_order.TryGetValue(type, out int order))
            {
                order = (Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder)) as DefaultExecutionOrder)?.Order ?? 0;
                s_order[type] = order;
            }
            return order;
        }

        private static void Broadcast(string message, params object[] args)
        {
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (!mb.IsDestroyed && mb.gameObject.activeInHierarchy)
                {
                    mb.SendMessageNow(message, args);
                }
            }
        }

        private static void ProcessDestroys()
        {
            while (s_destroyQueue.Count > 0)
            {
                Object[] batch = s_destroyQueue.ToArray();
                s_destroyQueue.Clear();
                foreach (Object obj in batch)
                {
                    Guard(obj.DestroyNow);
                }
            }
        }

        private static void StepWaiting(List<Coroutine> list)
        {
            Coroutine[] batch = list.ToArray();
            foreach (Coroutine co in batch)
            {
                if (co.Stopped || co.Owner.IsDestroyed)
                {
                    list.Remove(co);
                    co.Finished = true;
                }
                else if (IsReady(co))
                {
                    list.Remove(co);
                    Step(co);
                }
            }
        }

        private static bool IsReady(Coroutine co)
        {
            switch (co.Wait)
            {
                case AsyncOperation op:
                    return op.isDone;
                case Coroutine other:
                    return other.Finished;
                case WaitForEndOfFrame:
                    return true;
                default:
                    // Any other yielded value, null included, resumes on the frame after the
                    // yield: a yield in frame 5 stores WaitFrame 5, the check later in frame 5
                    // sees 5 > 5 as false, and frame 6 resumes it; so a time wait such as
                    // WaitForSeconds, which Unity holds for its seconds, lasts one frame here.
                    return FrameCount > co.WaitFrame;
            }
        }

        // Runs a coroutine until its next yield, following nested enumerators.
        private static void Step(Coroutine co)
        {
            while (true)
            {
                if (co.Stopped || co.Owner.IsDestroyed)
                {
                    co.Finished = true;
                    return;
                }
                IEnumerator top = co.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.Finished = true;
                    return;
                }
                if (!moved)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0)
                    {
                        co.Finished = true;
                        return;
                    }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    co.Stack.Push(nested);
                    continue;
                }
                co.Wait = yielded;
                co.WaitFrame = FrameCount;
                (yielded is WaitForEndOfFrame ? s_endOfFrame : s_waiting).Add(co);
                return;
            }
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // The main-thread queue: work posted from any thread runs on the next Frame.
        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state) => d(state);

            public override SynchronizationContext CreateCopy() => this;

            public bool HasQueued => !_queue.IsEmpty;

            public void Drop() => _queue.TryDequeue(out _);

            public void RunQueued()
            {
                int count = _queue.Count;
                for (int i = 0; i < count && _queue.TryDequeue(out var item); i++)
                {
                    Guard(() => item.Item1(item.Item2));
                }
            }
        }
    }
}
