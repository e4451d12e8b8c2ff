/*
 * Renders a PNG snapshot, 512 by 512 covering all slot aspects by default.
 */
using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.Contracts.Capture;

public interface IThumbnailCapture {
    byte[] CapturePng(int width = 512, int height = 512, SlotAspect scope = SlotAspect.All);
}
