using System;
using System.Collections.Generic;
using System.Linq;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>
    /// One folder's state in the workspace, measured against the checkout.
    /// </summary>
    public sealed class FolderDivergence
    {
        public string Folder { get; init; }

        /// <summary>The folder's pointer; null for a new folder.</summary>
        
        public DvcPointer? Pointer { get; init; }
        public FolderSyncState State { get; init; }

        public IReadOnlyList<string> Changed { get; init; } = Array.Empty<string>();

        public IReadOnlyList<string> Added { get; init; } = Array.Empty<string>();

        public int Unchanged { get; init; }

        /// <summary>Compared against the checkout's files rather than against the pointer's manifest.</summary>
        public bool ComparedWithCheckout { get; init; }

        public bool HasChanges => State is FolderSyncState.Changed or FolderSyncState.New;

        /// <summary>Every file a push would send: the changed ones, then the new ones.</summary>
        public IEnumerable<string> ToSync => Changed.Concat(Added);
    }

    /// <summary>
    /// Puts a workspace's files next to the checkout's recorded state, comparing
    /// MD5 hashes against each pointer's manifest, or against the checkout's own
    /// files when there is no manifest.
    /// </summary>

    public static class WorkspaceDivergence
    {
        public static IReadOnlyList<FolderDivergence> Compare(
            LibraryScan? workspace,
            LibraryScan? checkout,
            Func<DvcPointer, IReadOnlyDictionary<string, string>>? manifestOf,
            Func<string, string?>? workspaceMd5,
            Func<string, string?>? checkoutMd5)
        {
            var units = new Dictionary<string, DvcPointer>(StringComparer.OrdinalIgnoreCase);
            foreach (var pointer in checkout?.Pointers ?? Array.Empty<DvcPointer>()) units[pointer.Folder] = pointer;

            //  Every folder that holds a restored folder.
            var aboveUnits = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in units.Keys)
                for (var ancestor = AssetPaths.ParentOf(folder); ancestor.Length > 0 && aboveUnits.Add(ancestor); ancestor = AssetPaths.ParentOf(ancestor)) { }

            //  Restored folders the checkout has files for.
            var coveredByCheckout = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in checkout?.Files ?? Array.Empty<string>())
            {
                var unit = UnitOf(file, units);
                if (unit != null) coveredByCheckout.Add(unit);
            }

            var byFolder = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var restoredState = new Dictionary<string, DvcPointer>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in workspace?.Files ?? Array.Empty<string>())
            {
                if (!LibraryScanner.IsSynced(file)) continue;

                var unit = UnitOf(file, units);
                var folder = unit ?? NewFolderOf(file, aboveUnits);
                if (folder == null) continue;

                if (!byFolder.TryGetValue(folder, out var kept)) byFolder[folder] = kept = new List<string>();
                kept.Add(file);
                if (unit != null) restoredState[folder] = units[unit];
            }

            var reports = new List<FolderDivergence>();

            foreach (var (folder, kept) in byFolder.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                var relativeFiles = kept.Select(file => AssetPaths.RelativeTo(file, folder)).OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToList();

                if (!restoredState.TryGetValue(folder, out var pointer))
                {
                    //  Not restored: every file in it is new.
                    reports.Add(new FolderDivergence { Folder = folder, State = FolderSyncState.New, Added = relativeFiles });
                    continue;
                }

                var theirs = manifestOf?.Invoke(pointer);
                var judgedByFiles = theirs == null;

                if (judgedByFiles && !coveredByCheckout.Contains(folder))
                {
                    reports.Add(new FolderDivergence { Folder = folder, Pointer = pointer, State = FolderSyncState.Unknown });
                    continue;
                }

                var changed = new List<string>();
                var added = new List<string>();
                var unchanged = 0;

                foreach (var file in relativeFiles)
                {
                    string? expected;
                    if (judgedByFiles) expected = checkoutMd5?.Invoke(AssetPaths.Join(folder, file));
                    else theirs!.TryGetValue(file, out expected);

                    if (expected == null) { added.Add(file); continue; }

                    var have = workspaceMd5?.Invoke(AssetPaths.Join(folder, file));
                    if (have != null && string.Equals(have, expected, StringComparison.OrdinalIgnoreCase)) unchanged++;
                    else changed.Add(file);
                }

                reports.Add(new FolderDivergence
                {
                    Folder = folder,
                    Pointer = pointer,
                    State = changed.Count + added.Count > 0 ? FolderSyncState.Changed : FolderSyncState.Same,
                    Changed = changed,
                    Added = added,
                    Unchanged = unchanged,
                    ComparedWithCheckout = judgedByFiles
                });
            }

            return reports;
        }

        /// <summary>
        /// The restored folder a file belongs to.
        /// </summary>
        
        public static string? UnitOf(string file, IReadOnlyDictionary<string, DvcPointer> units)
        {
            for (var folder = AssetPaths.ParentOf(file); folder.Length > 0; folder = AssetPaths.ParentOf(folder))
                if (units.ContainsKey(folder)) return folder;
            return null;
        }

        /// <summary>
        /// The first folder on this file's path which is not one any restored
        /// folder is within: where a new folder of the file's own begins.
        /// </summary>
        
        public static string? NewFolderOf(string file, ISet<string> aboveUnits)
        {
            var folder = AssetPaths.ParentOf(file);
            var depth = AssetPaths.Depth(folder);
            for (var level = 2; level <= depth; level++)
            {
                var head = AssetPaths.Head(folder, level)!;
                if (!aboveUnits.Contains(head)) return head;
            }
            return null;
        }
    }
}
