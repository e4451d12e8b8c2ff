// Stand-in for the MediaPipe Unity plugin's resource managers, which make model files readable by the native tasks
// (MediaPipe is not on this machine). No model runs here, so preparing one only checks that its source is there.
using System.Collections;
using System.IO;
using UnityEngine;

namespace Mediapipe.Unity
{
    public abstract class ResourceManager
    {
        public abstract IEnumerator PrepareAssetAsync(string name);

        private protected static void WarnIfMissing(string path, string name)
        {
            if (!File.Exists(path))
            {
                Debug.LogWarning($"[MediaPipe] {name} isn't at {path}; no model runs here, so the task goes on without it.");
            }
        }
    }

    // Models kept as files in StreamingAssets.
    public sealed class StreamingAssetsResourceManager : ResourceManager
    {
        public override IEnumerator PrepareAssetAsync(string name)
        {
            WarnIfMissing(Path.Combine(Application.streamingAssetsPath, name), name);
            yield break;
        }
    }

    // Models packed in an AssetBundle in StreamingAssets, unpacked under a cache folder.
    public sealed class AssetBundleResourceManager : ResourceManager
    {
        private readonly string _assetBundleName;

        public AssetBundleResourceManager(string assetBundleName, string cachePathRoot)
        {
            _assetBundleName = assetBundleName;
        }

        public override IEnumerator PrepareAssetAsync(string name)
        {
            WarnIfMissing(Path.Combine(Application.streamingAssetsPath, _assetBundleName), name);
            yield break;
        }
    }
}
