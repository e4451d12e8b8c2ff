/*
 * Wraps the standalone file browser's callback-based open and save panels as awaitable tasks: each
 * method creates a completion source, opens the panel, and completes the task from the panel's
 * callback, with null meaning no file was chosen.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Files;
using SFB;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Files
{
    public sealed class StandaloneFileBrowserAdapter : IFileBrowser
    {
        public Task<string> OpenSingleFileAsync(string title, string[] extensions)
        {
            var tcs = new TaskCompletionSource<string>();
            // With no extensions given, filters stays null, so the panel applies no extension
            // filter.
            var filters = extensions is { Length: > 0 }
                ? new[] { new ExtensionFilter("Files", extensions) }
                : null;

            StandaloneFileBrowser.OpenFilePanelAsync(title, "", filters, false, paths =>
            {
                // Only the first path is returned; an empty array or an empty first path gives
                // null.
                tcs.SetResult(paths is { Length: > 0 } && !string.IsNullOrEmpty(paths[0]) ? paths[0] : null);
            });

            return tcs.Task;
        }

        public Task<string> SaveFileAsync(string title, string defaultName, string extension, byte[] data)
        {
            var tcs = new TaskCompletionSource<string>();
            StandaloneFileBrowser.SaveFilePanelAsync(title, "", defaultName, extension, path =>
            {
                if (string.IsNullOrEmpty(path))
                {
                    tcs.SetResult(null); // user cancelled
                    return;
                }

                try
                {
                    // A failed write faults the returned task, so awaiting callers get the
                    // exception instead of a path.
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
    }
}
