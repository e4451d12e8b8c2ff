using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Updates;
using VelvoVo.ZenneLor.Core.Updates;
using VelvoVo.ZenneLor.Runtime.Config;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using ILogger = VelvoVo.ZenneLor.Contracts.Logging.ILogger;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Updates
{
    /// <summary>
    /// Unity adapter that downloads, verifies, and installs an app update (Windows or macOS).
    ///
    /// The running app can't replace itself – Windows locks its DLLs and executable while it
    /// runs – so installing means: unpack the new build into a staging folder, hand a tiny
    /// helper script that staging folder, then quit. The helper waits for this process to
    /// exit, swaps the new build into place, restarts ZenneLor, and writes what happened
    /// where the next launch can find it.
    /// </summary>
    public sealed class UnityAppUpdateInstaller : IAppUpdateInstaller
    {
        /// <summary>How long a download may go without a new byte before it counts as stalled.</summary>
        static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

        const string PackageFileName = "package.zip";
        const string PayloadFolderName = "payload";
        const string WindowsHelperName = "apply-update.ps1";
        const string MacHelperName = "apply-update.sh";
        const string ResultFileName = "last-update-result.txt";
        const string LogFileName = "update.log";

        const int ErrorCancelled = 1223; // Win32 ERROR_CANCELLED – the UAC prompt was declined.

        readonly AppConfig _appConfig;
        readonly ILogger _logger;
        readonly bool _isEditor;
        readonly string _platform;
        readonly string _currentVersion;

        // Where things live, captured on the main thread.
        readonly string _stagingRoot;
        readonly string _recordsRoot;             // persistentDataPath/Updates
        readonly string _helperSource;            // StreamingAssets/Updater

        // The build that's installed and running right now.
        readonly string _installDirectory;        // folder that holds the executable/app
        readonly string _exeName;                 // Windows only
        readonly string _dataFolderName;          // Windows only: "<exe>_Data"
        readonly string _appBundle;               // macOS only: .../ZenneLor.app
        readonly string _appBundleName;           // macOS only

        public UnityAppUpdateInstaller(AppConfig appConfig, ILogger logger)
        {
            _appConfig = appConfig;
            _logger = logger;
            _isEditor = Application.isEditor;
            _platform = AppPlatform.Current;
            _currentVersion = Application.version;
            // Full paths so later checks (is the update inside the staging root?) compare
            // like with like – dataPath alone comes back with a trailing separator on macOS.
            _stagingRoot = Path.GetFullPath(Path.Combine(Application.temporaryCachePath, "Updates"));
            _recordsRoot = Path.GetFullPath(Path.Combine(Application.persistentDataPath, "Updates"));
            _helperSource = Path.Combine(Application.streamingAssetsPath, "Updater");

            var dataPath = Path.GetFullPath(Application.dataPath);
            if (_platform == AppPlatform.MacOS)
            {
                _appBundle = Path.GetDirectoryName(dataPath);
                _appBundleName = Path.GetFileName(_appBundle);
                _installDirectory = Path.GetDirectoryName(_appBundle);
            }
            else
            {
                _dataFolderName = Path.GetFileName(dataPath);
                _exeName = StripSuffix(_dataFolderName, "_Data") + ".exe";
                _installDirectory = Path.GetDirectoryName(dataPath);
            }
        }

        string ResultPath => Path.Combine(_recordsRoot, ResultFileName);
        string LogPath => Path.Combine(_recordsRoot, LogFileName);

        public string CannotInstallReason
        {
            get
            {
                if (_isEditor)
                    return "Updates install only in a built copy of ZenneLor, not in the Unity Editor.";
                if (_platform != AppPlatform.Windows && _platform != AppPlatform.MacOS)
                    return "ZenneLor can't update itself on this platform yet.";

                // No key means someone hand-edited the build config – verification would fail anyway,
                // but saying why is clearer than downloading first.
                if (string.IsNullOrWhiteSpace(_appConfig.ReleaseSigningPublicKey))
                    return "This build of ZenneLor has no update-signing key, so it can't check that an update is genuine.";

                if (!File.Exists(Path.Combine(_helperSource, HelperName)))
                    return "This copy of ZenneLor is missing its updater. Reinstall it to update.";

                if (_platform == AppPlatform.MacOS)
                {
                    if (_appBundle.Contains("/AppTranslocation/"))
                        return "Move ZenneLor into your Applications folder and open it from there to update.";
                    if (!CanWriteTo(_installDirectory))
                        return $"ZenneLor doesn't have permission to replace itself in {_installDirectory}.";
                }

                return null;
            }
        }

        string HelperName => _platform == AppPlatform.MacOS ? MacHelperName : WindowsHelperName;

        public async Task<Result<PreparedUpdateDto>> PrepareAsync(AppReleaseDto release, Action<float> onProgress)
        {
            var cannotInstall = CannotInstallReason;
            if (cannotInstall != null) return Result<PreparedUpdateDto>.Fail(cannotInstall);

            if (release == null || !AppVersion.TryParse(release.version, out _))
                return Result<PreparedUpdateDto>.Fail("The update's version number isn't valid.");

            var directory = Path.Combine(_stagingRoot, release.version);
            var packagePath = Path.Combine(directory, PackageFileName);
            var payloadPath = Path.Combine(directory, PayloadFolderName);
            var publicKey = _appConfig.ReleaseSigningPublicKey;
            var platform = _platform;

            try
            {
                // One directory per attempt, no matter what a previous one left behind.
                await Task.Run(() =>
                {
                    DeleteDirectory(_stagingRoot);
                    Directory.CreateDirectory(directory);
                });

                var downloaded = await DownloadAsync(release.url, packagePath, release.size, onProgress);
                if (!downloaded.IsSuccess) return Result<PreparedUpdateDto>.Fail(downloaded.Error);

                var rejected = await Task.Run(() => Verify(packagePath, release, platform, publicKey));
                if (rejected != null)
                {
                    _logger.LogWarning($"[Updates] Rejected the package for {release.version}: {rejected}");
                    DeleteDirectory(directory);
                    return Result<PreparedUpdateDto>.Fail(rejected);
                }

                // Whatever the rest of this unpacks to is the new build. Progress past this point
                // is unknowable, so the bar goes to its end and the label does the talking.
                onProgress?.Invoke(1f);

                var unpacked = await UnpackAsync(packagePath, payloadPath, directory);
                if (!unpacked.IsSuccess) return Result<PreparedUpdateDto>.Fail(unpacked.Error);

                var root = FindPayloadRoot(payloadPath);
                var missing = CheckIsThisApp(root);
                if (missing != null)
                    return Result<PreparedUpdateDto>.Fail(missing);

                File.Delete(packagePath);
                return Result<PreparedUpdateDto>.Ok(new PreparedUpdateDto
                {
                    version = release.version,
                    directory = directory,
                });
            }
            catch (Exception exception)
            {
                _logger.LogError($"[Updates] Preparing {release.version} threw: {exception}");
                return Result<PreparedUpdateDto>.Fail($"ZenneLor couldn't prepare the update: {exception.Message}");
            }
        }

        public Result<bool> RestartIntoUpdate(PreparedUpdateDto update)
        {
            var cannotInstall = CannotInstallReason;
            if (cannotInstall != null)
                return Result<bool>.Fail(cannotInstall);

            // Only a directory this installer prepared under the staging root gets deleted.
            var directory = update?.directory == null ? null : Path.GetFullPath(update.directory);
            if (directory == null || !IsInside(directory, _stagingRoot) || !Directory.Exists(directory))
                return Result<bool>.Fail("The update isn't ready to install. Press Update to download it again.");

            var payloadRoot = FindPayloadRoot(Path.Combine(directory, PayloadFolderName));

            try
            {
                Directory.CreateDirectory(_recordsRoot);
                // Whatever the last attempt said describes a helper that has since gone.
                if (File.Exists(ResultPath)) File.Delete(ResultPath);

                var started = _platform == AppPlatform.MacOS
                    ? StartMacHelper(directory, payloadRoot, update.version)
                    : StartWindowsHelper(directory, payloadRoot, update.version);
                if (!started.IsSuccess) return started;
            }
            catch (Exception exception)
            {
                _logger.LogError($"[Updates] Starting the update helper threw: {exception}");
                return Result<bool>.Fail($"ZenneLor couldn't start its updater: {exception.Message}");
            }

            _logger.Log($"[Updates] Updater started; quitting so it can install {update.version}. Its log: {LogPath}");
            Application.Quit();
            return Result<bool>.Ok(true);
        }

        public string TakeLastInstallFailure()
        {
            string contents;
            try
            {
                if (!File.Exists(ResultPath)) return null;
                contents = File.ReadAllText(ResultPath).Trim();
                File.Delete(ResultPath);
            }
            catch (Exception exception)
            {
                _logger.LogWarning($"[Updates] Couldn't read the last update's result: {exception.Message}");
                return null;
            }

            if (contents.StartsWith("failed:", StringComparison.Ordinal))
            {
                var reason = contents.Substring("failed:".Length).Trim();
                return $"The last update didn't install. {reason}";
            }

            // A claim of success isn't enough on its own: judge the version the app actually
            // reports against what the result says it installed.
            if (contents.StartsWith("ok ", StringComparison.Ordinal))
            {
                var installed = contents.Substring("ok ".Length).Trim();
                if (AppVersion.IsNewer(installed, _currentVersion))
                    return $"Version {installed} was installed, but this copy still reports {_currentVersion}. The release's package may be labelled with the wrong version.";
            }

            return null;
        }

        async Task<Result<bool>> DownloadAsync(string url, string path, long expectedSize, Action<float> onProgress)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                return Result<bool>.Fail("The update's download address isn't valid.");

            using var request = new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET);
            // Streams to disk as bytes arrive, so the installer never holds the whole build in memory.
            request.downloadHandler = new DownloadHandlerFile(path) { removeFileOnAbort = true };

            var operation = request.SendWebRequest();
            var sinceLastByte = Stopwatch.StartNew();
            ulong lastBytes = 0;
            float lastReported = -1f;

            while (!operation.isDone)
            {
                if (request.downloadedBytes != lastBytes)
                {
                    lastBytes = request.downloadedBytes;
                    sinceLastByte.Restart();
                }
                else if (sinceLastByte.Elapsed > StallTimeout)
                {
                    request.Abort();
                    return Result<bool>.Fail("The download stopped making progress. Check your connection and try again.");
                }

                var progress = expectedSize > 0
                    ? Mathf.Clamp01((float)request.downloadedBytes / expectedSize)
                    : request.downloadProgress;
                if (progress - lastReported >= 0.01f)
                {
                    lastReported = progress;
                    onProgress?.Invoke(progress);
                }

                await Task.Yield();
            }

            if (request.result != UnityWebRequest.Result.Success)
            {
                _logger.LogWarning($"[Updates] Download failed: HTTP {request.responseCode} {request.error}");
                return Result<bool>.Fail($"The download failed ({request.error}). Try again later.");
            }

            // Catches a truncated download that the server didn't flag as a failure.
            if (expectedSize > 0 && new FileInfo(path).Length != expectedSize)
                return Result<bool>.Fail("The download didn't finish. Try again.");

            return Result<bool>.Ok(true);
        }

        /// <summary>Returns null when the package is genuine, otherwise why it was rejected.</summary>
        static string Verify(string packagePath, AppReleaseDto release, string platform, string publicKey)
        {
            // Computed over what's actually on disk, never over a number the server pasted in.
            string hash;
            using (var stream = File.OpenRead(packagePath))
            using (var sha = System.Security.Cryptography.SHA256.Create())
                hash = ToHex(sha.ComputeHash(stream));

            if (!string.Equals(hash, release.sha256, StringComparison.OrdinalIgnoreCase))
                return "The download was damaged on the way. Try again.";

            // The statement is rebuilt here from what *this* build is, never from what the release
            // says about itself.
            var statement = ReleaseSignature.Statement(platform, release.version, hash);
            try
            {
                if (!ReleaseSignature.Verify(publicKey, statement, release.signature))
                    return "The update isn't signed by VelvoVo, so ZenneLor won't install it.";
            }
            catch (FormatException exception)
            {
                return $"This build's update-signing key can't be read ({exception.Message}).";
            }

            return null;
        }

        async Task<Result<bool>> UnpackAsync(string packagePath, string payloadPath, string directory)
        {
            if (_platform == AppPlatform.MacOS)
                // ditto, not System.IO.Compression: macOS releases carry executable bits and the
                // signed .app bundle as symlinks, and rebuilding those from a flat .zip is fiddly to
                // get right. ditto is what macOS itself uses to ship .apps around.
                return await Task.Run(() => DittoExtract(directory));

            await Task.Run(() => ExtractZip(packagePath, payloadPath));
            return Result<bool>.Ok(true);
        }

        static Result<bool> DittoExtract(string directory)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "/usr/bin/ditto",
                Arguments = $"-x -k {PackageFileName} {PayloadFolderName}",
                WorkingDirectory = directory,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var process = Process.Start(startInfo);
            if (process == null) return Result<bool>.Fail("ZenneLor couldn't unpack the update.");
            process.WaitForExit();
            return process.ExitCode == 0
                ? Result<bool>.Ok(true)
                : Result<bool>.Fail($"ZenneLor couldn't unpack the update (ditto exited with {process.ExitCode}).");
        }

        static void ExtractZip(string zipPath, string destination)
        {
            var fullDestination = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
            using var archive = ZipFile.OpenRead(zipPath);
            foreach (var entry in archive.Entries)
            {
                var target = Path.GetFullPath(Path.Combine(fullDestination, entry.FullName));
                // A package can't be allowed to write outside the folder it's unpacking into.
                if (!target.StartsWith(fullDestination, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"The package holds a path outside itself: {entry.FullName}");

                if (entry.FullName.EndsWith("/", StringComparison.Ordinal) ||
                    entry.FullName.EndsWith("\\", StringComparison.Ordinal))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target, overwrite: true);
            }
        }

        /// <summary>
        /// Release packages put the Windows build's contents at the zip root, but a macOS package
        /// holds the .app, and a packaging mistake can put either kind of payload one folder down.
        /// Finds the folder that is the app, whichever shape the package came in.
        /// </summary>
        static string FindPayloadRoot(string payloadPath)
        {
            if (!Directory.Exists(payloadPath)) return payloadPath;

            var folders = Directory.GetDirectories(payloadPath)
                .Where(folder => Path.GetFileName(folder) != "__MACOSX")
                .ToArray();

            // Only a lone wrapper folder that isn't itself the .app is stepped into.
            if (folders.Length != 1 || Directory.GetFiles(payloadPath).Length != 0 ||
                folders[0].EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                return payloadPath;

            return folders[0];
        }

        /// <summary>The release has to be the same ZenneLor, not anything the zip happens to hold.</summary>
        string CheckIsThisApp(string payloadRoot)
        {
            if (_platform == AppPlatform.MacOS)
            {
                return Directory.Exists(Path.Combine(payloadRoot, _appBundleName, "Contents", "MacOS"))
                    ? null
                    : $"The update doesn't contain {_appBundleName}, so ZenneLor won't install it.";
            }

            // A ZenneLor build is its .exe and a data folder named after it.
            var looksRight = File.Exists(Path.Combine(payloadRoot, _exeName)) &&
                             Directory.Exists(Path.Combine(payloadRoot, _dataFolderName));
            return looksRight
                ? null
                : $"The update doesn't contain {_exeName}, so ZenneLor won't install it.";
        }

        Result<bool> StartWindowsHelper(string directory, string payloadRoot, string version)
        {
            var helperPath = Path.Combine(directory, WindowsHelperName);
            File.Copy(Path.Combine(_helperSource, WindowsHelperName), helperPath, overwrite: true);

            // Only ask for administrator rights when the install folder needs them; a folder the
            // player owns is replaced without a prompt.
            var needsAdmin = !CanWriteTo(_installDirectory);

            var planPath = Path.Combine(directory, "plan.json");
            File.WriteAllText(planPath, JsonConvert.SerializeObject(new
            {
                parentPid = Process.GetCurrentProcess().Id,
                installDir = _installDirectory,
                payloadRoot,
                exeName = _exeName,
                version,
                stagingDir = directory,
                resultPath = ResultPath,
                logPath = LogPath,
                elevated = needsAdmin,
            }), new UTF8Encoding(false));

            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
                Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{helperPath}\" -PlanPath \"{planPath}\"",
                WorkingDirectory = directory,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            if (needsAdmin) startInfo.Verb = "runas";

            try
            {
                using var process = Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
            {
                return Result<bool>.Fail($"Windows needs your permission to update ZenneLor in {_installDirectory}. Press Update again and choose Yes.");
            }

            return Result<bool>.Ok(true);
        }

        Result<bool> StartMacHelper(string directory, string payloadRoot, string version)
        {
            // No administrator path on macOS: a .app sits in /Applications or in ~/Applications, and
            // when it isn't writable there's nothing the updater could do about it anyway.
            File.Copy(Path.Combine(_helperSource, MacHelperName), Path.Combine(directory, MacHelperName), overwrite: true);

            // A sourced file rather than command-line arguments.
            var script = new StringBuilder()
                .Append("parent_pid=").Append(Process.GetCurrentProcess().Id).Append('\n')
                .Append("app_path=").Append(ShellQuote(_appBundle)).Append('\n')
                .Append("payload_app=").Append(ShellQuote(Path.Combine(payloadRoot, _appBundleName))).Append('\n')
                .Append("version=").Append(ShellQuote(version)).Append('\n')
                .Append("staging_dir=").Append(ShellQuote(directory)).Append('\n')
                .Append("result_path=").Append(ShellQuote(ResultPath)).Append('\n')
                .Append("log_path=").Append(ShellQuote(LogPath)).Append('\n');
            var planPath = Path.Combine(directory, "plan.sh");
            File.WriteAllText(planPath, script.ToString(), new UTF8Encoding(false));

            var startInfo = new ProcessStartInfo
            {
                // nohup so the helper outlives the ZenneLor process that launched it.
                FileName = "/usr/bin/nohup",
                Arguments = $"/bin/bash {MacHelperName} plan.sh",
                WorkingDirectory = directory,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var process = Process.Start(startInfo);
            return Result<bool>.Ok(true);
        }

        /// <summary>
        /// Whether this process can write into a folder. Creating and deleting a real file is one
        /// answer read off the actual permissions rather than the labels on them.
        /// </summary>
        static bool CanWriteTo(string directory)
        {
            var probe = Path.Combine(directory, $".zennelor-write-test-{Guid.NewGuid():N}");
            try
            {
                using (File.Create(probe, 1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        static bool IsInside(string path, string root)
        {
            var normalisedRoot = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return path.StartsWith(normalisedRoot, StringComparison.OrdinalIgnoreCase);
        }

        static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }

        /// <summary>
        /// Single quotes with the standard splice for a quote inside one: the path can't escape
        /// into shell syntax whatever it contains. It lands in a sourced file, so there's no
        /// command line for a path to end.
        /// </summary>
        static string ShellQuote(string value)
            => "'" + value.Replace("'", "'\\''") + "'";

        static string StripSuffix(string value, string suffix)
            => value.EndsWith(suffix, StringComparison.Ordinal) ? value.Substring(0, value.Length - suffix.Length) : value;

        static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var value in bytes) sb.Append(value.ToString("x2"));
            return sb.ToString();
        }
    }
}
