/*
 * Maps slot keys to anchor Transforms set in the inspector, building a lookup dictionary lazily on
 * the first GetAnchor call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Equipment
{
    public sealed class SlotAnchors : MonoBehaviour
    {
        [System.Serializable]
        public struct Entry
        {
            public string SlotKey;
            public Transform Anchor;
        }

        [SerializeField] private Entry[] _entries = System.Array.Empty<Entry>();

        private Dictionary<string, Transform> _byKey;

        public Transform GetAnchor(string slotKey)
        {
            EnsureIndex();
            // An unknown key returns null; a null slotKey makes TryGetValue throw
            // ArgumentNullException.
            return _byKey.TryGetValue(slotKey, out var anchor) ? anchor : null;
        }

        private void EnsureIndex()
        {
            // The index is built only once, so entries changed after the first lookup are not
            // seen.
            if (_byKey != null)
            {
                return;
            }

            _byKey = new Dictionary<string, Transform>(_entries.Length);
            foreach (var entry in _entries)
            {
                // Entries with an empty key or a missing anchor are skipped; for duplicate keys
                // the later entry wins.
                if (string.IsNullOrEmpty(entry.SlotKey) || entry.Anchor == null)
                {
                    continue;
                }

                _byKey[entry.SlotKey] = entry.Anchor;
            }
        }
    }
}
