using VelvoVo.ZenneLor.Core.Localization;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// The faint dot marking something as equipped, with the helpers that
    /// build the tooltip text reporting how many the dot stands for.
    /// </summary>
    public static class EquippedDot
    {
        private const string VisibleClass = "equipped-dot--visible";

        /// <summary>Creates the dot inside a host element.</summary>
        public static VisualElement AddTo(VisualElement host)
        {
            VisualElement dot = new VisualElement { pickingMode = PickingMode.Ignore };
            dot.AddToClassList("equipped-dot");
            host.Add(dot);
            return dot;
        }

        /// <summary>Null-safe on the dot.</summary>
        public static void SetShown(VisualElement dot, bool shown)
        {
            dot?.EnableInClassList(VisibleClass, shown);
        }

        /// <summary>Appends the equipped count to a label, singular for one;
        /// a count of zero or less leaves the label as it is.</summary>
        public static string WithItemCount(LanguageStore languageStore, string label, int count)
        {
            if (count <= 0)
            {
                return label;
            }

            return count == 1
                ? languageStore.Translate("{0} ({1} item equipped)", label, count)
                : languageStore.Translate("{0} ({1} items equipped)", label, count);
        }

        /// <summary>PostFX's counterpart of WithItemCount — the count is how
        /// many effects are active.</summary>
        public static string WithEffectCount(LanguageStore languageStore, string label, int count)
        {
            if (count <= 0)
            {
                return label;
            }

            return count == 1
                ? languageStore.Translate("{0} ({1} effect active)", label, count)
                : languageStore.Translate("{0} ({1} effects active)", label, count);
        }
    }
}
