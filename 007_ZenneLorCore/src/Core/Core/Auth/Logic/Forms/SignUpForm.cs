using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Core.Legal;
using VelvoVo.ZenneLor.Contracts.Auth;

namespace VelvoVo.ZenneLor.Core.Auth;

static class SignUpForm
{
    public static List<AgreementDto> RequiredAgreements(List<DocumentConsentItem> documents)
    {
        var documentIds = new List<string>();

        if (documents != null)
        {
            foreach (var consent in documents)
            {
                if (consent == null) continue;
                if (consent.policyUrl == null) continue;
                documentIds.Add(consent.Document());
            }
        }

        return documentIds.Select(document => new AgreementDto
        {
            document = document,
            version = LegalDocuments.VersionOf(document),
        }).ToList();
    }
}
