/*
 * Sets the secondary navigation size in two places in a fixed order: the layout preferences
 * receive it first, then the layout store, both with the same value.
 */
using VelvoVo.ZenneLor.Contracts.Layout;

namespace VelvoVo.ZenneLor.Core.Layout
{
    public sealed class SetSecondaryNavSizeUseCase
    {
        private readonly LayoutStore _layoutStore;
        private readonly ILayoutPreferences _layoutPreferences;

        public SetSecondaryNavSizeUseCase(LayoutStore layoutStore, ILayoutPreferences layoutPreferences)
        {
            _layoutStore = layoutStore;
            _layoutPreferences = layoutPreferences;
        }

        public void Execute(SecondaryNavSize size)
        {
            _layoutPreferences.SetSecondaryNavSize(size);
            _layoutStore.SetSecondaryNavSize(size);
        }
    }
}
