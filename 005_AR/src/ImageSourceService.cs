/*
 * Holds the three image sources given at construction and tracks which one is current. Switch maps
 * a source type to one of them and, when that differs from the current source, stops the old one
 * before making the new one current.
 */
using Mediapipe.Unity;

namespace VelvoVo.ZenneLor.AR
{
    // The session's three image sources and the one frames are read from.
    public sealed class ImageSourceService
    {
        private readonly ImageSource _webCamSource;
        private readonly ImageSource _staticImageSource;
        private readonly ImageSource _videoSource;

        public ImageSourceService(ImageSource webCamSource, ImageSource staticImageSource, ImageSource videoSource)
        {
            _webCamSource = webCamSource;
            _staticImageSource = staticImageSource;
            _videoSource = videoSource;
        }

        public ImageSource CurrentSource { get; private set; }

        // The source switched away from is stopped.
        public void Switch(ImageSourceType type)
        {
            // A type outside the three listed values maps to the current source, so the check
            // below finds no change and nothing is stopped or replaced.
            ImageSource next = type switch
            {
                ImageSourceType.WebCamera => _webCamSource,
                ImageSourceType.Image => _staticImageSource,
                ImageSourceType.Video => _videoSource,
                _ => CurrentSource
            };
            if (next != CurrentSource)
            {
                CurrentSource?.Stop();
                CurrentSource = next;
            }
        }
    }
}
