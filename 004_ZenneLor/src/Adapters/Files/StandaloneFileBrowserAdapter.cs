using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Files;
using SFB;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Files
{
    /// <summary>
    /// Desktop's file dialog, via StandaloneFileBrowser — the native dialog on
    /// Windows, macOS and the GTK one on Linux. The extensions are handed over as
    /// they are, and the picker doesn't verify one.
    /// </summary>
    public sealed class StandaloneFileBrowserAdapter : IFileBrowser
    {
        public Task<string> OpenSingleFileAsync(string title, string[] extensions)
        {
            var filters = extensions is null || extensions.Length == 0
                ? null
                : new[] { new ExtensionFilter("Files", extensions) };
            return OpenAsync(title, filters);
        }

        public Task<string> OpenSingleFileOfKindsAsync(string title, System.Collections.Generic.IReadOnlyList<FileKindDto> kinds)
            => OpenAsync(title, kinds.Select(kind => new ExtensionFilter(kind.Name, kind.Extensions.ToArray())).ToArray());

        private static Task<string> OpenAsync(string title, ExtensionFilter[] filters)
        {
            var tcs = new TaskCompletionSource<string>();
            StandaloneFileBrowser.OpenFilePanelAsync(title, "", filters, false, paths =>
                tcs.SetResult(paths is not null && paths.Length > 0 && !string.IsNullOrEmpty(paths[0]) ? paths[0] : null));
            return tcs.Task;
        }

        public Task<string> SaveFileAsync(string title, string defaultName, string extension, byte[] data)
        {
            var tcs = new TaskCompletionSource<string>();
            StandaloneFileBrowser.SaveFilePanelAsync(title, "", defaultName, extension, path =>
            {
                if (string.IsNullOrEmpty(path)) { tcs.SetResult(null); return; }
                try
                {
                    File.WriteAllBytes(path, data);
                    tcs.SetResult(path);
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });
            return tcs.Task;
        }

        /// <summary>
        /// Desktop's folder dialog — the native folder chooser on Windows, macOS and
        /// Linux, via StandaloneFileBrowser like the file dialogs above. One folder, so
        /// no multi-select.
        /// </summary>
        public Task<string> OpenFolderAsync(string title, string startFolder)
        {
            var tcs = new TaskCompletionSource<string>();
            StandaloneFileBrowser.OpenFolderPanelAsync(title, startFolder ?? "", false, paths =>
                tcs.SetResult(paths is not null && paths.Length > 0 && !string.IsNullOrEmpty(paths[0]) ? paths[0] : null));
            return tcs.Task;
        }
    }
}
