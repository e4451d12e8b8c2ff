namespace VelvoVo.ZenneLor.Core.Auth
{
    /// <summary>
    /// The three answers worth telling apart. Rejected and Unreachable both end a request that asked
    /// for the session, yet they say different things.
    /// </summary>
    public enum SessionRefreshOutcome
    {
        Refreshed,
        Rejected,
        Unreachable
    }
}
