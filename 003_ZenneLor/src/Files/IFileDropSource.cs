namespace VelvoVo.ZenneLor.Contracts.Files;

/// <summary>
/// Files and folders dropped onto the window, waiting for the screen they were
/// dropped on to take them - which may not be the one showing when they land,
/// or one shown at all yet. Only a desktop window is offered a drop, so only
/// there do these ever come out.
/// </summary>
public interface IFileDropSource
{
    bool IsSupported { get; }

    /// <summary>A drop that has not been taken yet, if any has come in since the last take.</summary>
    bool TryDequeueDrop(out FileDropDto drop);

    /// <summary>Throws away drops that were never taken, so a stale one does not answer the next ask.</summary>
    void Clear();
}
