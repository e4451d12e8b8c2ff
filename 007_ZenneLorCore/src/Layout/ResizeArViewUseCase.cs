using VelvoVo.ZenneLor.Contracts.Layout;

namespace VelvoVo.ZenneLor.Core.Layout
{
    /// <summary>
    /// Applies a change to the adjustable camera view's size — the live width
    /// while the player drags or slides — and, when kept, saves it. A width kept at the
    /// default clears the saved one.
    /// </summary>
    public sealed class ResizeArViewUseCase
    {
        private readonly IArViewPreferences _preferences;
        private readonly ArViewLayoutStore _store;

        public ResizeArViewUseCase(IArViewPreferences preferences, ArViewLayoutStore store)
        {
            _preferences = preferences;
            _store       = store;
        }

        public void Execute(float width, bool keep)
        {
            _store.Resized(ArViewLayoutStore.Clamp(width));
            if (keep) _preferences.SetArViewWidth(_store.IsDefault ? (float?)null : _store.Width);
        }

        /// <summary>Returns the view to the default size and forgets the saved width.</summary>
        public void Reset()
        {
            _store.Resized(ArViewLayoutStore.DefaultWidth);
            _preferences.SetArViewWidth(null);
        }
    }
}
