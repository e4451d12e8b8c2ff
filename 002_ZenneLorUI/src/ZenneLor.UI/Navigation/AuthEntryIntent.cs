namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// One-shot handoff of whether the user reached the auth screen already authenticated,
    /// set by the launching screen and read once by the screen that opens.
    public sealed class AuthEntryIntent
    {
        private bool _alreadyAuthenticated;

        public void Set(bool alreadyAuthenticated)
        {
            _alreadyAuthenticated = alreadyAuthenticated;
        }

        /// Reads and clears the flag.
        public bool Consume()
        {
            bool result = _alreadyAuthenticated;
            _alreadyAuthenticated = false;
            return result;
        }
    }
}
