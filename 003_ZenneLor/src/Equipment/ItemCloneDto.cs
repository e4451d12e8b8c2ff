/*
 * Reports the outcome of copying an item. It holds the new prefab and source paths and two flags,
 * counts of files copied, kept and already in the project, a count of code left out, mesh,
 * material and texture totals, and warnings.
 */
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

public sealed class ItemCloneDto {
    public string? PrefabPath { get; init; }
    public string? SourcePath { get; init; }
    public bool SourceNotFound { get; init; }
    public bool ShowsStandIn { get; init; }
    public int FilesCopied { get; init; }
    public int FilesKept { get; init; }
    public int FilesInProject { get; init; }
    public int CodeLeftOut { get; init; }
    public int Meshes { get; init; }
    public int Materials { get; init; }
    public int Textures { get; init; }
    public IReadOnlyList<string>? Warnings { get; init; }
}
