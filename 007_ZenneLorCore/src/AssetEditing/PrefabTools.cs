namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// The answer to one prefab tool request.
/// </summary>
public sealed class PrefabToolOutcome
{
    public PrefabToolOutcomeKind Kind { get; init; }

    public string? Message { get; init; }
}

/// <summary>
/// A reason per prefab tool, keyed by tool, and where a completed split put
/// its prefabs.
/// </summary>
public sealed class PrefabNeeds
{
    private readonly IReadOnlyDictionary<PrefabTool, string> _tools;

    public static readonly PrefabNeeds None = new(new Dictionary<PrefabTool, string>(), null);

    public PrefabNeeds(IReadOnlyDictionary<PrefabTool, string>? tools, string? split) =>
        (_tools, Split) = (tools ?? new Dictionary<PrefabTool, string>(), split);

    public string? Split { get; }

    public string? ReasonFor(PrefabTool tool) => _tools.TryGetValue(tool, out var reason) ? reason : null;
}
