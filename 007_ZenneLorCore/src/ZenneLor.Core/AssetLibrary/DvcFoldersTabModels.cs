using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    // Helpers the DVC tab's use cases share: what a compare and a copy know about the working copy and
    // its checkout.
    internal static class DvcFolders
    {
        public static bool HasCheckout(AssetLibraryStore store)
        {
            return store.Repository != null && store.AssetsRoot != null
                && !SourceAssets.IsSameFolder(store.Repository, store.AssetsRoot);
        }

        // The reason Push/Pull can't run on this comparison, or null: a folder that comparison says is
        // missing files would be reduced to what's here -- a push would take the rest out, a pull say
        // "up to date" about a folder that isn't.
        public static string IncompleteRefusal(DvcFolderComparison comparison)
        {
            if (comparison.IsComplete)
            {
                return null;
            }

            if (!comparison.HasRecord)
            {
                return Localizable.Text("DVC's record of the folder isn't on this machine: pull the folder first.");
            }

            return Localizable.Text("Not all of the folder is pulled here: pull it first, or a push would take the files that aren't here out of DVC.");
        }

        public static bool IsInWorkingCopy(string path, string workingRoot, string folder)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder))
            {
                return false;
            }

            string normalized = path.Replace('\\', '/');
            string root = workingRoot?.Replace('\\', '/').TrimEnd('/');
            string marker = "/" + folder.Trim('/') + "/";
            return root != null && normalized.StartsWith(root + "/", System.StringComparison.OrdinalIgnoreCase)
                ? normalized.Substring(root.Length).StartsWith(marker, System.StringComparison.OrdinalIgnoreCase)
                : normalized.IndexOf(marker, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
