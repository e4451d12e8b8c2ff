namespace VelvoVo.ZenneLor.Contracts.Licensing;

using System;

// A grant for one encrypted bundle: its id and content hash, the wrapped
// content key and how it is wrapped, an optional expiry, and the loan it
// belongs to.
public sealed class BundleGrantDto
{
    public string bundle_id { get; init; }
    public string content_hash { get; init; }
    public string wrapped_cek { get; init; }
    public string wrap_mode { get; init; }
    public DateTime? expires_at { get; init; }
    public string loan_id { get; init; }
}

// A short-lived download URL for a bundle and the seconds until it expires.
public sealed class BundleDownloadDto
{
    public string url { get; init; }
    public int expires_in { get; init; }
}

// A token proving an active loan of a bundle, with its loan, bundle, expiry
// and lender.
public sealed class LoanTokenDto
{
    public string token { get; init; }
    public string loan_id { get; init; }
    public string bundle_id { get; init; }
    public DateTime expires_at { get; init; }
    public string lender_id { get; init; }
}
