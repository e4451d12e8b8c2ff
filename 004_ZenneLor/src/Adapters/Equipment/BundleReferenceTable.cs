using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Equipment
{
    // Keeps one downloaded asset bundle per id and hands it out reference-counted.
    //
    // Two wearables can share a bundle, and the same mesh can be worn in several slots.
    // Unloading a bundle with unloadAllLoadedObjects set to true also destroys the assets
    // loaded from it, which is why ownership has to be the bundle, not the individual part.
    public sealed class BundleReferenceTable
    {
        private sealed class Handle
        {
            public Task<Result<AssetBundle>> Load;
            public AssetBundle Bundle;
            public int RefCount;
        }

        private readonly Dictionary<string, Handle> _handles = new();

        public int Count => _handles.Count;
        public int RefCountOf(string bundleId) => string.IsNullOrEmpty(bundleId) || !_handles.TryGetValue(bundleId, out var h) ? 0 : h.RefCount;

        // Loads the bundle on the first acquire; later acquires share the same load.
        public async Task<Result<AssetBundle>> AcquireAsync(string bundleId, Func<Task<Result<AssetBundle>>> load)
        {
            if (string.IsNullOrEmpty(bundleId)) return Result<AssetBundle>.Fail("Bundle id is required to acquire a bundle.");
            if (load == null) return Result<AssetBundle>.Fail("A load factory is required to acquire a bundle.");

            if (!_handles.TryGetValue(bundleId, out var handle))
            {
                handle = new Handle { Load = load() };
                _handles[bundleId] = handle;
            }
            handle.RefCount++;

            var result = await handle.Load;
            if (!result.IsSuccess)
            {
                // Don't keep a failed bundle counted, and don't keep the handle around.
                handle.RefCount--;
                if (handle.RefCount <= 0) _handles.Remove(bundleId);
                return result;
            }
            handle.Bundle = result.Value;
            if (handle.RefCount <= 0)
            {
                // Every holder let go while the load was pending.
                if (_handles.TryGetValue(bundleId, out var current) && current == handle) _handles.Remove(bundleId);
                if (handle.Bundle != null) handle.Bundle.Unload(true);
                handle.Bundle = null;
                return Result<AssetBundle>.Fail("Bundle was released before its load completed.");
            }
            return result;
        }

        // Unloads the bundle (and everything loaded from it) once the last
        // holder lets go.
        public void Release(string bundleId)
        {
            if (string.IsNullOrEmpty(bundleId)) return;
            if (!_handles.TryGetValue(bundleId, out var handle)) return;

            handle.RefCount--;
            if (handle.RefCount > 0) return;
            if (handle.Load != null && !handle.Load.IsCompleted) return;

            _handles.Remove(bundleId);
            if (handle.Bundle != null) handle.Bundle.Unload(true);
        }
    }
}
