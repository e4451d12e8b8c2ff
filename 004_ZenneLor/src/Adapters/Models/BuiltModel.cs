using System.Collections.Generic;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Models
{
    /// <summary>
    /// A loaded model's host object and the assets made for it, so both are destroyed together.
    /// </summary>
    internal sealed class BuiltModel
    {
        private readonly List<Object> _owned = new List<Object>();

        public BuiltModel(GameObject host)
        {
            Host = host;
        }

        public GameObject Host { get; }

        public T Own<T>(T made) where T : Object
        {
            _owned.Add(made);
            return made;
        }

        public void DestroyAssets()
        {
            foreach (Object asset in _owned)
            {
                Object.Destroy(asset);
            }

            _owned.Clear();
        }

        public void Destroy()
        {
            Object.Destroy(Host);
            DestroyAssets();
        }
    }
}
