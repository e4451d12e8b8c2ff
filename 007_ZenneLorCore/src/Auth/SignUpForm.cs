/*
 * Builds sign-up data from user input. RequiredAgreements turns consent items that have a policy
 * link into agreements, each tagged with the version LegalDocuments gives for that document. Build
 * checks the form fields in order and returns a failed Result with the first failing check's
 * localized message. Because of that order, only one error is shown at a time.
 */
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Core.Legal;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Auth;

static class SignUpForm
{
    public static List<AgreementDto> RequiredAgreements(List<DocumentConsentItem> documents)
    {
        // A null documents list yields an empty agreement list instead of throwing.
        var documentIds = new List<string>();

        if (documents != null)
        {
            foreach (var consent in documents)
            {
                // Null entries and entries without a policy URL are skipped, so they never become
                // agreements.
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

    /// <summary>
    /// The sign-up request from what the person typed, checked before anything is sent: an
    /// address, a password that meets <see cref="PasswordRules"/> and matches its confirmation,
    /// and a well-formed product key. <paramref name="emailCode"/> is null when asking for a code.
    /// </summary>
    public static Result<RegisterRequestDto> Build(string email, string password, string confirmPassword,
        string productKey, IReadOnlyCollection<string> acceptedDocuments, string appVersion, string emailCode)
    {
        // Trimming first makes a whitespace-only address count as empty and fail.
        string address = email?.Trim();
        if (string.IsNullOrEmpty(address))
            return Result<RegisterRequestDto>.Fail(Localizable.Text("Enter your email address."));

        if (!PasswordRules.IsAcceptable(password))
            return Result<RegisterRequestDto>.Fail(Localizable.Text(
                "Your password needs at least 8 characters, with 3 of: uppercase, lowercase, number, special character."));

        // This check runs after the strength check, so a weak password reports the rule message
        // even if the two entries also differ.
        if (password != confirmPassword)
            return Result<RegisterRequestDto>.Fail(Localizable.Text("The passwords don't match."));

        // A null result means the key is malformed. Otherwise the normalized form, not the raw
        // input, is what gets sent.
        string key = ProductKey.Normalize(productKey);
        if (key is null)
            return Result<RegisterRequestDto>.Fail(ProductKey.InvalidMessage);

        return Result<RegisterRequestDto>.Ok(new RegisterRequestDto
        {
            email = address,
            password = password,
            confirm_password = confirmPassword,
            product_key = key,
            agreements = (acceptedDocuments ?? new string[0]).Select(document => new AgreementDto
            {
                document = document,
                version = LegalDocuments.VersionOf(document),
            }).ToList(),
            app_version = appVersion,
            email_code = emailCode,
        });
    }
}
