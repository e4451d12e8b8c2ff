using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Core.ItemReview;

namespace VelvoVo.ZenneLor.Core.AssetLibrary;

/// <summary>
/// Which server item a prefab goes with: the bundle name the prefab carries (its
/// <c>#ZENNELOR BUNDLE</c> comment) matched against the asset-bundle names the item's server
/// record lists, without path or extension.
/// </summary>
public static class AssetLinks
{
    /// <summary>The match key for an asset-bundle name: quotes trimmed, path stripped, extension stripped, lower-cased. Case doesn't make two different bundles.</summary>
    public static string? NormalBundleName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var text = name!.Trim().Trim('"', '\'').Replace('\\', '/');
        var slash = text.LastIndexOf('/');
        if (slash >= 0)
        {
            text = text[(slash + 1)..];
        }

        foreach (var extension in new[] { ".bundle", ".unity3d", ".assetbundle", ".faesab" })
        {
            if (text.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                text = text[..^extension.Length];
            }
        }

        return text.Length == 0 ? null : text.ToLowerInvariant();
    }

    /// <summary>Every asset-bundle name an item's record lists, active or not.</summary>
    public static IEnumerable<string> BundleNamesOf(InventoryItemDto? item) =>
        (item?.assetbundles ?? [])
            .Where(bundle => bundle is not null)
            .Select(bundle => NormalBundleName(bundle.bundle_id))
            .Where(name => name is not null)
            .Distinct()!;

    /// <summary>An item's own record's asset-bundle name: the most recent active bundle, or failing that the most recent inactive one.</summary>
    public static string? BundleNameOf(InventoryItemDto? item) =>
        (item?.assetbundles ?? [])
            .Where(bundle => bundle is not null && NormalBundleName(bundle.bundle_id) is not null)
            .OrderByDescending(bundle => bundle.active)
            .ThenByDescending(bundle => bundle.created_date)
            .Select(bundle => NormalBundleName(bundle.bundle_id))
            .FirstOrDefault();

    /// <summary>The bundle name a prefab's server item should carry: the prefab's own bundle name if no other prefab, review item or link uses it, else one made from the prefab's name, numbered until it is free.</summary>
    public static string? OwnBundleName(AssetEntry prefab, AssetLibraryIndex? index, IEnumerable<ReviewItem> items, IReadOnlyDictionary<string, string> itemLinks, string itemId)
    {
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var other in index?.Entries ?? [])
        {
            if (other.Key != prefab.Key && other.BundleName is not null)
            {
                taken.Add(other.BundleName);
            }
        }

        foreach (var item in items ?? [])
        {
            if (item.Id != itemId)
            {
                taken.UnionWith(BundleNamesOf(item.Item));
            }
        }

        foreach (var (bundle, linked) in itemLinks ?? new Dictionary<string, string>())
        {
            if (linked != itemId)
            {
                taken.Add(bundle);
            }
        }

        var kept = NormalBundleName(prefab.BundleName);
        if (kept is not null && !taken.Contains(kept))
        {
            return kept;
        }

        for (var number = 1; ; number++)
        {
            var candidate = NewBundleName(number == 1 ? prefab.Name : $"{prefab.Name} {number}");
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>A bundle name made from a prefab's name: lower case, anything but letters and digits turned to underscores (runs collapsed, ends trimmed, <c>item</c> when nothing is left), with <c>_ab</c> added.</summary>
    public static string NewBundleName(string? prefabName)
    {
        var cleaned = new string((prefabName ?? string.Empty).Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        while (cleaned.Contains("__"))
        {
            cleaned = cleaned.Replace("__", "_");
        }
        cleaned = cleaned.Trim('_');
        return $"{(cleaned.Length == 0 ? "item" : cleaned)}_ab";
    }
}
