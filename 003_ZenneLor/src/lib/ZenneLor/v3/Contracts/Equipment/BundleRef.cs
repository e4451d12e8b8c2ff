namespace VelvoVo.ZenneLor.Contracts.Equipment
{
    // A remote asset-bundle target: a URL the platform downloads, plus the bundle's
    // integrity hash.
    //
    // For protected (encrypted) bundles, RequiresGrant rides with Url: a bundle
    // whose URL is empty is not unreachable when it is grant-locked, so IsValid
    // counts a grant-lock as resolvable. Default false — an open bundle with no
    // URL stays unresolved.
    public readonly struct BundleRef
    {
        public readonly string Id;
        public readonly string Url;
        public readonly string ContentHash;
        public readonly bool RequiresGrant;

        public BundleRef(string id, string url, string contentHash = null, bool requiresGrant = false)
        {
            Id = id;
            Url = url;
            ContentHash = contentHash;
            RequiresGrant = requiresGrant;
        }

        public bool IsValid => !string.IsNullOrWhiteSpace(Id) && (RequiresGrant || !string.IsNullOrWhiteSpace(Url));
    }
}
