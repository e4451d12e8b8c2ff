namespace VelvoVo.ZenneLor.Contracts.AR
{
    /// <summary>
    /// An input camera as the AR session sees it: its device name and its
    /// position in the device list.
    /// </summary>
    public sealed class CameraDeviceDto
    {
        public string Name { get; init; }
        public int Index { get; init; }
    }
}
