using System;
using System.Linq;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>Observable state of the working folder: its path, whether it is
/// the default, whether it exists, the error from creating it, and whether
/// a new one is being chosen.
/// </summary>
public sealed class WorkingFolderStore
{
    public event Action Changed;

    public string Path { get; private set; }

    public bool IsDefault { get; private set; }

    public bool Exists { get; private set; }

    public string CreateError { get; private set; }

    public bool IsChoosing { get; private set; }

    internal void Loaded(string path, bool isDefault, bool exists, string createError)
    {
        Path = path;
        IsDefault = isDefault;
        Exists = exists;
        CreateError = createError;
        Changed?.Invoke();
    }

    internal void BeginChoosing()
    {
        IsChoosing = true;
        Changed?.Invoke();
    }

    internal void ChoosingEnded()
    {
        IsChoosing = false;
        Changed?.Invoke();
    }
}
