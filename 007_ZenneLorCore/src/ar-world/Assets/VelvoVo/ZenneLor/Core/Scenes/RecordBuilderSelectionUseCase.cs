/*
 * Public entry for recording a builder selection, since BuilderSelectionStore.Record is internal.
 * It forwards the aspect and slot unchanged.
 */
using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.Core.Scenes
{
    public sealed class RecordBuilderSelectionUseCase
    {
        readonly BuilderSelectionStore _store;

        public RecordBuilderSelectionUseCase(BuilderSelectionStore store)
        {
            _store = store;
        }

        public void Execute(SlotAspect aspect, Slot slot)
        {
            _store.Record(aspect, slot);
        }
    }
}
