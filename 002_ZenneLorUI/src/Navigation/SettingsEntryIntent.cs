namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// Remembers that the next arrival on the settings screen wants the About page —
    /// drained by SettingsScreenController on arrival.
    /// </summary>
    public sealed class SettingsEntryIntent
    {
        private bool _aboutRequested;

        /// <summary>
        /// Requests the About page on the next arrival at settings.
        /// </summary>
        public void RequestAbout()
        {
            _aboutRequested = true;
        }

        /// <summary>
        /// Consume-once drain: true if About was requested, false otherwise.
        /// </summary>
        public bool ConsumeAbout()
        {
            var value = _aboutRequested;
            _aboutRequested = false;
            return value;
        }
    }
}
