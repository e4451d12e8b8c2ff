namespace VelvoVo.ZenneLor.Contracts.Files;

/// <summary>
/// Selecting a project asset in the editor the app is built from - moving its
/// folder into view and taking the asset itself, so its contents show up in
/// the inspector too. Nothing when there is no editor to select in: a built
/// app has no project to show.
/// </summary>
public interface IEditorAssetSelection
{
    /// <summary>Whether a folder is one the editor would take a selection from.</summary>
    bool CanSelectIn(string folder);

    bool Select(string path);
}
