/*
 * Matches the mesh's blendshape names against the provider's keys once in Initialize, caching
 * which mesh indices have a matching name. Each frame, Update then copies the provider's current
 * weight for each cached name onto that mesh index. Update does nothing until Initialize has
 * stored a provider.
 */
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.AR;
using UnityEngine;

namespace VelvoVo.ZenneLor.AR
{
    // Drives a skinned mesh's blendshapes from an IBlendshapeProvider.
    public sealed class FaceBlendshapeController : MonoBehaviour
    {
        private UnityEngine.SkinnedMeshRenderer _skinnedMeshRenderer;
        private Mesh _skinnedMesh;
        private int _blendShapeCount;
        /// <summary>
        /// Mesh blendshape index to the provider key that feeds it, filled only in Initialize.
        /// </summary>
        private Dictionary<int, string> _blendShapeIndex = new Dictionary<int, string>();
        private IBlendshapeProvider _blendshapeProvider;

        public void Initialize(IBlendshapeProvider blendshapeProvider)
        {
            _blendshapeProvider = blendshapeProvider;

            // Expects a SkinnedMeshRenderer on the same GameObject.
            _skinnedMeshRenderer = GetComponent<UnityEngine.SkinnedMeshRenderer>();
            _skinnedMesh = _skinnedMeshRenderer.sharedMesh;
            _blendShapeCount = _skinnedMesh.blendShapeCount;

            IReadOnlyDictionary<string, float> blendshapes = _blendshapeProvider.CurrentBlendshapes;
            for (int i = 0; i < _blendShapeCount; i++)
            {
                string unityBlendshapeName = _skinnedMesh.GetBlendShapeName(i);
                // Mesh shapes whose name has no provider key are never cached, so their weights
                // are never written.
                if (blendshapes.ContainsKey(unityBlendshapeName))
                {
                    _blendShapeIndex.Add(i, unityBlendshapeName);
                }
            }
        }

        private void Update()
        {
            if (_blendshapeProvider == null)
            {
                return;
            }

            // Fetched again every frame, so each weight written is the provider's current value.
            IReadOnlyDictionary<string, float> blendshapes = _blendshapeProvider.CurrentBlendshapes;
            foreach (KeyValuePair<int, string> pair in _blendShapeIndex)
            {
                // Blendshape weight runs 0-100 in Unity, not 0-1.
                _skinnedMeshRenderer.SetBlendShapeWeight(pair.Key, blendshapes[pair.Value]);
            }
        }
    }
}
