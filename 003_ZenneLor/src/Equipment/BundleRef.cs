namespace VelvoVo.ZenneLor.Contracts.Equipment;

public readonly struct BundleRef
{
	/// <summary>Registry entry id of the bundle (registry cache key).</summary>
	public readonly string Id;

	/// <summary>
	/// Already-signed bundle URL from the catalog; null until the registry supplies
	/// the row's url, or for a privately-owned item (then resolved at play time via
	/// RequiresGrant).
	/// </summary>
	public readonly string? Url;

	/// <summary>Content hash from the asset_folders join; null for an orphan.</summary>
	public readonly string? ContentHash;

	/// <summary>
	/// Private-owned signal: fetch via the item grant (url in the download payload),
	/// never the cached signed url — a signature minted for another caller would 401.
	/// </summary>
	public readonly bool RequiresGrant;

	public BundleRef(string id, string? url, string? contentHash = null, bool requiresGrant = false)
	{
		Id = id;
		Url = url;
		ContentHash = contentHash;
		RequiresGrant = requiresGrant;
	}

	public bool IsValid => !string.IsNullOrWhiteSpace(Id) &&
						   (RequiresGrant || !string.IsNullOrWhiteSpace(Url));
}
