using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Inventory;

public interface IBundleBuilds
{
    Result<IReadOnlyList<BundleBuildRequestDto>> ReadQueue();

    Result<bool> Queue(string prefabFile, string bundleName, string itemId);

    Result<bool> Unqueue(string prefabFile);

    Result<IReadOnlyList<BuiltBundleDto>> ListBuilt();

    /// <summary>
    /// A file whose path was handed back by <see cref="BuiltBundleDto.Files"/>.
    /// Only those paths are read; the argument is checked against the bundle
    /// list before anything is opened.
    /// </summary>
    Result<byte[]> ReadFile(string path);

    Result<bool> MarkUploaded(string bundleName);

    Result<int> Delete(string bundleName);

    /// <summary>Bundle name to inventory item, for the records that have one on their own record.</summary>
    Result<IReadOnlyDictionary<string, string>> ReadItemLinks();

    Result<bool> SetItemLink(string bundleName, string itemId);
}
