namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// One-shot hand-off of the login screen's <c>showWelcome</c> decision.
    /// The login UXML carries both a sign-in panel and a welcome panel; we want a
    /// returning user (valid saved token) to skip the sign-in panel and land on
    /// welcome, but only on the FIRST navigation to the screen.
    /// <para>
    /// Set immediately before routing to the login screen; read once when the
    /// panel rebuilds and the flags are consumed, so a later visit never
    /// re-applies the hand-off.
    /// </para>
    /// </summary>
    public sealed class AuthEntryIntent
    {
        private bool   _alreadyAuthenticated;
        private string _launcherRefusal;

        /// <param name="alreadyAuthenticated">
        ///   True when the startup token checks found a valid, signed-in session.
        /// </param>
        public void Set(bool alreadyAuthenticated)
        {
            _alreadyAuthenticated = alreadyAuthenticated;
        }

        /// <returns>The flag, and resets it to false.</returns>
        public bool Consume()
        {
            var consumed = _alreadyAuthenticated;
            _alreadyAuthenticated = false;
            return consumed;
        }

        /// <summary>
        ///   Hands over the message the login panel shows when it is reopened because
        ///   the launcher refused this running process's authorization. Set alongside
        ///   <see cref="Set"/>; consumed once.
        /// </summary>
        public void SetLauncherRefusal(string message)
        {
            _launcherRefusal = message;
        }

        /// <returns>The message, and resets it to null.</returns>
        public string ConsumeLauncherRefusal()
        {
            var consumed = _launcherRefusal;
            _launcherRefusal = null;
            return consumed;
        }
    }
}
