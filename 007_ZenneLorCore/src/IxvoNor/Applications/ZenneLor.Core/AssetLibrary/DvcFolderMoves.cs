using System;
using System.Collections.Generic;
using System.Linq;
using static VelvoVo.ZenneLor.Core.AssetLibrary.AssetPaths;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>
    /// A move of a checked-out asset into another DVC folder, as the files it takes and the
    /// refusal it runs into: the asset alone, or its whole folder where the asset brings it.
    /// </summary>
    public sealed class DvcFolderMove
    {
        /// <summary>The folder the asset is in.</summary>
        public string? From { get; init; }

        /// <summary>The folder it's moved into, empty where none is chosen.</summary>
        public string? To { get; init; }

        /// <summary>
        /// Whether its whole folder comes. Otherwise only the used files under it go that are
        /// in no DVC folder of their own, and the asset's file.
        /// </summary>
        public bool WholeFolder { get; init; }

        /// <summary>The files that move, each with where it goes; metas aren't listed.</summary>
        public IReadOnlyList<(string From, string To)> Files { get; init; } = Array.Empty<(string, string)>();

        /// <summary>
        /// The used files outside its folder, in no DVC folder of their own, that stay behind.
        /// </summary>
        public IReadOnlyList<string> LeftBehind { get; init; } = Array.Empty<string>();

        /// <summary>The asset's file after the move: null where no folder is chosen.</summary>
        public string? NewPath { get; init; }

        /// <summary>Why it can't be done, or null when it can.</summary>
        public string? Refusal { get; init; }
    }

    /// <summary>The rules DVC runs by: a folder, its files, and where an asset may go.</summary>
    public static class DvcFolderMoves
    {
        /// <summary>
        /// Why an unchosen folder can't be tracked as it is, or null: it's inside one already,
        /// or DVC would make it under a shorter name.
        /// </summary>
        public static string? NewFolderRefusal(string? path, AssetLibraryIndex index)
        {
            string folder = Normal(path);
            if (folder.Length == 0) return ZenneLor.Core.Localization.Localizable.Text("Give it a folder: its category, then its name (hats/Wizard_Hat).");
            if (folder.IndexOfAny(Unsafe) >= 0
                || folder.Split('/').Any(part => part.Length == 0 || part.StartsWith(".", StringComparison.Ordinal)))
            {
                return ZenneLor.Core.Localization.Localizable.Text("A folder can't have \\ : * ? \" < > | in it, or a part that's empty or starts with a dot.");
            }
            if (Depth(folder) < 2) return ZenneLor.Core.Localization.Localizable.Text("Put it in a category: its category, then its name (hats/Wizard_Hat).");

            string category = AssetPaths.Head(folder, 1);
            if (!Categories(index).Contains(category)) return $"The checkout has no category {category}.";

            Dictionary<string, DvcPointer> units = SetItemAssetFolderUseCase.TrackedFolders(index)
                                                                            .ToDictionary(each => each.Path, each => each.Pointer, StringComparer.OrdinalIgnoreCase);
            if (units.ContainsKey(folder)) return $"{folder} is in DVC already: choose it in the list.";

            string? under = WorkspaceDivergence.UnitOf(folder + "/x", units);
            if (under != null) return $"{folder} is inside {under}, a DVC folder: choose that one in the list.";

            // What DVC would add for a file in it.
            string? added = WorkspaceDivergence.NewFolderOf(folder + "/x", AboveUnits(units.Keys));
            if (!string.Equals(added, folder, StringComparison.OrdinalIgnoreCase))
            {
                return $"DVC would add it as {added ?? category}: a DVC folder is the first folder below its category that holds none.";
            }
            return null;
        }

        /// <summary>
        /// Where a move carries it. Its whole folder comes where that folder is neither a
        /// category, nor above a DVC folder, nor inside one; otherwise only the used files
        /// under it that are in no DVC folder of their own.
        /// </summary>
        public static DvcFolderMove Plan(string assetPath,
            string? to,
            IReadOnlyList<string> workingFiles,
            ISet<string>? usedFiles,
            AssetLibraryIndex? index)
        {
            Dictionary<string, DvcPointer> units = SetItemAssetFolderUseCase.TrackedFolders(index)
                                                                            .ToDictionary(folder => folder.Path, folder => folder.Pointer, StringComparer.OrdinalIgnoreCase);
            HashSet<string> categories = Categories(index);

            string target = Normal(to);
            string from = AssetPaths.ParentOf(assetPath);
            bool whole = from.Length > 0
                && !categories.Contains(from)
                && !AboveUnits(units.Keys).Contains(from)
                && index?.DvcFolderOf(from) == null;

            if (target.Length == 0) return new DvcFolderMove { From = from, To = target, Refusal = ZenneLor.Core.Localization.Localizable.Text("Choose its DVC folder.") };
            if (whole && AssetPaths.IsAtOrUnder(target, from)) return new DvcFolderMove { From = from, To = target, Refusal = ZenneLor.Core.Localization.Localizable.Text("It can't go into a folder inside its own.") };

            IEnumerable<string> chosen = whole
                ? workingFiles.Where(file => !IsMeta(file) && IsInside(file, from))
                : (usedFiles ?? new HashSet<string>()).Where(file => !IsMeta(file) && IsInside(file, from)
                                                                     // Files in a DVC folder of their own aren't part of another's.
                                                                     && WorkspaceDivergence.UnitOf(file, units) == null);
            List<string> picked = chosen.ToList();
            // Tracked or not, the asset's file has to come: there may be nothing under its folder to move.
            if (!picked.Any(file => string.Equals(file, assetPath, StringComparison.OrdinalIgnoreCase)))
            {
                picked.Add(assetPath);
            }

            List<(string From, string To)> files = picked.OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                                                   .Select(file => (file, AssetPaths.Join(target, from.Length == 0 ? file : AssetPaths.RelativeTo(file, from))))
                                                   .ToList();

            ISet<string> used = usedFiles ?? new HashSet<string>();
            List<string> leftBehind = used.Where(file => !IsMeta(file) && !IsInside(file, from) && WorkspaceDivergence.UnitOf(file, units) == null)
                                          .OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToList();

            HashSet<string> existing = new HashSet<string>(workingFiles, StringComparer.OrdinalIgnoreCase);
            (string From, string To) taken = files.FirstOrDefault(move => existing.Contains(move.To) || existing.Contains(move.To + ".meta"));

            string newPath = AssetPaths.Join(target, from.Length == 0 ? assetPath : AssetPaths.RelativeTo(assetPath, from));
            return new DvcFolderMove
            {
                From = from,
                To = target,
                WholeFolder = whole,
                Files = files,
                LeftBehind = leftBehind,
                NewPath = newPath,
                Refusal = taken.To != null ? $"The working folder has {taken.To} already." : null
            };
        }

        /// <summary>The first part of every DVC folder: its category.</summary>
        public static HashSet<string> Categories(AssetLibraryIndex? index)
            => new HashSet<string>(SetItemAssetFolderUseCase.TrackedFolders(index).Select(folder => AssetPaths.Head(folder.Path, 1)),
                                   StringComparer.OrdinalIgnoreCase);

        private static string Normal(string? path) => (path ?? string.Empty).Trim().Replace('\\', '/').Trim('/');

        /// <summary>Every folder above a DVC folder.</summary>
        private static HashSet<string> AboveUnits(IEnumerable<string> units)
        {
            HashSet<string> above = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string unit in units)
            {
                for (string folder = AssetPaths.ParentOf(unit); folder.Length > 0 && above.Add(folder); folder = AssetPaths.ParentOf(folder)) { }
            }
            return above;
        }

        /// <summary>Whether a file is below the folder, not the folder itself; with no folder, every file is.</summary>
        private static bool IsInside(string file, string from)
            => from.Length == 0 || IsAtOrUnder(file, from) && !string.Equals(file, from, StringComparison.OrdinalIgnoreCase);

        private static readonly char[] Unsafe = ['\\', ':', '*', '?', '"', '<', '>', '|'];
        internal static bool IsMeta(string file) => file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase);
    }
}
