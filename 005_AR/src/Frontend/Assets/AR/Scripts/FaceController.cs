/*
 * Drives a face mesh, a head transform, a face anchor and a blendshape dictionary from MediaPipe
 * face landmark results. Results arrive through either DrawLater overload. Under
 * _currentTargetLock each one stores mirrored vertices, the raw landmarks and a timestamp in
 * _lastResult. The FaceLandmarkerResult path also keeps the transformation matrix and blendshapes
 * in _currentTarget, while the NormalizedLandmarks path stages blendshapes and sets
 * _isHolisticSource. SyncResults then applies the newest stored result to the mesh, head pose,
 * anchor and blendshapes, and publishes the face texture, blend texture and skin sample points as
 * global shader properties for renderers that hold no reference to this component.
 */
using System;
using System.Collections.Generic;
using Mediapipe.Tasks.Components.Containers;
using Mediapipe.Tasks.Vision.FaceLandmarker;
using UnityEngine;
using VelvoVo.ZenneLor.Contracts.AR;

namespace VelvoVo.ZenneLor.AR
{
    [DisallowMultipleComponent]
    public sealed class FaceController : MeshGenerationController<FaceLandmarkListMeshGeneration>, IBlendshapeProvider, IFaceAnchorProvider
    {
        [SerializeField] private Transform _headTransform;
        [Tooltip("SkinToneFace CustomRenderTexture (Assets/AR/Materials/SkinToneFace.asset). Published " +
                 "globally as _SkinToneLookup so equipped prosthetic materials — built in a separate " +
                 "project's AssetBundles — can read the live face tone without a per-material reference.")]
        [SerializeField] private CustomRenderTexture _skinToneFace;
        [Tooltip("Flip if the head model faces away from the camera.")]
        [SerializeField] private bool _invertHeadForward;

        [Header("Holistic Head Pose")]
        [Tooltip("Used only by the Holistic pipeline, which provides no facial transformation matrix.")]
        [SerializeField] private float _headPositionZ = 1200;
        [SerializeField] private float _headPositionScaleX = 1360;
        [SerializeField] private float _headPositionScaleY = 1236;

        private float _headScale = 1f;
        /// <summary>
        /// Multiplied into every head scale, so the head's local z axis is always flipped.
        /// </summary>
        private Vector3 _mirroringCorrection = new Vector3(1f, 1f, -1f);

        // Facial Transformation Matrix
        private Vector3 _pos = Vector3.zero;
        /// <summary>
        /// Written by PositionHead or PositionHeadFromLandmarks during a sync and exposed through
        /// HeadPosition and HeadRotation.
        /// </summary>
        private Quaternion _rot;

        // Face Anchor — normalized position of the nose-tip landmark.
        private float _faceCenterX = 0.5f;
        /// <summary>
        /// Both anchor values stay at the image centre until the first sync that has vertices.
        /// </summary>
        private float _faceCenterY = 0.5f;

        /// <summary>
        /// Deep copy of the last FaceLandmarkerResult; UpdateBlendshapes reads its faceBlendshapes
        /// on the non-holistic path.
        /// </summary>
        private FaceLandmarkerResult _currentTarget;

        /// <summary>
        /// _landmarks keeps MediaPipe's unmirrored coordinates for skin sampling, while
        /// _newVertices holds the mirrored positions used for the mesh, head pose and anchor.
        /// </summary>
        private List<NormalizedLandmark> _landmarks;
        private List<Vector3> _newVertices;

        private Dictionary<string, float> _blendshapes;

        /// <summary>
        /// Shared by both DrawLater paths and SyncResults, so a sync never mixes vertices,
        /// landmarks and timestamp from different results.
        /// </summary>
        private readonly object _currentTargetLock = new();

        public Vector3 HeadPosition => _pos;
        public Quaternion HeadRotation => _rot;
        /// <summary>
        /// Each new result replaces this list instead of editing it, so a caller holding the old
        /// reference keeps the previous frame's vertices.
        /// </summary>
        public List<Vector3> Vertices => _newVertices;
        public IReadOnlyDictionary<string, float> CurrentBlendshapes => _blendshapes;
        public bool HasFace => _hasFace;
        public float FaceCenterX => _faceCenterX;
        public float FaceCenterY => _faceCenterY;

        public event Action BlendshapesUpdated;
        public event Action FaceAnchorUpdated;

        private Matrix4x4 _transformMatrix;

        private bool _isHolisticSource;
        private bool _hasFace;
        /// <summary>
        /// Filled by the holistic DrawLater path and copied into _blendshapes only when SyncResults
        /// runs.
        /// </summary>
        private readonly Dictionary<string, float> _stagedBlendshapes = new();

        private static readonly int FaceTexId = Shader.PropertyToID("_FaceTex");
        private static readonly int FaceBlendTexId = Shader.PropertyToID("_FaceBlendTex");
        private static readonly int HasFaceBlendId = Shader.PropertyToID("_HasFaceBlend");
        private static readonly int SkinSampleUVsId = Shader.PropertyToID("_SkinSampleUVs");
        private static readonly int SkinSampleCountId = Shader.PropertyToID("_SkinSampleCount");
        private static readonly int SkinToneLookupId = Shader.PropertyToID("_SkinToneLookup");

        // Skin sample landmarks: forehead → cheeks → nose → chin.
        private static readonly int[] SkinSampleIndices =
        {
            10, 151, 9, 8, 107, 336, 66, 296, 50, 280,
            101, 330, 205, 425, 116, 345, 118, 347, 123, 352,
            36, 266, 117, 346, 4, 195, 5, 51, 281, 152,
            175, 199, 18, 83, 313
        };
        /// <summary>
        /// Reused every sync, so pushing skin samples allocates nothing per frame.
        /// </summary>
        private readonly Vector4[] _skinSampleBuffer = new Vector4[SkinSampleIndices.Length];

        private void Awake()
        {
            _triangles = new int[FaceLandmarkListMeshGeneration.TRIANGLES.Length];
            Array.Copy(FaceLandmarkListMeshGeneration.TRIANGLES, _triangles, FaceLandmarkListMeshGeneration.TRIANGLES.Length);
            // Copying FACEBLENDSHAPENAMES pre-populates every key, so a category missing from a
            // result keeps its last value instead of disappearing.
            _blendshapes = new Dictionary<string, float>(FaceLandmarkListMeshGeneration.FACEBLENDSHAPENAMES);
            targetMesh.mesh.triangles = _triangles;
            // Sizing the vertex array to the UV table first lets the uv assignment below match the
            // mesh's vertex count.
            targetMesh.mesh.vertices = new Vector3[FaceLandmarkListMeshGeneration.UV.Length];
            targetMesh.mesh.uv = FaceLandmarkListMeshGeneration.UV;

            // Published once, globally, so equipped prosthetic/accessory
            // materials — shader graphs compiled into separate AssetBundles,
            // where the graph-to-material reference database cannot resolve — can
            // reference _SkinToneLookup as a plain texture and keep auto-tinting
            // to the live face color. Sampled at the prosthetic's head UV.
            if (_skinToneFace != null)
            {
                Shader.SetGlobalTexture(SkinToneLookupId, _skinToneFace);
            }
            else
            {
                UnityEngine.Debug.LogWarning("[FaceController] _skinToneFace is not assigned — equipped prosthetics will not receive a live skin tone.");
            }
        }

        public void DrawNow(FaceLandmarkerResult target)
        {
            target.CloneTo(ref _currentTarget);
            SyncNow();
        }

        public void DrawLater(FaceLandmarkerResult target, long ts)
        {
            UpdateCurrentTarget(target, ts);
        }

        public void DrawLater(NormalizedLandmarks faceLandmarks, Classifications blendshapes, long ts)
        {
            // A result with fewer than 478 landmarks is dropped without touching any stored state
            // or the timestamp.
            if (faceLandmarks.landmarks == null || faceLandmarks.landmarks.Count < 478)
            {
                return;
            }

            lock (_currentTargetLock)
            {
                List<NormalizedLandmark> lm = faceLandmarks.landmarks;
                var verts = new List<Vector3>(478);
                for (int i = 0; i < 478; i++)
                {
                    var v = lm[i];
                    // Mirrors x and y. For example, a raw landmark (0.3, 0.4, z) becomes vertex
                    // (0.7, 0.6, z).
                    verts.Add(new Vector3(1f - v.x, 1f - v.y, v.z));
                }
                _newVertices = verts;
                // Takes a separate copy of the landmark list, so later changes to the caller's
                // list do not reach skin sampling.
                _landmarks = new List<NormalizedLandmark>(lm);

                StageBlendshapes(blendshapes);

                _isHolisticSource = true;
                // SyncResults applies this result only once a caller passes a timestamp older than
                // this value.
                _lastResult = ts;
            }
        }

        private void StageBlendshapes(Classifications blendshapes)
        {
            _stagedBlendshapes.Clear();
            if (blendshapes.categories == null)
            {
                return;
            }
            for (int i = 0; i < blendshapes.categories.Count; i++)
            {
                // Scores are scaled by 100, so a score of 0.42 is stored as 42. Duplicate category
                // names keep the later score.
                _stagedBlendshapes[blendshapes.categories[i].categoryName] = blendshapes.categories[i].score * 100f;
            }
        }

        /// <summary>
        /// Applies the stored result only when _lastResult is newer than ts, and returns the
        /// timestamp the caller should pass next time. Otherwise it returns ts unchanged and
        /// touches nothing.
        /// </summary>
        public long SyncResults(long ts, Dictionary<long, Texture2D> textures)
        {
            lock (_currentTargetLock)
            {
            if (_lastResult > ts)
            {
                // lastResult can be in textures for frame there wasn't any mask provided
                // "Detection triggered but no mask for it"
                Texture2D tex = null;
                // The texture is looked up by the result's timestamp. When none is present the
                // mesh still updates, but the material and global textures keep their previous
                // values.
                if (textures.ContainsKey(_lastResult))
                {
                    tex = textures[_lastResult];
                }

                // UpdateFaceMesh must run before PositionHead because it recomputes _headScale,
                // which PositionHead uses in this same sync.
                UpdateFaceMesh(tex);
                PositionHead();
                UpdateFaceAnchor();
                UpdateBlendshapes();
                return _lastResult;
            }
            }

            return ts; // nothing new
        }

        protected override void SyncNow()
        {
            return;
        }

        private void UpdateCurrentTarget(FaceLandmarkerResult newTarget, long t)
        {
            // Unchanged results are skipped entirely, so _lastResult does not advance for them.
            if (IsTargetChanged(newTarget, _currentTarget))
            {
                lock (_currentTargetLock)
                {
                    // Perform a deep copy to ensure persisted properties
                    newTarget.CloneTo(ref _currentTarget);
                    if (_currentTarget.faceLandmarks != null && _currentTarget.faceLandmarks.Count > 0)
                    {
                        _isHolisticSource = false;
                        // Only the first detected face is used for the matrix, landmarks and,
                        // later, blendshapes.
                        _transformMatrix = _currentTarget.facialTransformationMatrixes[0];

                        var temp = new List<Vector3>();
                        // Refers to the list inside the cloned result rather than copying it, so
                        // the landmarks stay valid until the next clone.
                        _landmarks = _currentTarget.faceLandmarks[0].landmarks;

                        for (int i = 0; i < 478; i++)
                        {
                            temp.Add(new Vector3(1 - _landmarks[i].x, 1 - _landmarks[i].y, _landmarks[i].z));
                        }

                        _newVertices = temp;
                        _lastResult = t;
                    }
                }
            }
        }

        private void UpdateBlendshapes()
        {
            if (_isHolisticSource)
            {
                // Only keys present in the staged set are overwritten. If the last holistic result
                // had no categories, the staged set is empty and the event fires with the values
                // unchanged.
                foreach (var kv in _stagedBlendshapes)
                {
                    _blendshapes[kv.Key] = kv.Value;
                }
                BlendshapesUpdated?.Invoke();
                return;
            }

            // With no blendshapes in the result, the method returns before BlendshapesUpdated
            // fires.
            if (_currentTarget.faceBlendshapes == null || _currentTarget.faceBlendshapes.Count == 0)
            {
                return;
            }

            var bs = _currentTarget.faceBlendshapes[0];
            for (int i = 0; i < bs.categories.Count; i++)
            {
                _blendshapes[bs.categories[i].categoryName] = bs.categories[i].score * 100.0f;
            }
            BlendshapesUpdated?.Invoke();
        }

        private void PositionHead()
        {
            if (_isHolisticSource)
            {
                PositionHeadFromLandmarks();
                return;
            }

            // Combines the matrix's scale with the landmark-derived _headScale and the z flip.
            _headTransform.localScale = Vector3.Scale(_transformMatrix.lossyScale, _mirroringCorrection * _headScale);

            // Column 2 of the matrix is taken as the forward axis and column 1 as the up axis.
            _rot = Quaternion.LookRotation(_transformMatrix.GetColumn(2), _transformMatrix.GetColumn(1));

            Vector4 temp = _transformMatrix.GetColumn(3);
            // Only the direction of the translation is kept; z is then overwritten with a fixed
            // depth and x and y are scaled to screen units.
            _pos = temp.normalized;
            _pos.z = 1200;
            _pos.x = 1 * _pos.x * 680 * _transformMatrix.lossyScale.x;
            _pos.y = _pos.y * 618;

            _headTransform.SetLocalPositionAndRotation(_pos, _rot);
        }

        private void PositionHeadFromLandmarks()
        {
            if (_newVertices == null || _newVertices.Count < 478)
            {
                return;
            }

            // Vectors from landmark 152 to 10 and from 234 to 454 give the up and right axes, and
            // their cross product points out of the face.
            Vector3 forehead = (_newVertices[10] - _newVertices[152]).normalized; // up
            Vector3 side = (_newVertices[454] - _newVertices[234]).normalized;    // right
            Vector3 forward = Vector3.Cross(forehead, side).normalized;           // out of the face

            // Landmarks are mirrored in x (see DrawLater), so negate the x of the
            // up and forward axes before building the rotation.
            forehead.x = -forehead.x;
            forward.x = -forward.x;
            if (_invertHeadForward) forward = -forward;

            _rot = Quaternion.LookRotation(forward, forehead);

            Vector3 noseTip = _newVertices[1];
            // For example, a mirrored nose tip at (0.7, 0.6) with the default scales gives x =
            // -0.2 * 1360 = -272 and y = 0.1 * 1236 = 123.6.
            _pos.x = (0.5f - noseTip.x) * _headPositionScaleX;
            _pos.y = (noseTip.y - 0.5f) * _headPositionScaleY;
            _pos.z = _headPositionZ;

            _headTransform.localScale = _mirroringCorrection * _headScale;
            _headTransform.SetLocalPositionAndRotation(_pos, _rot);
        }

        private void UpdateFaceAnchor()
        {
            if (_newVertices == null || _newVertices.Count < 478)
            {
                return;
            }
            // Index 1 is the nose-tip landmark; x is flipped back from the mirrored vertices.
            Vector3 nose = _newVertices[1];
            // Undoes the x mirror only. For example, a raw nose at (0.3, 0.4) is stored as vertex
            // (0.7, 0.6), giving an anchor of (0.3, 0.6).
            _faceCenterX = Mathf.Clamp01(1f - nose.x);
            _faceCenterY = Mathf.Clamp01(nose.y);
            _hasFace = true;
            FaceAnchorUpdated?.Invoke();
        }

        private void UpdateFaceMesh(Texture2D texture)
        {
            // The _headScale computed at the end sums three landmark distances and multiplies by
            // 4. For example, distances of 0.05, 0.1 and 0.1 give 0.25 * 4 = 1.0.
            targetMesh.mesh.SetVertices(_newVertices);
            targetMesh.mesh.triangles = _triangles;

            if (texture != null)
            {
                _meshMat.SetTexture("_MainTex", texture);
                // Mirror into global shader properties so worn prosthetics on a
                // separate Renderer object can sample the live face + smoothed
                // skin blend, plus the per-vertex skin sample landmarks for a
                // stable effective tone.
                Shader.SetGlobalTexture(FaceTexId, texture);
                Texture faceBlendTexture = _meshMat.GetTexture("_FaceBlendTexture");
                Shader.SetGlobalTexture(FaceBlendTexId, faceBlendTexture);
                // Lets shaders that sample _FaceBlendTex skip it when the material has no blend
                // texture.
                Shader.SetGlobalFloat(HasFaceBlendId, faceBlendTexture != null ? 1f : 0f);
                UpdateSkinSampleUVs();
            }

            //Simple calculation evaluating how far 4 vertices are from each other to guesstimate head scale
            _headScale = ((_newVertices[10] - _newVertices[8]).magnitude + (_newVertices[8] - _newVertices[234]).magnitude +
                          (_newVertices[8] - _newVertices[454]).magnitude) * 4;
        }

        private void UpdateSkinSampleUVs()
        {
            // Needs the unmirrored landmarks; with fewer than 478 the global sample arrays keep
            // their previous contents.
            if (_landmarks == null || _landmarks.Count < 478)
            {
                return;
            }
            var uv = FaceLandmarkListMeshGeneration.UV;
            for (int i = 0; i < SkinSampleIndices.Length; i++)
            {
                int idx = SkinSampleIndices[i];
                var v = _landmarks[idx];
                var p = uv[idx];
                // xy = face texture UV, zw = unrefined face UV (MediaPipe space).
                _skinSampleBuffer[i] = new Vector4(v.x, 1f - v.y, p.x, p.y);
            }
            // The sample count is sent with the array so shaders loop over exactly
            // SkinSampleIndices.Length entries.
            Shader.SetGlobalVectorArray(SkinSampleUVsId, _skinSampleBuffer);
            Shader.SetGlobalInt(SkinSampleCountId, SkinSampleIndices.Length);
        }
    }
}
