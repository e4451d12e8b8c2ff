using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.Core.Scenes;

/// <summary>
/// The Builder's coarse editing context: the category (<see cref="SlotAspect"/>)
/// in view now, and the last tile clicked within each one. Written by
/// <see cref="RecordBuilderSelectionUseCase"/>. In-memory only.
/// </summary>
public sealed class BuilderSelectionStore
{
    private readonly Dictionary<SlotAspect, Slot> _lastSlotByAspect = new();

    /// <summary>The category most recently clicked — starts on Equipment.</summary>
    public SlotAspect LastAspect { get; private set; } = SlotAspect.Equipment;

    /// <summary>
    /// The last tile clicked within <paramref name="aspect"/>, or false if
    /// none has been yet this session.
    /// </summary>
    public bool TryGetLastSlot(SlotAspect aspect, out Slot slot)
    {
        return _lastSlotByAspect.TryGetValue(aspect, out slot);
    }

    internal void Record(SlotAspect aspect, Slot slot)
    {
        LastAspect = aspect;
        _lastSlotByAspect[aspect] = slot;
    }

    internal void ClearAspect(SlotAspect aspect)
    {
        _lastSlotByAspect.Remove(aspect);
    }
}
