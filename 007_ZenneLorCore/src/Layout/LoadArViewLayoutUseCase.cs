using VelvoVo.ZenneLor.Contracts.Layout;

namespace VelvoVo.ZenneLor.Core.Layout
{
    /// <summary>
    /// Seeds the adjustable camera view's size from the player's saved width,
    /// or the default when none is saved.
    /// </summary>
    public sealed class LoadArViewLayoutUseCase
    {
        private readonly IArViewPreferences _preferences;
        private readonly ArViewLayoutStore _store;

        public LoadArViewLayoutUseCase(IArViewPreferences preferences, ArViewLayoutStore store)
        {
            _preferences = preferences;
            _store       = store;
        }

        public void Execute()
        {
            float? saved = _preferences.GetArViewWidth();
            _store.Resized(saved.HasValue ? ArViewLayoutStore.Clamp(saved.Value) : ArViewLayoutStore.DefaultWidth);
        }
    }
}
