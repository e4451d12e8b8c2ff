namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// One-shot handoffs across the login/reset screen flow (mirrors <see cref="BuilderEntryIntent"/>):
    /// <para>1. login forgot-password → reset screen pre-fills the email;</para>
    /// <para>2. successful password reset → login screen pre-fills the email.</para>
    /// </summary>
    public sealed class PasswordResetIntent
    {
        private string _emailToReset;
        private string _resetEmail;

        /// <summary>Queues a pre-fill for the next reset-screen Init.</summary>
        public void RequestReset(string email) => _emailToReset = email;

        /// <summary>Returns and clears the queued reset pre-fill, or null when none was requested.</summary>
        public string ConsumeEmailToReset()
        {
            var email = _emailToReset;
            _emailToReset = null;
            return email;
        }

        /// <summary>Records a completed password reset so login can pre-fill the email.</summary>
        public void ReportReset(string email) => _resetEmail = email;

        /// <summary>Returns and clears the queued pre-fill email, or null when none was reported.</summary>
        public string ConsumeResetEmail()
        {
            var email = _resetEmail;
            _resetEmail = null;
            return email;
        }
    }
}
