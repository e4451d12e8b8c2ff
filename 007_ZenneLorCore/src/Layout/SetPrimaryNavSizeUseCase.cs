using VelvoVo.ZenneLor.Contracts.Layout;

namespace VelvoVo.ZenneLor.Core.Layout
{
    /// <summary>
    /// Sets how wide the primary navigation shows. Saved straight away, so it holds for the next visit.
    /// </summary>
    public sealed class SetPrimaryNavSizeUseCase
    {
        private readonly LayoutStore                _layoutStore;
        private readonly ILayoutPreferences _layoutPreferences;

        public SetPrimaryNavSizeUseCase(LayoutStore layoutStore, ILayoutPreferences layoutPreferences)
        {
            _layoutStore       = layoutStore;
            _layoutPreferences = layoutPreferences;
        }

        public void Execute(PrimaryNavSize size)
        {
            _layoutPreferences.SetPrimaryNavSize(size);
            _layoutStore.SetPrimaryNavSize(size);
        }
    }
}
