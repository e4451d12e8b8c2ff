using VelvoVo.ZenneLor.UI.Navigation;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.App.Bootstrap
{
    /// <summary>
    /// One screen template registration entry: the screen identifier and the
    /// template that the composition root hands to the corresponding screen module.
    /// </summary>
    [System.Serializable]
    public struct ScreenEntry
    {
        /// <summary>The screen this template belongs to.</summary>
        public ScreenId Id;
        /// <summary>The UI Document template backing the screen.</summary>
        public VisualTreeAsset Template;
    }
}
