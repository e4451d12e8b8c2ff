using System;

namespace VelvoVo.ZenneLor.Contracts.Licensing
{
    // A resolved, short-lived download URL for one protected bundle; callers
    // must fetch it promptly and never persist it.
    public sealed class BundleDownloadDto
    {
        public string url { get; init; }
        public int expires_in { get; init; }
    }

    // A wrapping grant for one protected bundle: its content hash, the wrapped
    // content key and how it was wrapped.
    public sealed class BundleGrantDto
    {
        public string bundle_id { get; init; }
        public string content_hash { get; init; }
        public string wrapped_cek { get; init; }
        public string wrap_mode { get; init; }
        public DateTime? expires_at { get; init; }
        public string loan_id { get; init; }
    }

    // A minted loan ticket — the token plus the loan's identity, bundle,
    // expiry and lender.
    public sealed class LoanTokenDto
    {
        public string token { get; init; }
        public string loan_id { get; init; }
        public string bundle_id { get; init; }
        public DateTime expires_at { get; init; }
        public string lender_id { get; init; }
    }
}
