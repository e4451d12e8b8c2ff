using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Models;
using VelvoVo.ZenneLor.Core.Models;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Models
{
    /// <summary>
    /// <see cref="IModelFolders"/> over the actual disk.
    /// </summary>
    /// <remarks>
    /// A model's images are looked for:
    /// <list type="number">
    /// <item>next to it;</item>
    /// <item>then in the handful of folders an exported model's textures are sorted into,
    ///       beside it and one level up, at most two levels below each.</item>
    /// </list>
    /// Folders are listed by name and their files are never asked about one at a time. A
    /// missing directory is an empty result rather than an exception.
    /// </remarks>
    public sealed class DiskModelFolders : IModelFolders
    {
        public IModelFolder Open(string modelPath) => new DiskModelFolder(modelPath);

        private sealed class DiskModelFolder : IModelFolder
        {
            private const int MostBeside = 60;
            private const int MostImages = 200;
            private const int DeepestFolder = 2;

            // What an exporter sorts textures into.
            private static readonly string[] TextureFolders =
            {
                "textures", "texture", "tex", "maps", "map", "materials", "material", "images", "image"
            };

            private readonly string _folder;

            public DiskModelFolder(string modelPath)
            {
                ModelPath = Path.GetFullPath(modelPath);
                _folder = Path.GetDirectoryName(ModelPath);
                Images = FindImages();
            }

            public string ModelPath { get; }

            public IReadOnlyList<string> Images { get; }

            public string Find(string namedPath)
            {
                if (string.IsNullOrWhiteSpace(namedPath))
                {
                    return null;
                }

                string named = namedPath.Trim().Replace('\\', '/');

                // A network path is never tried as written; any other path is tried against
                // the model's folder first. Everything that fails this falls through to
                // matching by name.
                if (!named.StartsWith("//", StringComparison.Ordinal))
                {
                    string near = PathTo(named);
                    if (near != null)
                    {
                        return near;
                    }
                }

                string fileName = named[(named.LastIndexOf('/') + 1)..];
                return PathTo(fileName)
                    ?? Images.FirstOrDefault(image => IsSame(Path.GetFileName(image), fileName))
                    ?? Images.FirstOrDefault(image => IsSame(ModelImages.NameOf(image), ModelImages.NameOf(fileName)));
            }

            public byte[] Read(string path) => File.ReadAllBytes(path);

            /// <summary>
            /// <paramref name="name"/> resolved against this folder, or <c>null</c> when no
            /// such file exists or the name cannot form a path.
            /// </summary>
            private string PathTo(string name)
            {
                try
                {
                    string candidate = Path.GetFullPath(Path.Combine(_folder, name));
                    return File.Exists(candidate) ? candidate : null;
                }
                catch (Exception exception) when (exception is ArgumentException
                    || exception is NotSupportedException
                    || exception is IOException
                    || exception is UnauthorizedAccessException)
                {
                    return null;
                }
            }

            private static bool IsSame(string one, string other)
                => string.Equals(one, other, StringComparison.OrdinalIgnoreCase);

            private IReadOnlyList<string> FindImages()
            {
                string modelName = Path.GetFileNameWithoutExtension(ModelPath);
                var found = new List<string>();

                List<string> beside = ImagesIn(_folder);
                if (beside.Count > MostBeside)
                {
                    // Names shared with the model free a folder up when it is too crowded
                    // to trust everything in it.
                    beside = beside.Where(image => Path.GetFileName(image)
                        .StartsWith(modelName, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                found.AddRange(beside);

                foreach (string folder in TextureFoldersIn(_folder, modelName))
                {
                    Collect(folder, 0);
                }

                if (Path.GetDirectoryName(_folder) is { } parent)
                {
                    foreach (string folder in TextureFoldersIn(parent, modelName).Where(
                        folder => !IsSame(folder, _folder)))
                    {
                        Collect(folder, 0);
                    }
                }

                return found.Distinct(StringComparer.OrdinalIgnoreCase).Take(MostImages).ToList();

                void Collect(string folder, int depth)
                {
                    found.AddRange(ImagesIn(folder));

                    if (depth >= DeepestFolder || found.Count >= MostImages)
                    {
                        return;
                    }

                    foreach (string below in FoldersIn(folder))
                    {
                        Collect(below, depth + 1);
                    }
                }
            }

            /// <summary>
            /// Sub-folders that could be someone's textures: the common names, the model's
            /// name with <c>.fbm</c>, and anything starting with its name and carrying
            /// "tex". The last rule is wider on purpose and costs little, because the pass
            /// below only keeps files that read as pictures.
            /// </summary>
            private static IEnumerable<string> TextureFoldersIn(string folder, string modelName)
                => FoldersIn(folder).Where(each =>
                {
                    string name = Path.GetFileName(each);
                    return IsSame(name, modelName + ".fbm")
                        || TextureFolders.Any(known => IsSame(name, known))
                        || name.StartsWith(modelName, StringComparison.OrdinalIgnoreCase)
                            && name.IndexOf("tex", StringComparison.OrdinalIgnoreCase) >= 0;
                });

            private static List<string> ImagesIn(string folder)
                => Listed(() => Directory.GetFiles(folder))
                    .Where(ModelImages.IsReadable)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToList();

            private static IEnumerable<string> FoldersIn(string folder)
                => Listed(() => Directory.GetDirectories(folder))
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// A folder that will not open reads as empty rather than failing the model.
            /// </summary>
            private static string[] Listed(Func<string[]> list)
            {
                try
                {
                    return list();
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    return Array.Empty<string>();
                }
            }
        }
    }
}
