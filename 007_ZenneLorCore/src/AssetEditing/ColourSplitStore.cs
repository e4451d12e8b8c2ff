namespace VelvoVo.ZenneLor.Core.AssetEditing;

using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// The designer's state for the colour-split editor, held across navigating off the page and back so
/// the grouping is not lost. Notifies when anything changes.
/// </summary>
public sealed class ColourSplitStore
{
    /// <summary>The item the parts were loaded for.</summary>
    public ItemCloneDto LoadedFor { get; private set; }
    public IReadOnlyList<MeshPartDto> Parts { get; private set; } = Array.Empty<MeshPartDto>();
    public string PartId { get; private set; }

    /// <summary>The application options the designer has chosen.</summary>
    public int Colours { get; private set; } = ColourGroups.DefaultGroups;
    public int Smoothing { get; private set; } = ColourGroups.DefaultSmoothing;

    /// <summary>
    /// Whether the grouping will also produce a texture sheet per group rather than colouring the
    /// existing textures groupwise.
    /// </summary>
    public bool Unwrap { get; private set; }

    /// <summary>Grouping from the source mesh.</summary>
    public bool IsGrouping { get; private set; }

    /// <summary>A finished grouping is being shown in the preview.</summary>
    public bool IsPreviewing { get; private set; }

    public ColourGrouping Grouping { get; private set; }
    public string GroupedPartId { get; private set; }

    /// <summary>Applying the grouping's result (atlas generation, writing).</summary>
    public bool IsApplying { get; private set; }

    public string Error { get; private set; }

    public MeshSplitResultDto Result { get; private set; }
    public int ResultGroups { get; private set; }
    public bool ResultUnwrapped { get; private set; }

    public bool IsBusy => IsGrouping || IsApplying;

    public event Action Changed;

    internal void PartsLoaded(ItemCloneDto clone, IReadOnlyList<MeshPartDto> parts, string partId)
    {
        // Remounting the page after navigating away must not throw the result away, but a result for
        // another item must not be kept.
        if (!ReferenceEquals(clone, LoadedFor))
        {
            Result = null;
            ResultGroups = 0;
            ResultUnwrapped = false;
            Error = null;
        }

        LoadedFor = clone;
        Parts = parts ?? Array.Empty<MeshPartDto>();
        PartId = partId;
        IsGrouping = false;
        IsPreviewing = false;
        Grouping = null;
        GroupedPartId = null;
        Changed?.Invoke();
    }

    internal void Chosen(string partId, int colours, int smoothing)
    {
        PartId = partId;
        Colours = colours;
        Smoothing = smoothing;
        Changed?.Invoke();
    }

    internal void UnwrapChosen(bool unwrap)
    {
        Unwrap = unwrap;
        Changed?.Invoke();
    }

    internal void BeginGrouping()
    {
        IsGrouping = true;
        Error = null;
        Changed?.Invoke();
    }

    internal void Grouped(string partId, ColourGrouping grouping)
    {
        IsGrouping = false;
        IsPreviewing = true;
        Grouping = grouping;
        GroupedPartId = partId;
        Error = null;
        Changed?.Invoke();
    }

    internal void GroupingFailed(string error)
    {
        IsGrouping = false;
        IsPreviewing = false;
        Grouping = null;
        GroupedPartId = null;
        Error = error;
        Changed?.Invoke();
    }

    internal void BeginApplying()
    {
        IsApplying = true;
        Error = null;
        Changed?.Invoke();
    }

    internal void Applied(
        MeshSplitResultDto result, int groups, bool unwrapped,
        IReadOnlyList<MeshPartDto> parts, string partId)
    {
        IsApplying = false;
        IsPreviewing = false;
        Grouping = null;
        GroupedPartId = null;
        Result = result;
        ResultGroups = groups;
        ResultUnwrapped = unwrapped;
        Parts = parts ?? Array.Empty<MeshPartDto>();
        PartId = partId;
        Error = null;
        Changed?.Invoke();
    }

    internal void ApplyFailed(string error)
    {
        IsApplying = false;
        IsPreviewing = false;
        Grouping = null;
        GroupedPartId = null;
        Error = error;
        Changed?.Invoke();
    }

    /// <summary>The preview was left without applying it.</summary>
    internal void PreviewEnded()
    {
        IsGrouping = false;
        IsPreviewing = false;
        Grouping = null;
        GroupedPartId = null;
        Error = null;
        Changed?.Invoke();
    }
}
