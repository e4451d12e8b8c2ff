using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using VelvoVo.ZenneLor.Core.AssetEditing;

namespace VelvoVo.ZenneLor.Core.AssetLibrary;

/// <summary>
/// A folder's DVC pointer, read from its <c>.dvc</c> file. The text is DVC's own
/// format: <c>outs</c> is a list of whole paths, not a folder plus contents, and
/// <c>md5</c> ends in <c>.dir</c>.
/// </summary>
/// <remarks>
/// <code>
/// outs:
/// - md5: 0d7caa77749afe641f8196cc560ef3c4.dir
///   size: 0
///   nfiles: 1
///   hash: md5
///   path: AmbientSFX
/// </code>
/// </remarks>
public sealed class DvcPointer
{
    /// <summary>Assets-relative, like the folder path the library shows.</summary>
    public string PointerFile { get; init; }

    /// <summary>Assets-relative, already joined with the parent folder.</summary>
    public string Folder { get; init; }

    public string Md5 { get; init; }
    public int Files { get; init; }
}

/// <summary>Reads the DVC pointer and manifest the admin badge needs. Local reads only.</summary>
public static class DvcFiles
{
    public const string PointerExtension = ".dvc";
    private const string FolderHashSuffix = ".dir";

    private static readonly Regex ManifestEntry = new(
        "\\{\\s*\"md5\"\\s*:\\s*\"(?<md5>[0-9a-fA-F]{32})\"\\s*,\\s*\"relpath\"\\s*:\\s*\"(?<path>(?:[^\"\\\\]|\\\\.)*)\"\\s*\\}",
        RegexOptions.Compiled);

    /// <summary>
    /// Null unless this is a folder pointer: <c>path</c> must point at its own
    /// folder and <c>md5</c> must be a folder hash. File pointers are skipped ,
    /// they are not folders.
    /// </summary>
    public static DvcPointer ParsePointer(string pointerFile, string text)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(pointerFile))
        {
            return null;
        }

        string md5 = null;
        string path = null;
        int files = 0;
        bool inOuts = false;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            if (line.StartsWith("outs:", System.StringComparison.Ordinal))
            {
                inOuts = true;
                continue;
            }

            if (!inOuts || (line.Length > 0 && !char.IsWhiteSpace(line[0]) && line[0] != '-'))
            {
                if (!inOuts)
                {
                    continue;
                }

                break;
            }

            if (line.StartsWith("-", System.StringComparison.Ordinal) && md5 != null)
            {
                break;
            }

            string entry = line.TrimStart('-', ' ', '\t');
            int separator = entry.IndexOf(':');
            if (separator <= 0)
            {
                continue;
            }

            string key = entry[..separator].Trim();
            string value = Unquote(entry[(separator + 1)..].Trim());
            switch (key)
            {
                case "md5":
                    md5 = value;
                    break;
                case "path":
                    path = value;
                    break;
                case "nfiles":
                    int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out files);
                    break;
            }
        }

        if (md5 == null || path == null || !md5.EndsWith(FolderHashSuffix, System.StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string folder = AssetPaths.Join(AssetPaths.ParentOf(pointerFile), path.Replace('\\', '/').Trim('/'));

        return new DvcPointer { PointerFile = pointerFile, Folder = folder, Md5 = md5, Files = files };
    }

    /// <summary>
    /// Where DVC keeps the listing in its local cache: the md5 split after a
    /// two-character prefix directory ,
    /// <c>.dvc/cache/files/md5/&lt;hh&gt;/&lt;rest&gt;</c>.
    /// </summary>
    public static string ManifestPath(string repository, string md5)
    {
        if (string.IsNullOrEmpty(repository) || string.IsNullOrEmpty(md5) || md5.Length < 3)
        {
            return null;
        }

        return AssetPaths.Join(repository, ".dvc/cache/files/md5/" + md5.Substring(0, 2) + "/" + md5.Substring(2));
    }

    public static string ConfigPath(string repository)
    => string.IsNullOrEmpty(repository) ? null : AssetPaths.Join(repository, ".dvc/config");

    /// <summary>
    /// The bucket DVC is configured to push to: the url of the remote named in
    /// <c>[core]</c>, or else of the only remote that has one. Sections without a
    /// <c>url</c> (<c>remote "local" { version = 1 }</c>) hold no bucket and are skipped.
    /// </summary>
    /// <remarks>
    /// <code>
    /// [core]
    ///     remote = my-aws-remote
    /// ['remote "my-aws-remote"']
    ///     url = s3://my-bucket/my-path
    ///     region = us-east-1
    /// ['remote "local"']
    ///     version = 1
    /// </code>
    /// </remarks>
    public static string RemoteUrlOf(string configText)
    {
        if (string.IsNullOrEmpty(configText))
        {
            return null;
        }

        string section = null;
        string defaultRemote = null;
        Dictionary<string, string> urls = new(System.StringComparer.Ordinal);
        foreach (string raw in configText.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", System.StringComparison.Ordinal) || line.StartsWith(";", System.StringComparison.Ordinal))
            {
                continue;
            }

            if (line.StartsWith("[", System.StringComparison.Ordinal) && line.EndsWith("]", System.StringComparison.Ordinal))
            {
                section = line[1..^1].Trim().Trim('\'').Trim();
                continue;
            }

            int separator = line.IndexOf('=');
            if (separator <= 0 || section == null)
            {
                continue;
            }

            string key = line[..separator].Trim();
            string value = line[(separator + 1)..].Trim().Trim('"', '\'');
            if (section == "core" && key == "remote")
            {
                defaultRemote = value;
            }
            else if (section.StartsWith("remote ", System.StringComparison.Ordinal) && key == "url")
            {
                urls[section["remote ".Length..].Trim().Trim('"')] = value;
            }
        }

        if (defaultRemote != null && urls.TryGetValue(defaultRemote, out string url))
        {
            return url;
        }

        return urls.Count == 1 ? urls.Values.First() : null;
    }

    /// <summary>
    /// The md5 without its <c>.dir</c> suffix. Null unless what is left is 32
    /// lowercase hex digits.
    /// </summary>
    public static string ContentHashOf(string md5)
    {
        string hash = md5?.EndsWith(FolderHashSuffix, System.StringComparison.Ordinal) == true ? md5[..^FolderHashSuffix.Length] : md5;

        return hash is { Length: 32 } && hash.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')) ? hash : null;
    }

    /// <summary>
    /// The object on the remote itself: <c>files/md5/&lt;aa&gt;/&lt;rest&gt;</c> under the
    /// prefix of an <c>s3://</c> remote, keyed by the hash, with <c>.dir</c> kept for a
    /// directory listing. Null when the md5 is not a valid hash.
    /// </summary>
    public static string S3KeyOf(string remoteUrl, string md5)
    {
        string hash = ContentHashOf(md5);
        if (hash == null)
        {
            return null;
        }

        string suffix = md5.EndsWith(FolderHashSuffix, System.StringComparison.Ordinal) ? FolderHashSuffix : string.Empty;
        string prefix = string.Empty;
        if (remoteUrl != null && remoteUrl.StartsWith("s3://", System.StringComparison.OrdinalIgnoreCase))
        {
            string rest = remoteUrl["s3://".Length..];
            int slash = rest.IndexOf('/');
            prefix = slash < 0 ? string.Empty : rest[(slash + 1)..].TrimStart('/');
            if (prefix.Length > 0 && !prefix.EndsWith("/", System.StringComparison.Ordinal))
            {
                prefix += "/";
            }
        }

        return prefix + "files/md5/" + hash.Substring(0, 2) + "/" + hash[2..] + suffix;
    }

    /// <summary>
    /// The file listing DVC recorded for a folder ,
    /// <code>
    /// [{"md5": "0d7caa77749afe641f8196cc560ef3c4", "relpath": "Images/Sample.png"}]
    /// </code>
    /// Null unless the text is a JSON array.
    /// </summary>
    /// <remarks>Returns relpath to lowercase MD5, compared without regard to case.</remarks>
    public static IReadOnlyDictionary<string, string> ParseManifest(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.TrimStart()[0] != '[')
        {
            return null;
        }

        Dictionary<string, string> files = new(System.StringComparer.OrdinalIgnoreCase);
        foreach (Match match in ManifestEntry.Matches(json))
        {
            files[Unescape(match.Groups["path"].Value)] = match.Groups["md5"].Value.ToLowerInvariant();
        }

        return files;
    }

    /// <summary>Quoted values ,"..." is escaped, '...' is literal with '' for a quote.</summary>
    private static string Unquote(string value)
    => value.Length >= 2 && ((value[0] == '\'' && value[^1] == '\'') || (value[0] == '"' && value[^1] == '"'))
        ? value[0] == '\'' ? value[1..^1].Replace("''", "'") : Unescape(value[1..^1])
        : value;

    /// <summary>DVC writes relpaths with JSON-style escapes, so <c>\/</c> arrives as <c>/</c>.</summary>
    private static string Unescape(string value)
    {
        if (value.IndexOf('\\') < 0)
        {
            return value;
        }

        StringBuilder result = new(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            if (ch != '\\' || i + 1 >= value.Length)
            {
                result.Append(ch);
                continue;
            }

            char next = value[++i];
            switch (next)
            {
                case 'n': result.Append('\n'); break;
                case 't': result.Append('\t'); break;
                case 'r': result.Append('\r'); break;
                case 'b': result.Append('\b'); break;
                case 'f': result.Append('\f'); break;
                case 'u' when i + 4 < value.Length && int.TryParse(
                    value.Substring(i + 1, 4),
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out int code):
                    result.Append((char)code);
                    i += 4;
                    break;
                default:
                    result.Append(next);
                    break;
            }
        }

        return result.ToString();
    }
}
