namespace VelvoVo.ZenneLor.Contracts.Licensing;

/// <summary>
/// The ways a bundle's content key can be wrapped in a grant.
/// </summary>
public static class BundleWrapMode
{
    public const string Account = "account";
    public const string Device = "device";
    public const string Loan = "loan";
}
