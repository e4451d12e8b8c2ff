using System;
using System.Collections.Generic;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Equipment
{
    /// <summary>
    /// The body-local attachment anchors a rig exposes, as a slot-key → Transform index.
    /// A runtime asks <see cref="GetAnchor"/> for a key and parents the accessory under
    /// whatever it returns, never a hardcoded bone name.
    /// </summary>
    public sealed class SlotAnchors : MonoBehaviour
    {
        [Serializable]
        public struct Entry
        {
            public string SlotKey;
            public Transform Anchor;
        }

        [SerializeField] private Entry[] _entries = Array.Empty<Entry>();

        private Dictionary<string, Transform> _byKey;

        /// <summary>
        /// The anchor for <paramref name="slotKey"/>, or null when this rig has no such
        /// anchor — the caller decides the fallback.
        /// </summary>
        public Transform GetAnchor(string slotKey)
        {
            EnsureIndex();
            return _byKey.TryGetValue(slotKey, out Transform anchor) ? anchor : null;
        }

        private void EnsureIndex()
        {
            if (_byKey != null) return;

            _byKey = new Dictionary<string, Transform>(_entries.Length);
            foreach (Entry entry in _entries)
            {
                if (!string.IsNullOrEmpty(entry.SlotKey) && entry.Anchor != null)
                    _byKey[entry.SlotKey] = entry.Anchor;
            }
        }
    }
}
