// Stand-in for Unity's UnityEngine.Object (Unity is not on this machine).
using System.Collections.Generic;
using System.Threading;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private int _id = Interlocked.Increment(ref s_nextId);
        private string _name = "";

        internal bool IsDestroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public override string ToString() => $"{name} ({GetType().FullName})";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => _id;

        // A destroyed object compares equal to null, as in Unity.
        public static implicit operator bool(Object obj) => obj is not null && !obj.IsDestroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aAlive = a;
            bool bAlive = b;
            if (!aAlive || !bAlive)
            {
                return aAlive == bAlive;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        // Deferred to the end of the current frame.
        public static void Destroy(Object obj)
        {
            if (obj)
            {
                Player.ScheduleDestroy(obj);
            }
        }

        internal virtual void DestroyNow()
        {
            IsDestroyed = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go)
            {
                return (T)(Object)go.Clone(parent);
            }
            if (original is Component c)
            {
                return (T)(Object)c.gameObject.Clone(parent).GetComponent(c.GetType());
            }
            // Instantiate of any other Object is a shallow MemberwiseClone that keeps the name, so
            // reference-type fields stay shared with the original, whereas Unity copies the
            // serialized data and appends "(Clone)" to the name.
            return (T)original.CloneObject();
        }

        internal Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = Interlocked.Increment(ref s_nextId);
            copy.IsDestroyed = false;
            return copy;
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (T found in Player.FindLive<T>())
            {
                return found;
            }
            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return new List<T>(Player.FindLive<T>()).ToArray();
        }
    }

    [System.Flags]
    public enum HideFlags
    {
        DontSaveInBuild = 16,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None = 0
    }
}
