using System.Collections.Generic;
using UnityEngine;
using VelvoVo.ZenneLor.Contracts.AR;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Models
{
    /// <summary>
    /// Drives the imported model's own blendshapes from the live face tracker, so an animated
    /// model moves under your face.
    /// </summary>
    /// <remarks>
    /// LateUpdate so it overrides whatever the animator wrote last this frame.
    /// </remarks>
    internal sealed class FaceShapesDriver : MonoBehaviour
    {
        private IBlendshapeProvider _face;
        // Every control this driver was given.
        private readonly List<(SkinnedMeshRenderer renderer, int index, string faceShape)> _shapes
            = new List<(SkinnedMeshRenderer, int, string)>();

        public void Initialize(IBlendshapeProvider face) => _face = face;

        public void Add(SkinnedMeshRenderer renderer, int index, string faceShape)
            => _shapes.Add((renderer, index, faceShape));

        private void LateUpdate()
        {
            IReadOnlyDictionary<string, float> shapes = _face?.CurrentBlendshapes;
            if (shapes == null)
            {
                return;
            }

            foreach ((SkinnedMeshRenderer renderer, int index, string faceShape) in _shapes)
            {
                if (shapes.TryGetValue(faceShape, out float weight))
                {
                    renderer.SetBlendShapeWeight(index, weight);
                }
            }
        }
    }
}
