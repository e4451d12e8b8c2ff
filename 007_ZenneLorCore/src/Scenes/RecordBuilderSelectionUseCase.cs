using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.Core.Scenes;

/// <summary>
/// Pure state, no I/O: records a category pick (<c>aspect</c>, last-clicked
/// tile = <c>slot</c>) into <see cref="BuilderSelectionStore"/>.
/// </summary>
public sealed class RecordBuilderSelectionUseCase
{
    private readonly BuilderSelectionStore _store;

    public RecordBuilderSelectionUseCase(BuilderSelectionStore store)
    {
        _store = store;
    }

    public void Execute(SlotAspect aspect, Slot slot)
    {
        _store.Record(aspect, slot);
    }
}
