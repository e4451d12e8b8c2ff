/*
 * Contract for landmark processors: a root processor, its transform, annotation layer and screen
 * rectangle.
 */
using UnityEngine;

namespace VelvoVo.ZenneLor.AR
{
  public interface ILandmarkProcessing
  {
    ILandmarkProcessing root { get; }
    Transform transform { get; }
    RectTransform GetAnnotationLayer();
    Rect GetScreenRect();
  }
}
