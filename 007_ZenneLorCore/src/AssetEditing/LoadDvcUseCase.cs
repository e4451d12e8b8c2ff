using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Settings;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// Loads whether DVC is installed, so the sections share it rather than each finding out
/// for themselves.
/// </summary>
public sealed class LoadDvcUseCase
{
    private readonly IDvcClient _dvcClient;
    private readonly IAssetFolderPreferences _preferences;
    private readonly DvcStore _store;

    public LoadDvcUseCase(IDvcClient dvcClient, IAssetFolderPreferences preferences, DvcStore store)
    {
        this._dvcClient = dvcClient;
        this._preferences = preferences;
        this._store = store;
    }

    public void Execute() => this._store.Loaded(this._dvcClient.FindProgram(this._preferences.GetDvcProgram()));
}
