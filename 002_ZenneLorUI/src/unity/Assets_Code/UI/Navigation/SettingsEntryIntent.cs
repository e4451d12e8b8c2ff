namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// One-shot handoff into <see cref="ScreenId.Settings"/>: whether the About section
    /// opens expanded on the next Settings Init.
    /// </summary>
    public sealed class SettingsEntryIntent
    {
        private bool _aboutRequested;

        /// <summary>Requests the About section start expanded on the next Settings Init.</summary>
        public void RequestAbout() => _aboutRequested = true;

        /// <summary>Returns and clears the About request; Settings reads it in Init.</summary>
        public bool ConsumeAbout()
        {
            bool value = _aboutRequested;
            _aboutRequested = false;
            return value;
        }
    }
}
