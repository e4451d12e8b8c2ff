using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>
    /// Reads the bundles tab's records — the build queue, the bundles built, and the items
    /// bundles are to be uploaded to — and hands them to the store. Without admin access there
    /// is nothing to read; a record that can't be read is logged, not shown, and counts as empty.
    /// </summary>
    public sealed class LoadBundlesUseCase
    {
        private readonly IBundleBuilds _builds;
        private readonly AssetLibraryStore _store;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public LoadBundlesUseCase(IBundleBuilds builds, AssetLibraryStore store, SessionStore sessionStore, ILogger logger)
        {
            _builds = builds;
            _store = store;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public void Execute()
        {
            if (!_sessionStore.IsAdmin)
            {
                return;
            }

            Contracts.Common.Result<IReadOnlyList<BundleBuildRequestDto>> queue = _builds.ReadQueue();
            Contracts.Common.Result<IReadOnlyList<BuiltBundleDto>> built = _builds.ListBuilt();
            Contracts.Common.Result<IReadOnlyDictionary<string, string>> links = _builds.ReadItemLinks();
            if (!queue.IsSuccess)
            {
                _logger.LogWarning("[Bundles] Couldn't read the build queue: " + queue.Error);
            }
            if (!links.IsSuccess)
            {
                _logger.LogWarning("[Bundles] Couldn't read the items bundles are to be uploaded to: " + links.Error);
            }
            if (!built.IsSuccess)
            {
                _logger.LogWarning("[Bundles] Couldn't list the bundles built: " + built.Error);
            }

            // Records are keyed by their normal bundle name (AssetLinks.NormalBundleName); a queued
            // name that appears twice keeps its latest request, a built one its first bundle.
            var queued = (queue.IsSuccess ? queue.Value : System.Array.Empty<BundleBuildRequestDto>())
                .Select(request => (Name: AssetLinks.NormalBundleName(request.BundleName), Request: request))
                .Where(pair => pair.Name != null)
                .GroupBy(pair => pair.Name)
                .ToDictionary(group => group.Key, group => group.Last().Request);
            var builtBundles = (built.IsSuccess ? built.Value : System.Array.Empty<BuiltBundleDto>())
                .Select(bundle => (Name: AssetLinks.NormalBundleName(bundle.BundleName), Built: bundle))
                .Where(pair => pair.Name != null)
                .GroupBy(pair => pair.Name)
                .ToDictionary(group => group.Key, group => group.First().Built);
            var linkedItems = new Dictionary<string, string>();
            foreach (System.Collections.Generic.KeyValuePair<string, string> link
                in links.IsSuccess ? links.Value : new Dictionary<string, string>())
            {
                string normal = AssetLinks.NormalBundleName(link.Key);
                if (normal != null && !string.IsNullOrEmpty(link.Value))
                {
                    linkedItems[normal] = link.Value;
                }
            }

            _store.BundlesListed(
                queued,
                builtBundles,
                !_store.BundlesLoaded && builtBundles.Count > 0,
                linkedItems);
        }
    }
}
