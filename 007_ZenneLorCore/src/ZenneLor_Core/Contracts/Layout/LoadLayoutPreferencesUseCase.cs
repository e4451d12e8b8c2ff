/*
 * Pulls the saved primary and secondary navigation sizes from ILayoutPreferences and pushes each
 * into LayoutStore through its own setter, only when Execute runs.
 */
using VelvoVo.ZenneLor.Contracts.Layout;

namespace VelvoVo.ZenneLor.Core.Layout
{
    /// <summary>
    /// Reads the persisted navigation layout choices into <see cref="LayoutStore"/>.
    /// </summary>
    public sealed class LoadLayoutPreferencesUseCase
    {
        private readonly LayoutStore _layoutStore;
        private readonly ILayoutPreferences _layoutPreferences;

        public LoadLayoutPreferencesUseCase(LayoutStore layoutStore, ILayoutPreferences layoutPreferences)
        {
            _layoutStore = layoutStore;
            _layoutPreferences = layoutPreferences;
        }

        public void Execute()
        {
            // Each getter's result goes to its setter as is; no check or default is applied here.
            _layoutStore.SetPrimaryNavSize(_layoutPreferences.GetPrimaryNavSize());
            _layoutStore.SetSecondaryNavSize(_layoutPreferences.GetSecondaryNavSize());
        }
    }
}
