using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// What the admin has chosen for the shown item's texture set, and what a repack did.
///
/// It is changed only by the texture repack use cases. What was chosen for one item is
/// cleared when another is read, so it does not carry over onto the next.
/// </summary>
public sealed class TextureRepackStore
{
    /// <summary>Raised whenever any public property has changed.</summary>
    public event Action? Changed;

    /// <summary>The selection the analysis <see cref="Analysis"/> describes, to recognise an analysis from a selection that has since been cleared.</summary>
    public ItemCloneDto? LoadedFor { get; private set; }

    public bool IsReading { get; private set; }

    public RepackAnalysis? Analysis { get; private set; }

    /// <summary>Each material's choice.</summary>
    public IReadOnlyDictionary<string, RepackChoice> Choices { get; private set; } =
        new Dictionary<string, RepackChoice>();

    /// <summary>The resizes <see cref="Choices"/> asks for, by material.</summary>
    public IReadOnlyDictionary<string, RepackLayout> Layouts { get; private set; } =
        new Dictionary<string, RepackLayout>();

    public bool IsApplying { get; private set; }

    /// <summary>Why reading or the repack failed, or null. Cleared when a new reading begins.</summary>
    public string? Error { get; private set; }

    /// <summary>What the last repack did, or null if none has.</summary>
    public RepackResultDto? Result { get; private set; }

    public bool IsBusy => IsReading || IsApplying;

    /// <summary>The texels the last repack saved, as before and after. (0, 0) when none has run.</summary>
    public (long Before, long After) ResultTexels { get; private set; }

    internal void BeginReading(ItemCloneDto clone)
    {
        // The panel lingers between items, and so does the last repack's figures: clear
        // them with the item, not when the next repack overwrites them.
        if (clone?.PrefabPath != LoadedFor?.PrefabPath)
        {
            Result = null;
            ResultTexels = (0, 0);
        }

        LoadedFor = clone;
        IsReading = true;
        Error = null;
        Changed?.Invoke();
    }

    internal void Read(
        RepackAnalysis analysis,
        IReadOnlyDictionary<string, RepackChoice> choices,
        IReadOnlyDictionary<string, RepackLayout> layouts)
    {
        IsReading = false;
        Analysis = analysis;
        Choices = choices;
        Layouts = layouts;
        Error = null;
        Changed?.Invoke();
    }

    internal void ReadFailed(string error)
    {
        IsReading = false;
        Analysis = null;
        Choices = new Dictionary<string, RepackChoice>();
        Layouts = new Dictionary<string, RepackLayout>();
        Error = error;
        Changed?.Invoke();
    }

    /// <summary>One material's choice and the resizes it asks for, as a unit.</summary>
    internal void Chosen(string materialId, RepackChoice choice, RepackLayout? layout)
    {
        var choices = new Dictionary<string, RepackChoice>(Choices) { [materialId] = choice };
        var layouts = new Dictionary<string, RepackLayout>(Layouts);

        if (layout is not null)
            layouts[materialId] = layout;
        else
            layouts.Remove(materialId);

        Choices = choices;
        Layouts = layouts;
        Changed?.Invoke();
    }

    internal void Cleared()
    {
        if (LoadedFor is null && Analysis is null && !IsReading) return;

        LoadedFor = null;
        IsReading = false;
        Analysis = null;
        Choices = new Dictionary<string, RepackChoice>();
        Layouts = new Dictionary<string, RepackLayout>();
        Error = null;
        Changed?.Invoke();
    }

    internal void BeginApplying()
    {
        IsApplying = true;
        Error = null;
        Changed?.Invoke();
    }

    internal void Applied(RepackResultDto result, long texelsBefore, long texelsAfter)
    {
        IsApplying = false;
        Result = result;
        ResultTexels = (texelsBefore, texelsAfter);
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
