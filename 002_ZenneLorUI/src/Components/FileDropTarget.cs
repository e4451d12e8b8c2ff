using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// Whether a file dropped on the player lands on a UI target.
    /// </summary>
    public static class FileDropTarget
    {
        /// <summary>
        /// How far off a target the drop may fall and still land, so an edge
        /// someone is aiming at doesn't miss.
        /// </summary>
        public const float DefaultSlackPixels = 8f;

        /// <summary>
        /// Whether a point on the panel hits a target, with slack around it.
        /// The point is given as a fraction of the panel's size rather than
        /// in pixels.
        /// </summary>
        public static bool Hits(VisualElement target, float fractionX, float fractionY, float slack = DefaultSlackPixels)
        {
            if (target?.panel == null)
            {
                return false;
            }

            // A hidden target still has a worldBound, so visibility is asked
            // separately.
            if (target.resolvedStyle.display == DisplayStyle.None)
            {
                return false;
            }

            Rect tree = target.panel.visualTree.worldBound;
            if (tree.width <= 0f || tree.height <= 0f)
            {
                return false;
            }

            var point = new Vector2(tree.x + (fractionX * tree.width), tree.y + (fractionY * tree.height));
            Rect bounds = target.worldBound;
            return point.x >= bounds.xMin - slack && point.x <= bounds.xMax + slack
                && point.y >= bounds.yMin - slack && point.y <= bounds.yMax + slack;
        }
    }
}
