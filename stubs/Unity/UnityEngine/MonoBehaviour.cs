// Stand-in for Unity's UnityEngine.MonoBehaviour (Unity is not on this machine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string, int), MethodInfo> s_messages = new Dictionary<(Type, string, int), MethodInfo>();

        private bool _awoken;
        private bool _live;
        internal bool Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Player.StartCoroutine(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Stopped = true;
            }
        }

        internal void StopAllCoroutinesInternal() => Player.StopCoroutines(this);

        internal override void RefreshState()
        {
            bool active = !IsDestroyed && gameObject != null && gameObject.activeInHierarchy;
            if (active && !_awoken)
            {
                _awoken = true;
                SendMessageNow("Awake");
            }
            bool live = active && enabled;
            if (live == _live)
            {
                return;
            }
            _live = live;
            if (live)
            {
                SendMessageNow("OnEnable");
                if (!Started)
                {
                    Player.QueueStart(this);
                }
            }
            else
            {
                SendMessageNow("OnDisable");
                if (!active)
                {
                    StopAllCoroutinesInternal();
                }
            }
        }

        internal override void ResetState()
        {
            _awoken = false;
            _live = false;
            Started = false;
        }

        internal override void SendDestroyMessages()
        {
            if (_live)
            {
                _live = false;
                SendMessageNow("OnDisable");
            }
            StopAllCoroutinesInternal();
            if (_awoken)
            {
                SendMessageNow("OnDestroy");
            }
        }

        internal bool IsLive => _live && !IsDestroyed;

        // Unity messages are found by name on public or private instance methods; exceptions are logged, not thrown.
        internal object SendMessageNow(string message, params object[] args)
        {
            MethodInfo method = FindMessage(GetType(), message, args.Length);
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(this, args.Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        private static MethodInfo FindMessage(Type type, string message, int parameterCount)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, message, parameterCount), out MethodInfo cached))
                {
                    return cached;
                }
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name == message && m.GetParameters().Length == parameterCount)
                        {
                            found = m;
                            break;
                        }
                    }
                }
                s_messages[(type, message, parameterCount)] = found;
                return found;
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Stopped;
        internal bool Finished;
        internal object Wait;
        internal int WaitFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public void Reset()
        {
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate) => _predicate = predicate;

        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitWhile(Func<bool> predicate) => _predicate = predicate;

        public override bool keepWaiting => _predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> _completed;

        public bool isDone { get; private set; }

        /// <summary>
        /// Gives only 0 before completion and 1 after, while Unity reports values in between as the
        /// work runs.
        /// </summary>
        public virtual float progress => isDone ? 1f : 0f;

        // As in Unity, a handler added after completion runs at once.
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                {
                    value?.Invoke(this);
                }
                else
                {
                    _completed += value;
                }
            }
            remove => _completed -= value;
        }

        // Called on the main thread by the stand-in when the work has finished.
        internal void Complete()
        {
            if (isDone)
            {
                return;
            }
            isDone = true;
            Action<AsyncOperation> handlers = _completed;
            _completed = null;
            try
            {
                handlers?.Invoke(this);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
