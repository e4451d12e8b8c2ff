/*
 * Gives annotation code a root processor, its drawing layer, its screen rectangle and its
 * Transform.
 */
using UnityEngine;

namespace VelvoVo.ZenneLor.AR
{
    public interface ILandmarkProcessing
    {
        ILandmarkProcessing root { get; }

        RectTransform GetAnnotationLayer();

        Rect GetScreenRect();

        Transform transform { get; }
    }
}
