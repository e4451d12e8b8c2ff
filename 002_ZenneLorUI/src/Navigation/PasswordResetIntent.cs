namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// Two-phase hand-off of the "forgot password" email from the login (or enter-key)
    /// screen to the reset screen, and the reset screen's echo back to login. Single
    /// slots, set → consumed once — the same shape as <see cref="BuilderEntryIntent"/>;
    /// each field has exactly one reader, so there is no queueing.
    /// </summary>
    public sealed class PasswordResetIntent
    {
        private string _emailToReset;
        private string _resetEmail;

        /// <summary>Stores the email worth pre-filling in the reset form. Replaces any pending value.</summary>
        public void RequestReset(string email)
        {
            _emailToReset = email;
        }

        /// <returns>The pending email, or null if none was requested.</returns>
        public string ConsumeEmailToReset()
        {
            var email = _emailToReset;
            _emailToReset = null;
            return email;
        }

        /// <summary>Stores the email the reset succeeded for, so login can pre-fill it. Replaces any pending value.</summary>
        public void ReportReset(string email)
        {
            _resetEmail = email;
        }

        /// <returns>The reported email, or null if none was reported.</returns>
        public string ConsumeResetEmail()
        {
            var email = _resetEmail;
            _resetEmail = null;
            return email;
        }
    }
}
