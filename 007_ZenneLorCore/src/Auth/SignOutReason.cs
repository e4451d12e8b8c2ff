namespace VelvoVo.ZenneLor.Core.Auth
{
    /// <summary>
    /// Why a session ended, where that mattered to say.
    /// </summary>
    public enum SignOutReason
    {
        None,
        SessionEnded,

        /// <summary>
        /// The connection was lost and not found again in time.
        /// </summary>
        OfflineTooLong
    }
}
