using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// Custom neckline panel state - a worn outfit's collar pivot. One instance,
/// an event on every change so the panel repaints what it reads.
///
/// <see cref="BandFor"/> remembers, per prefab path, where the player last
/// bent a shirt's neckline.
/// </summary>
public sealed class NeckBendStore
{
    private readonly Dictionary<string, NeckBand> _bands = new(StringComparer.Ordinal);

    public event Action? Changed;

    /// <summary>The shirt the bend is open for.</summary>
    public ItemCloneDto? LoadedFor { get; private set; }

    /// <summary>The worn shirt's parts; null with no preview loaded.</summary>
    public NeckModelDto? Model { get; private set; }

    /// <summary>The parts the preview and the result apply to.</summary>
    public IReadOnlyCollection<string> Included { get; private set; } = Array.Empty<string>();

    /// <summary>Whether the held band is on the shirt right now.</summary>
    public bool IsPreviewing { get; private set; }

    public bool IsApplying { get; private set; }

    /// <summary>Why the load or last action failed - null while the panel is fine.</summary>
    public string? Error { get; private set; }

    /// <summary>The result stored for the current shirt.</summary>
    public NeckBendResultDto? Result { get; private set; }

    /// <summary>Whether the stored result is the removal of the bend.</summary>
    public bool ResultRemoved { get; private set; }

    /// <summary>The band the player is holding.</summary>
    public NeckBand Band { get; private set; } = new() { Neck = NeckBend.DefaultNeck, Blend = NeckBend.DefaultBlend };

    /// <summary>An offset added to the pivot - zero means the measured pivot.</summary>
    public AxisVec3 Trial { get; private set; } = AxisVec3.Zero;

    /// <summary>Whether the preview shows the weights instead of the bend.</summary>
    public bool ShowWeights { get; private set; } = true;

    public bool IsBent => Model?.Pivot is not null;

    /// <summary>Where the player left this shirt's collar, if they ever bent it this session.</summary>
    public NeckBand? BandFor(string? prefabPath) =>
        prefabPath is not null && _bands.TryGetValue(prefabPath, out var band) ? band : null;

    internal void Started(ItemCloneDto clone, NeckModelDto? model, IReadOnlyCollection<string>? included, NeckBand band)
    {
        if (!ReferenceEquals(clone, LoadedFor))
        {
            Result = null;
            ResultRemoved = false;
        }
        LoadedFor = clone;
        Model = model;
        Included = included ?? Array.Empty<string>();
        Band = band;
        Trial = AxisVec3.Zero;
        IsPreviewing = true;
        Error = null;
        Changed?.Invoke();
    }

    internal void StartFailed(ItemCloneDto clone, string error)
    {
        if (!ReferenceEquals(clone, LoadedFor))
        {
            Result = null;
            ResultRemoved = false;
        }
        LoadedFor = clone;
        Model = null;
        Included = Array.Empty<string>();
        IsPreviewing = false;
        Error = error;
        Changed?.Invoke();
    }

    internal void BandChosen(NeckBand band)
    {
        Band = band;
        if (LoadedFor?.PrefabPath is { } path)
        {
            _bands[path] = band;
        }
        Changed?.Invoke();
    }

    internal void IncludedChosen(IReadOnlyCollection<string>? included)
    {
        Included = included ?? Array.Empty<string>();
        Changed?.Invoke();
    }

    internal void TrialChosen(AxisVec3 trial)
    {
        Trial = trial;
        Changed?.Invoke();
    }

    internal void WeightsShown(bool show)
    {
        ShowWeights = show;
        Changed?.Invoke();
    }

    internal void PreviewShown()
    {
        if (Error is null)
        {
            return;
        }
        Error = null;
        Changed?.Invoke();
    }

    internal void PreviewFailed(string error)
    {
        Error = error;
        Changed?.Invoke();
    }

    internal void Stopped()
    {
        IsPreviewing = false;
        Trial = AxisVec3.Zero;
        Error = null;
        Changed?.Invoke();
    }

    internal void BeginApplying()
    {
        IsApplying = true;
        Error = null;
        Changed?.Invoke();
    }

    internal void Applied(NeckBendResultDto? result, bool removed, NeckModelDto? model)
    {
        IsApplying = false;
        IsPreviewing = false;
        Trial = AxisVec3.Zero;
        Result = result;
        ResultRemoved = removed;
        Model = model ?? Model;
        Error = null;
        Changed?.Invoke();
    }

    internal void ApplyFailed(string error)
    {
        IsApplying = false;
        Error = error;
        Changed?.Invoke();
    }
}
