// Stand-in for Unity's UnityEngine.AssetBundle and Resources (Unity is not on this machine).
// A bundle keeps its bytes; its asset names are its UTF-8 text lines, else the one name "main".
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly byte[] _bytes;

        private AssetBundle(byte[] bytes)
        {
            _bytes = bytes;
        }

        private static AssetBundle LoadFromMemory(byte[] binary) => binary == null || binary.Length == 0 ? null : new AssetBundle(binary);

        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary) => Finish(() => LoadFromMemory(binary));

        public static AssetBundleCreateRequest LoadFromFileAsync(string path) =>
            Finish(() => File.Exists(path) ? LoadFromMemory(File.ReadAllBytes(path)) : null);

        // Completes on a later frame, as Unity's loads do.
        private static AssetBundleCreateRequest Finish(Func<AssetBundle> load)
        {
            var request = new AssetBundleCreateRequest();
            Player.Post(() =>
            {
                request.assetBundle = load();
                request.Complete();
            });
            return request;
        }

        public string[] GetAllAssetNames()
        {
            var names = new List<string>();
            try
            {
                string text = new UTF8Encoding(false, true).GetString(_bytes);
                if (text.IndexOf('\0') < 0)
                {
                    foreach (string line in text.Split('\n'))
                    {
                        if (line.Trim().Length > 0)
                        {
                            names.Add(line.Trim());
                        }
                    }
                }
            }
            catch (DecoderFallbackException)
            {
                names.Clear();
            }
            return names.Count > 0 ? names.ToArray() : new[] { "main" };
        }

        // A new plain object named after the asset (a GameObject outside the scene for GameObject).
        public T LoadAsset<T>(string name) where T : Object
        {
            if (Array.FindIndex(GetAllAssetNames(), n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) < 0)
            {
                return null;
            }
            return Assets.Make<T>(name);
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            IsDestroyed = true;
        }
    }

    public sealed class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public static class Resources
    {
        // No asset files here: the asset is a new plain object named after its path.
        public static T Load<T>(string path) where T : Object => Assets.Make<T>(path);
    }

    internal static class Assets
    {
        internal static T Make<T>(string name) where T : Object
        {
            if (typeof(T) == typeof(GameObject))
            {
                return (T)(Object)new GameObject(name, false);
            }
            if (typeof(T) == typeof(Shader))
            {
                return (T)(Object)Shader.Find(name);
            }
            T made = (T)Activator.CreateInstance(typeof(T), true);
            made.name = name;
            return made;
        }
    }
}
