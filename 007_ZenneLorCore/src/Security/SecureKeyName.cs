namespace VelvoVo.ZenneLor.Core.Security;

/// <summary>
/// The shape every secure key name must have before anything touches the
/// device's secure store: only letters, digits, underscores, and hyphens,
/// never blank. Public so the fakes backing Core's own tests can reject the
/// exact same names a real backend rejects.
/// </summary>
public static class SecureKeyName
{
    /// <summary>True when <paramref name="key"/> is acceptable here.</summary>
    public static bool IsValid(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        foreach (var c in key)
        {
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '-')
            {
                return false;
            }
        }

        return true;
    }
}
