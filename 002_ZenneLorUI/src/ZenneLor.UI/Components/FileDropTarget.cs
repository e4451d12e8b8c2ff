using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    // Decides whether a file dropped at a given cursor position lands on a given element, so one window-wide drop can be routed to the right target or refused.
    public static class FileDropTarget
    {
        // Drops that land just outside an element still count.
        public const float DefaultSlackPixels = 8f;

        // True when the point, given as fractions of the panel's width and height, falls within the target's world bounds grown by the slack. A target that is not in a panel or is itself display:none never hits.
        public static bool Hits(VisualElement target, float fractionX, float fractionY, float slack = DefaultSlackPixels)
        {
            if (target?.panel == null)
            {
                return false;
            }

            if (target.resolvedStyle.display == DisplayStyle.None)
            {
                return false;
            }

            var panelBounds = target.panel.visualTree.worldBound;
            if (panelBounds.width <= 0 || panelBounds.height <= 0)
            {
                return false;
            }

            var cursor = new Vector2(
                panelBounds.x + fractionX * panelBounds.width,
                panelBounds.y + fractionY * panelBounds.height);
            return WithinSlack(target.worldBound, cursor, slack);
        }

        private static bool WithinSlack(Rect bounds, Vector2 point, float slack)
        {
            return point.x >= bounds.xMin - slack
                   && point.x <= bounds.xMax + slack
                   && point.y >= bounds.yMin - slack
                   && point.y <= bounds.yMax + slack;
        }
    }
}
