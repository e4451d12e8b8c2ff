using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    // The small dot that marks a feature bar tab, or its logo, as holding something equipped, and the tooltip sentences that go with it.
    public static class EquippedDot
    {
        private const string VisibleClass = "equipped-dot--visible";

        // Adds a dot that ignores the pointer to the host and returns it.
        public static VisualElement AddTo(VisualElement host)
        {
            var dot = new VisualElement { pickingMode = PickingMode.Ignore };
            dot.AddToClassList("equipped-dot");
            host.Add(dot);
            return dot;
        }

        public static void SetShown(VisualElement dot, bool shown)
        {
            dot?.EnableInClassList(VisibleClass, shown);
        }

        public static string WithItemCount(string label, int count)
        {
            return WithCount(label, count, "item equipped", "items equipped");
        }

        public static string WithEffectCount(string label, int count)
        {
            return WithCount(label, count, "effect active", "effects active");
        }

        private static string WithCount(string label, int count, string singular, string plural)
        {
            return count > 0 ? $"{label} ({count} {(count == 1 ? singular : plural)})" : label;
        }
    }
}
