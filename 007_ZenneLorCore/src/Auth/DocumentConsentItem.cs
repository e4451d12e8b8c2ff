namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// One legal document offered for consent at sign-up: its id and where its policy is published.
/// </summary>
public sealed class DocumentConsentItem
{
    public string documentId;
    public string policyUrl;

    public string Document() => documentId;
}
