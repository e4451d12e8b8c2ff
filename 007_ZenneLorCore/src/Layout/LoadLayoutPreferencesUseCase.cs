using VelvoVo.ZenneLor.Contracts.Layout;

namespace VelvoVo.ZenneLor.Core.Layout
{
    /// <summary>
    /// Restores the saved layout preferences into <see cref="LayoutStore"/>, so the sidebar is laid out the
    /// way the player left it.
    /// </summary>
    public sealed class LoadLayoutPreferencesUseCase
    {
        private readonly LayoutStore                _layoutStore;
        private readonly ILayoutPreferences _layoutPreferences;

        public LoadLayoutPreferencesUseCase(LayoutStore layoutStore, ILayoutPreferences layoutPreferences)
        {
            _layoutStore       = layoutStore;
            _layoutPreferences = layoutPreferences;
        }

        public void Execute()
        {
            _layoutStore.SetPrimaryNavSize(_layoutPreferences.GetPrimaryNavSize());
        }
    }
}
