// Stand-in for Unity's UnityEngine.Experimental.Rendering.GraphicsFormat and GraphicsFormatUtility (Unity is not on this machine).
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8_SRGB = 1,
        R8G8B8_SRGB = 3,
        R8G8B8A8_SRGB = 4,
        R8_UNorm = 5,
        R8G8B8_UNorm = 7,
        R8G8B8A8_UNorm = 8
    }

    public static class GraphicsFormatUtility
    {
        public static bool HasAlphaChannel(GraphicsFormat format) =>
            format == GraphicsFormat.R8G8B8A8_SRGB || format == GraphicsFormat.R8G8B8A8_UNorm;

        /// <summary>
        /// This is internal here, while Unity's GraphicsFormatUtility.IsSRGBFormat is public.
        /// </summary>
        internal static bool IsSRGBFormat(GraphicsFormat format) =>
            format == GraphicsFormat.R8_SRGB || format == GraphicsFormat.R8G8B8_SRGB || format == GraphicsFormat.R8G8B8A8_SRGB;

        internal static int BytesPerPixel(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R8_SRGB:
                case GraphicsFormat.R8_UNorm:
                    return 1;
                case GraphicsFormat.R8G8B8_SRGB:
                case GraphicsFormat.R8G8B8_UNorm:
                    return 3;
                default:
                    return 4;
            }
        }
    }
}
