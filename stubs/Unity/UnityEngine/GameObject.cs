// Stand-in for Unity's UnityEngine.GameObject, Component and Behaviour (Unity is not on this machine).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;
        private bool _destroying;

        public GameObject(string name)
            : this(name, true)
        {
        }

        // inScene false: an asset (a prefab from a bundle), not a live scene object.
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            if (inScene)
            {
                Player.Register(this);
            }
        }

        public Transform transform { get; }

        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31 and logs an error otherwise.
        /// </summary>
        public int layer { get; set; }

        public bool activeInHierarchy => _activeSelf && !IsDestroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }
            _activeSelf = value;
            RefreshTree();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// DisallowMultipleComponent is never checked here, so a second component of such a type is
        /// added. Unity refuses that and adds nothing.
        /// </summary>
        private Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (required.Required != null && GetComponent(required.Required) == null)
                {
                    AddComponent(required.Required);
                }
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            (component as Behaviour)?.RefreshState();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        internal Component GetComponent(Type type)
        {
            foreach (Component c in Components)
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            GetComponentsInChildren(includeInactive, found);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            GetComponentsInChildren(includeInactive, found);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.Components)
            {
                if (c is T t)
                {
                    results.Add(t);
                }
            }
            foreach (Transform child in go.transform.Children)
            {
                Collect(child.gameObject, includeInactive, results);
            }
        }

        // Sends activation messages to this object's and its children's behaviours after a state change.
        internal void RefreshTree()
        {
            foreach (Component c in Components.ToArray())
            {
                (c as Behaviour)?.RefreshState();
            }
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.RefreshTree();
            }
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)") { layer = layer, hideFlags = hideFlags };
            copy._activeSelf = _activeSelf;
            copy.transform.CopyLocal(transform);
            copy.transform.SetParent(parent, false);
            foreach (Component c in Components)
            {
                if (c is Transform)
                {
                    continue;
                }
                var cc = (Component)c.CloneObject();
                cc.gameObject = copy;
                (cc as Behaviour)?.ResetState();
                copy.Components.Add(cc);
            }
            foreach (Transform child in transform.Children)
            {
                child.gameObject.Clone(copy.transform).name = child.gameObject.name;
            }
            copy.RefreshTree();
            return copy;
        }

        internal override void DestroyNow()
        {
            if (IsDestroyed || _destroying)
            {
                return;
            }
            _destroying = true;
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            foreach (Component c in Components.ToArray())
            {
                if (c != transform)
                {
                    c.DestroyNow();
                }
            }
            transform.SetParent(null, false);
            transform.IsDestroyed = true;
            base.DestroyNow();
            Player.Unregister(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set
            {
                if (gameObject != null)
                {
                    gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        internal override void DestroyNow()
        {
            if (IsDestroyed)
            {
                return;
            }
            // Unity refuses to destroy a Transform on its own and logs an error; here destroying
            // it destroys its whole GameObject.
            if (this is Transform)
            {
                gameObject.DestroyNow();
                return;
            }
            (this as Behaviour)?.SendDestroyMessages();
            gameObject?.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    RefreshState();
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;

        internal virtual void RefreshState()
        {
        }

        internal virtual void ResetState()
        {
        }

        internal virtual void SendDestroyMessages()
        {
        }
    }
}
