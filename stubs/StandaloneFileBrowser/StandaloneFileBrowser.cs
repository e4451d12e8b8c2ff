// Stand-in for the StandaloneFileBrowser plugin (namespace SFB), the OS file dialog; there is no
// desktop here. A dialog answers with the next path queued: the setting ZENNELOR_FILE_DIALOG holds
// paths separated by the OS path-list separator, and Enqueue adds one (the example's input, a test).
// With nothing queued the dialog is cancelled.
using System;
using System.Collections.Generic;
using System.IO;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public static class StandaloneFileBrowser
    {
        private static Queue<string> _answers;

        /// <summary>Stand-in only: the path the next dialog answers with.</summary>
        public static void Enqueue(string path) => Answers.Enqueue(path);

        public static void OpenFilePanelAsync(string title, string directory, ExtensionFilter[] extensions,
            bool multiselect, Action<string[]> cb) => cb(Next());

        public static void OpenFolderPanelAsync(string title, string directory, bool multiselect, Action<string[]> cb) =>
            cb(Next());

        public static void SaveFilePanelAsync(string title, string directory, string defaultName, string extension,
            Action<string> cb)
        {
            string[] answer = Next();
            cb(answer.Length > 0 ? answer[0] : string.Empty);
        }

        private static Queue<string> Answers => _answers ??= new Queue<string>(
            (Environment.GetEnvironmentVariable("ZENNELOR_FILE_DIALOG") ?? string.Empty)
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));

        private static string[] Next() => Answers.Count > 0 ? new[] { Answers.Dequeue() } : Array.Empty<string>();
    }
}
