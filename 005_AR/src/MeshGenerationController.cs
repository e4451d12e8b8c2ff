using UnityEngine;

namespace VelvoVo.ZenneLor.AR
{
    // Base of the face, pose and body controllers: the mesh each one drives from MediaPipe's results, its renderer's
    // material, and the camera image the results were found on.
    public abstract class MeshGenerationController<T> : MonoBehaviour where T : LandmarkProcessing
    {
        [SerializeField] protected T annotation;
        [SerializeField] protected MeshFilter targetMesh;
        [SerializeField] protected MeshRenderer _mesh;

        // The renderer's own copy of its material, taken in Start.
        protected Material _meshMat;
        protected int[] _triangles;

        // Timestamp of the newest result taken in; written under the subclass's lock.
        protected long _lastResult;
        protected bool isStale;

        private bool _isMirrored;

        public Vector2Int imageSize { get; set; }

        public bool isMirrored
        {
            get => _isMirrored;
            set
            {
                _isMirrored = value;
                if (annotation != null)
                {
                    annotation.isMirrored = value;
                }
            }
        }

        protected virtual void Start()
        {
            if (_mesh != null)
            {
                _meshMat = _mesh.material;
            }
            if (annotation != null)
            {
                annotation.isMirrored = _isMirrored;
            }
        }

        protected virtual void OnDestroy()
        {
            if (_meshMat != null)
            {
                Destroy(_meshMat);
            }
        }

        // A new target counts as a change unless both are null.
        protected static bool IsTargetChanged<TValue>(TValue newTarget, TValue currentTarget) =>
            newTarget != null || currentTarget != null;

        // Applies the current target at once.
        protected abstract void SyncNow();
    }
}
