using System;
using System.Text.RegularExpressions;
using VelvoVo.ZenneLor.Contracts.Files;
using System.Linq;
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// One file the Source's prefab depends on: the file itself, its `.meta` when it has
    /// one, and the GUID the asset is known by.
    /// </summary>
    
    public sealed class SourceAssetFile
    {
        public string Path { get; init; }
        public string Guid { get; init; }
        public bool HasMeta { get; init; }
    }

    /// <summary>
    /// What's to be taken from a Source's Assets folder: the prefab's file and everything it
    /// reaches through its GUID references — its materials, its textures, their materials,
    /// whatever the model depends on — each with its `.meta` so the Editor keeps the right GUID.
    /// `Candidates` is set when the prefab's name wouldn't say which file is meant.
    /// </summary>
    public sealed class SourceCopyPlan
    {
        public SourceSearchOutcome Outcome { get; init; }
        public string PrefabFile { get; init; }
        public IReadOnlyList<SourceAssetFile> Files { get; init; } = Array.Empty<SourceAssetFile>();
        public IReadOnlyList<string> Candidates { get; init; } = Array.Empty<string>();
        public int CodeLeftOut { get; init; }
        public int ReferencesOutside { get; init; }
    }
    
    /// <summary>
    /// Finding a Source's prefab and working out which other files the model needs to be
    /// complete — leaving out the built-in resources a prefab points at that can't be found
    /// in the project, and the code, which is counted rather than taken.
    /// </summary>
    public static class SourceAssets
    {
        /// <summary>
        /// The Repository's own Assets folder.
        /// </summary>
        public const string RepositoryAssetsFolder = "assets";
        private static readonly Regex GuidPattern = new Regex(
            @"guid:\s*([0-9a-fA-F]{32})(?![0-9a-fA-F])", RegexOptions.IgnoreCase);
        
        /// <summary>
        /// GUIDs of the built-in resources Unity always has (the default shaders, the default
        /// font) that a prefab refers to and a project shouldn't have to carry.
        /// </summary>
        private static readonly HashSet<string> BuiltinGuids = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "0000000000000000d000000000000000",
            "0000000000000000e000000000000000",
            "0000000000000000f000000000000000",
        };
        
        /// <summary>
        /// The files whose contents are worth reading for GUID references. Everything else —
        /// meshes, textures — stays opaque binary: the `.meta` supplies its GUID.
        /// </summary>
        private static readonly HashSet<string> TextExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".prefab", ".mat", ".asset", ".controller", ".overridecontroller", ".anim", ".mask",
            ".shadergraph", ".shadersubgraph", ".physicmaterial", ".physicsmaterial2d",
            ".spriteatlas", ".playable", ".signal", ".preset", ".terrainlayer", ".brush",
            ".flare", ".rendertexture", ".cubemap", ".mixer", ".guiskin", ".fontsettings",
            ".lighting", ".unity", ".vfx",
        };

        /// <summary>
        /// Code the prefab may reference: nothing in it is switched on while a bundle is
        /// loaded, so copying it would be misleading rather than complete.
        /// They are counted, not copied.
        /// </summary>
        private static readonly HashSet<string> CodeExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".cs", ".dll", ".asmdef", ".asmref", ".so", ".dylib", ".bundle", ".jslib", ".rsp", ".a",
        };
        
        /// <summary>The copy a working folder is to be built from.</summary>
        public static SourceCopyPlan Plan(ISourceFiles files, string root, string prefabName, string bundlePath)
        {
            IReadOnlyList<string> all = files.ListFiles(root);
            List<string> candidates = all.Where(file => IsPrefabNamed(file, prefabName)).ToList();
            if (candidates.Count == 0)
                return new SourceCopyPlan { Outcome = SourceSearchOutcome.NotFound };
            if (candidates.Count > 1)
            {
                string folder = ParentFolderName(bundlePath);
                List<string> narrowed = candidates.Where(file =>
                        folder != null &&
                        string.Equals(ParentFolderName(Join(root, file)), folder, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (narrowed.Count != 1)
                    return new SourceCopyPlan { Outcome = SourceSearchOutcome.Ambiguous, Candidates = candidates };
                candidates = narrowed;
            }
            
            return Closure(files, root, all, candidates[0]);
        }
        
        /// <summary>
        /// The copy for one named file of root and everything it reaches.
        /// </summary>
        public static SourceCopyPlan PlanFile(ISourceFiles files, string root, string file)
        {
            IReadOnlyList<string> all = files.ListFiles(root);
            string picked = all.FirstOrDefault(path =>
                string.Equals(path, file, StringComparison.OrdinalIgnoreCase));
            if (picked != null) return Closure(files, root, all, picked);
            
            return new SourceCopyPlan { Outcome = SourceSearchOutcome.NotFound };
        }
        
        /// <summary>
        /// The root folder's files the given prefabs reach — content and `.meta` both, with
        /// the `.meta` of every folder above them.
        /// </summary>
        public static HashSet<string> UsedFiles(ISourceFiles files, string root, IEnumerable<string> prefabs)
        {
            IReadOnlyList<string> all = files.ListFiles(root);
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string prefab in prefabs ?? Array.Empty<string>())
            {
                string picked = all.FirstOrDefault(path =>
                    string.Equals(path, prefab, StringComparison.OrdinalIgnoreCase));
                if (picked == null) continue;
                
                foreach (SourceAssetFile file in Closure(files, root, all, picked).Files)
                {
                    used.Add(file.Path);
                    if (file.HasMeta) used.Add(file.Path + ".meta");
                    
                    for (int slash = file.Path.LastIndexOf('/'); slash > 0; slash = file.Path.LastIndexOf('/', slash - 1))
                        used.Add(file.Path.Substring(0, slash) + ".meta");
                }
            }
            
            return used;
        }

        private static SourceCopyPlan Closure(ISourceFiles files, string root, IReadOnlyList<string> all, string prefab)
        {
            HashSet<string> metas = new HashSet<string>(
                all.Where(file => file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)),
                StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> metaText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> fileForGuid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> guidForFile = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            
            foreach (string meta in metas)
            {
                string text = files.ReadText(Join(root, meta));
                metaText[meta] = text;
                
                string guid = FirstGuid(text);
                string pairedFile = meta.Substring(0, meta.Length - ".meta".Length);
                if (guid == null || fileForGuid.ContainsKey(guid)) continue;
                
                fileForGuid[guid] = pairedFile;
                guidForFile[pairedFile] = guid;
            }
            
            List<SourceAssetFile> assets = new List<SourceAssetFile>();
            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { prefab };
            HashSet<string> unknown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Queue<string> queue = new Queue<string>();
            int codeLeftOut = 0;
            queue.Enqueue(prefab);
            
            while (queue.Count > 0)
            {
                string file = queue.Dequeue();
                if (CodeExtensions.Contains(Extension(file))) { codeLeftOut++; continue; }
                
                string guid = guidForFile.TryGetValue(file, out string known) ? known : null;
                string meta = file + ".meta";
                assets.Add(new SourceAssetFile { Path = file, Guid = guid, HasMeta = metas.Contains(meta) });
                
                List<string> guids = new List<string>();
                if (TextExtensions.Contains(Extension(file)))
                    guids.AddRange(Guids(files.ReadText(Join(root, file))));
                if (metaText.TryGetValue(meta, out string ownText))
                    guids.AddRange(Guids(ownText));
                
                foreach (string referenced in guids)
                {
                    if (BuiltinGuids.Contains(referenced) ||
                        string.Equals(referenced, guid, StringComparison.OrdinalIgnoreCase)) continue;
                    
                    if (!fileForGuid.TryGetValue(referenced, out string pairedFile)) { unknown.Add(referenced); continue; }
                    
                    if (visited.Add(pairedFile)) queue.Enqueue(pairedFile);
                }
            }
            
            return new SourceCopyPlan
            {
                Outcome = SourceSearchOutcome.Found,
                PrefabFile = prefab,
                Files = assets,
                CodeLeftOut = codeLeftOut,
                ReferencesOutside = unknown.Count,
            };
        }
        
        public static string Join(string root, string relative) =>
            root.TrimEnd('/', '\\') + '/' + relative;
        
        /// <summary>
        /// A relative path under <paramref name="root"/> as an absolute path — or <c>null</c>
        /// when it is empty or can't stay inside that folder.
        /// </summary>
        public static string InFolder(string root, string relative)
        {
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(relative))
                return null;

            string[] parts = relative.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || relative.Contains(":") || relative.StartsWith("/") ||
                relative.StartsWith("\\") || parts.Any(part => part.Trim() == ".."))
                return null;

            return System.IO.Path.Combine(root, string.Join(
                System.IO.Path.DirectorySeparatorChar.ToString(), parts));
        }

        /// <summary>
        /// The folder <paramref name="folder"/> names in slash form, relative to
        /// <paramref name="root"/> — <c>Source</c> or <c>Source/Walnut</c> — with <c>null</c>
        /// where it isn't under it and empty for the root itself. Case is ignored.
        /// </summary>
        public static string RelativeFolder(string folder, string root)
        {
            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(root)) return null;
            
            string child = folder.Replace('\\', '/').TrimEnd('/');
            string parent = root.Replace('\\', '/').TrimEnd('/');
            if (string.Equals(child, parent, StringComparison.OrdinalIgnoreCase)) return string.Empty;
            
            return child.StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase)
                ? child.Substring(parent.Length + 1)
                : null;
        }

        /// <summary>
        /// Whether two folders are the same one — the same path typed in different case or
        /// with different slashes is the same folder.
        /// </summary>
        public static bool IsSameFolder(string first, string second)
        {
            return RelativeFolder(first, second) == string.Empty;
        }
        
        /// <summary>Whether the path's extension is a kind of file that is code.</summary>
        public static bool IsCode(string path) => CodeExtensions.Contains(Extension(path));

        /// <summary>The GUID named in a `.meta` file's text, lowercase, or <c>null</c>.</summary>
        public static string GuidOf(string metaText) => FirstGuid(metaText);

        /// <summary>The extension of a path or a file name, with its dot; empty when there is none.</summary>
        public static string ExtensionOf(string path) => Extension(path);
        
        /// <summary>The last segment of a path or a repository URL: its file or folder name.</summary>
        public static string NameOf(string path) => FileName(path.TrimEnd('/', '\\'));

        private static bool IsPrefabNamed(string file, string name)
        {
            if (string.IsNullOrEmpty(name) || !string.Equals(Extension(file), ".prefab", StringComparison.OrdinalIgnoreCase))
                return false;
            string stem = FileName(file);
            return string.Equals(stem.Substring(0, stem.Length - ".prefab".Length), name, StringComparison.OrdinalIgnoreCase);
        }
        
        private static string FirstGuid(string text)
        {
            if (text == null) return null;
            Match match = GuidPattern.Match(text);
            return match.Success ? match.Groups[1].Value.ToLowerInvariant() : null;
        }
        
        private static IEnumerable<string> Guids(string text)
        {
            if (text == null) yield break;
            foreach (Match match in GuidPattern.Matches(text))
                yield return match.Groups[1].Value.ToLowerInvariant();
        }
        
        private static string FileName(string path)
        {
            int slash = path.LastIndexOfAny(new[] { '/', '\\' });
            return slash < 0 ? path : path.Substring(slash + 1);
        }
        private static string Extension(string path)
        {
            string name = FileName(path);
            int dot = name.LastIndexOf('.');
            return dot < 0 ? string.Empty : name.Substring(dot);
        }
        private static string ParentFolderName(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string normal = path.Replace('\\', '/');
            int slash = normal.LastIndexOf('/');
            return slash > 0 ? FileName(normal.Substring(0, slash)) : null;
        }

    }
}
