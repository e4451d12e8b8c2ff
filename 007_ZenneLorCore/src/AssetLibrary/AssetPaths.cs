using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>
    /// Pure path arithmetic for the library's '/'-relative names: joins, parents, names,
    /// stems, numbering, containment and depth.
    /// </summary>
    public static class AssetPaths
    {
        public static string Join(string folder, string relative)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return relative ?? string.Empty;
            }
            if (string.IsNullOrEmpty(relative))
            {
                return folder;
            }
            return folder.TrimEnd('/', '\\') + "/" + relative.TrimStart('/');
        }

        /// <summary>Everything above the last slash; empty for a name at the top.</summary>
        public static string ParentOf(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            int slash = path.LastIndexOf('/');
            return slash <= 0 ? string.Empty : path.Substring(0, slash);
        }

        public static string NameOf(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            int slash = path.LastIndexOf('/');
            return slash < 0 ? path : path.Substring(slash + 1);
        }

        /// <summary>
        /// NameOf without its last extension: /foo/bar.cs.meta is bar.cs, and what the final
        /// dot cuts off is the extension exactly when there was anything in front of it, so a
        /// dot-file keeps its name.
        /// </summary>
        public static string StemOf(string path)
        {
            string name = NameOf(path);
            int dot = name.LastIndexOf('.');
            return dot <= 0 ? name : name.Substring(0, dot);
        }

        /// <summary>
        /// <paramref name="name"/> if nothing in use has it, otherwise its stem with the first
        /// free _N suffix, counting on from the _N suffix the name already has, or from 1.
        /// </summary>
        public static string NumberedName(string name, Func<string, bool> isTaken)
        {
            if (!isTaken(name))
            {
                return name;
            }

            Match match = Regex.Match(name, @"^(.+)_(\d{1,9})$");
            string stem = match.Success ? match.Groups[1].Value : name;
            int number = match.Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) + 1 : 1;
            while (isTaken(string.Format("{0}_{1}", stem, number)))
            {
                number++;
            }
            return string.Format("{0}_{1}", stem, number);
        }

        public static bool IsAtOrUnder(string path, string folder)
        {
            if (path == null || folder == null)
            {
                return false;
            }
            if (folder.Length == 0)
            {
                return true;
            }
            return path.Equals(folder, StringComparison.OrdinalIgnoreCase)
                || (path.Length > folder.Length && path[folder.Length] == '/'
                    && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The part of <paramref name="path"/> under <paramref name="folder"/>; null when it isn't in it.</summary>
        public static string RelativeTo(string path, string folder)
            => IsAtOrUnder(path, folder) ? folder.Length == 0 ? path : path.Length == folder.Length ? string.Empty : path.Substring(folder.Length + 1) : null;

        public static bool Same(string first, string second)
            => string.Equals(first ?? string.Empty, second ?? string.Empty, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The first <paramref name="parts"/> slash-separated parts of <paramref name="path"/>;
        /// the whole path when it has no more parts than that.
        /// </summary>
        public static string Head(string path, int parts)
        {
            if (string.IsNullOrEmpty(path) || parts <= 0)
            {
                return string.Empty;
            }

            int end = -1;
            for (int i = 0; i < parts; i++)
            {
                end = path.IndexOf('/', end + 1);
                if (end < 0)
                {
                    return path;
                }
            }
            return path.Substring(0, end);
        }

        public static int Depth(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return 0;
            }
            int depth = 1;
            foreach (char c in path)
            {
                if (c == '/')
                {
                    depth++;
                }
            }
            return depth;
        }
    }
}
