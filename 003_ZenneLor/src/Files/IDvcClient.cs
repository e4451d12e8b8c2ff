using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Files;

/// <summary>
/// Drives the asset repository's DVC command line - the thing that
/// holds the shared items and asset bundles.
/// </summary>
public interface IDvcClient
{
    /// <summary>The program to run: the stored one if it still works, else the bundled one.</summary>
    string FindProgram(string preferred);

    Task<Result<string>> VersionAsync(string program);

    Task<Result<bool>> PullAsync(
        string program,
        string repository,
        IReadOnlyList<string> targets,
        Action<string>? onOutput,
        CancellationToken cancellationToken);

    Task<Result<IReadOnlyList<string>>> RunAsync(
        string program,
        string repository,
        IReadOnlyList<string> arguments,
        Action<string>? onOutput,
        CancellationToken cancellationToken);
}
