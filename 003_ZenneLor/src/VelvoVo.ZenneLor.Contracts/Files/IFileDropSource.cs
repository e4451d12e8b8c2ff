namespace VelvoVo.ZenneLor.Contracts.Files
{
    /// <summary>
    /// Where dropped files arrive. TryDequeueDrop hands queued drops over to
    /// the caller; IsSupported tells whether the host supports file drop.
    /// </summary>
    public interface IFileDropSource
    {
        bool IsSupported { get; }
        bool TryDequeueDrop(out FileDropDto drop);
        void Clear();
    }
}
