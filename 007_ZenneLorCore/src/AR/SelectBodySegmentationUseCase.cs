/*
 * Turns one integer level into a body segmentation configuration, stores it in preferences and
 * applies it to the AR session controller. Level 0 selects MediaPipe, and each higher level
 * selects Modnet with a larger input short side. Every entry point clamps the level first, so
 * out-of-range values still give a valid configuration.
 */
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.AR
{
    public sealed class SelectBodySegmentationUseCase
    {
        /// <summary>
        /// Indexed by level minus one, so level 1 gets 128 and level 6 gets 288.
        /// </summary>
        private static readonly int[] ModnetInputShortSides = { 128, 160, 192, 224, 256, 288 };

        /// <summary>The speed end: no body segmentation, nothing to refine.</summary>
        public const int MaxSpeedLevel = 0;

        public const int DefaultLevel = 3;

        private readonly IArSessionController _controller;
        private readonly IBodySegmentationPreferences _preferences;
        private readonly ILogger _logger;

        public SelectBodySegmentationUseCase(
            IArSessionController controller,
            IBodySegmentationPreferences preferences,
            ILogger logger)
        {
            _controller = controller;
            _preferences = preferences;
            _logger = logger;
        }

        /// <summary>
        /// Seven levels: level 0 plus one per Modnet size.
        /// </summary>
        public static int LevelCount => ModnetInputShortSides.Length + 1;

        /// <summary>
        /// With nothing stored, this gives level 3, which maps to Modnet at 192.
        /// </summary>
        public int SavedLevel => Clamp(_preferences.GetBodySegmentationLevel() ?? DefaultLevel);

        public void ApplySaved()
        {
            _controller.SelectBodySegmentation(ForLevel(SavedLevel));
        }

        public void Save(int level)
        {
            var clamped = Clamp(level);
            var config = ForLevel(clamped);

            // The clamped value is stored, so SavedLevel later matches what was applied.
            _preferences.SetBodySegmentationLevel(clamped);
            _controller.SelectBodySegmentation(config);
            _logger.Log($"Body segmentation saved: level {clamped}, {config.Model} {config.ModnetInputShortSide}");
        }

        public static BodySegmentationDto ForLevel(int level)
        {
            var clamped = Clamp(level);
            if (clamped == MaxSpeedLevel)
            {
                return new BodySegmentationDto { Model = BodySegmentationModelDto.MediaPipe };
            }

            return new BodySegmentationDto
            {
                Model = BodySegmentationModelDto.Modnet,
                ModnetInputShortSide = ModnetInputShortSides[clamped - 1],
            };
        }

        private static int Clamp(int level)
        {
            if (level < MaxSpeedLevel)
            {
                return MaxSpeedLevel;
            }

            // Values past the top snap to the highest level, so 9 becomes 6.
            return level >= LevelCount ? LevelCount - 1 : level;
        }
    }
}
