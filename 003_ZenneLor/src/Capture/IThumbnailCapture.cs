using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.Contracts.Capture
{
    /// <summary>
    /// Captures the current AR view as a PNG. What's visible depends on
    /// <paramref name="scope"/> (see SlotAspect) -- "Person" reproduces the
    /// framed-portrait look.
    /// </summary>
    public interface IThumbnailCapture
    {
        byte[] CapturePng(int width = 512, int height = 512, SlotAspect scope = SlotAspect.All);
    }
}
