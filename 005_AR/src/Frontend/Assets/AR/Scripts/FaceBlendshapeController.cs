/*
 * Copies facial expression weights from an IBlendshapeProvider onto the SkinnedMeshRenderer on the
 * same GameObject. Initialize must run first: it caches the renderer and shared mesh, then maps
 * each mesh blend shape slot to its name, keeping only names the provider reports at that moment.
 * Each frame, Update writes the provider's current value for every mapped name into its slot;
 * before Initialize it returns at once.
 */
using System.Collections.Generic;
using UnityEngine;
using VelvoVo.ZenneLor.Contracts.AR;

namespace VelvoVo.ZenneLor.AR
{
    public sealed class FaceBlendshapeController : MonoBehaviour
    {
        private SkinnedMeshRenderer _skinnedMeshRenderer;
        private Mesh _skinnedMesh;
        private int _blendShapeCount;

        private Dictionary<int, string> _blendShapeIndex = new();

        private IBlendshapeProvider _blendshapeProvider;

        public void Initialize(IBlendshapeProvider blendshapeProvider)
        {
            _blendshapeProvider = blendshapeProvider;
            _skinnedMeshRenderer = GetComponent<SkinnedMeshRenderer>();
            _skinnedMesh = _skinnedMeshRenderer.sharedMesh;
            _blendShapeCount = _skinnedMesh.blendShapeCount;

            IReadOnlyDictionary<string, float> availableBlendshapes = _blendshapeProvider.CurrentBlendshapes;
            for (int i = 0; i < _blendShapeCount; i++)
            {
                string blendShapeName = _skinnedMesh.GetBlendShapeName(i);
                if (availableBlendshapes.ContainsKey(blendShapeName))
                {
                    _blendShapeIndex.Add(i, blendShapeName);
                }
            }
        }

        void Update()
        {
            if (_blendshapeProvider == null)
            {
                return;
            }

            IReadOnlyDictionary<string, float> latestBlendshapes = _blendshapeProvider.CurrentBlendshapes;
            foreach (KeyValuePair<int, string> p in _blendShapeIndex)
            {
                // Every mapped name must still be a key in the latest map, or the dictionary
                // indexer throws KeyNotFoundException.
                _skinnedMeshRenderer.SetBlendShapeWeight(p.Key, latestBlendshapes[p.Value]);
            }
        }
    }
}
