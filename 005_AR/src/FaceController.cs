using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.AR;
using Mediapipe;
using Mediapipe.Tasks.Components.Containers;
using Mediapipe.Tasks.Vision.FaceLandmarker;
using UnityEngine;
using NormalizedLandmark = Mediapipe.Tasks.Components.Containers.NormalizedLandmark;

namespace VelvoVo.ZenneLor.AR
{
    // Drives the face mesh from MediaPipe's face results: head pose, the live texture, and the
    // sampling coordinates the skin-tone target reads back, and publishes the blendshapes and the
    // face anchor it measures.
    //
    // The mesh is updated from the newest result whose frame has been rendered (SyncResults)
    // rather than as each result arrives, so the mesh never gets colours from another frame.
    [DisallowMultipleComponent]
    public sealed class FaceController : MeshGenerationController<FaceLandmarkListMeshGeneration>,
                                         IBlendshapeProvider, IFaceAnchorProvider
    {
        [Header("Holistic Head Pose")]
        [Tooltip("Used only by the Holistic pipeline, which provides no facial transformation matrix.")]
        [SerializeField]
        private float _headPositionZ = 1200;
        [SerializeField]
        private float _headPositionScaleX = 1360;
        [SerializeField]
        private float _headPositionScaleY = 1236;

        [Header("Added Rows")]
        [Tooltip(
            "Rows of points added around MediaPipe's face oval so the face mesh covers more of the " +
            "head: over the forehead, back over the temples and ears, and under the chin, following " +
            "an average head. 0 leaves MediaPipe's mesh alone. Read when the scene starts.")]
        [Range(0, 6)]
        [SerializeField]
        private int _addedRows = 3;
        [Tooltip(
            "Distance between the added rows over the head, in centimetres. Read when the scene starts.")]
        [Range(0.5f, 3f)]
        [SerializeField]
        private float _addedRowSpacing = 1.5f;

        [Tooltip("SkinToneFace CustomRenderTexture (Runtime/Materials/SkinToneFace.asset in " +
                 "com.velvovo.zennelor.ar). Published globally as _SkinToneLookup so equipped " +
                 "prosthetic materials — built in a separate project's AssetBundles — can read the " +
                 "live face tone without a per-material reference.")]
        [SerializeField]
        private CustomRenderTexture _skinToneFace;
        [Tooltip("Flip if the head model faces away from the camera.")]
        [SerializeField]
        private bool _invertHeadForward;
        [Tooltip("Draws the added rows as a magenta grid over the AR view, to check where they " +
                 "fall.")]
        [SerializeField]
        private bool _showAddedRows;
        [SerializeField]
        private UnityEngine.Transform _headTransform;

        private const int LandmarkVertexCount = 478;
        private static readonly int FaceTexId = Shader.PropertyToID("_FaceTex");
        private static readonly int FaceBlendTexId = Shader.PropertyToID("_FaceBlendTex");
        private static readonly int HasFaceBlendId = Shader.PropertyToID("_HasFaceBlend");
        private static readonly int SkinSampleUVsId = Shader.PropertyToID("_SkinSampleUVs");
        private static readonly int SkinSampleCountId = Shader.PropertyToID("_SkinSampleCount");
        private static readonly int SkinToneLookupId = Shader.PropertyToID("_SkinToneLookup");
        private static readonly int FaceBlendTextureId = Shader.PropertyToID("_FaceBlendTexture");
        private static readonly int MakeupTextureId = Shader.PropertyToID("_MakeupTexture");
        private static readonly int ColorTintId = Shader.PropertyToID("_ColorTint");
        private static readonly int PaintOnlyId = Shader.PropertyToID("_PaintOnly");
        private static readonly int ShowGridId = Shader.PropertyToID("_ShowGrid");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
        private static readonly int StencilCompId = Shader.PropertyToID("_StencilComp");

        // Landmarks the skin-tone target samples: each one's image position and its UV in this
        // mesh are published to the shaders every frame, so the samples follow the face.
        private static readonly int[] SkinSampleIndices =
        {
            10, 151, 9, 8, 107, 336, 66, 296, 50, 280, 101, 330, 205, 425,
            116, 345, 118, 347, 123, 352, 36, 266,
            117, 346, 4, 195, 5, 51, 281, 152, 175, 199, 18, 83, 313,
        };

        private FaceLandmarkerResult _currentTarget;
        private List<NormalizedLandmark> _landmarks;
        private List<Vector3> _newVertices;
        private Dictionary<string, float> _blendshapes;

        // Scaling factor for the head model
        private float _headScale = 1;

        private Matrix4x4 _transformMatrix;

        private Vector3 _mirroringCorrection = new(1.0f, 1.0f, -1.0f);

        private Vector3 _pos = Vector3.zero;
        private Quaternion _rot = new(0f, 0f, 0f, 0.0f);
        private bool _isHolisticSource;
        private bool _hasFace;
        private FaceMeshExtension _meshExtension;
        private Vector3[] _meshVertices;
        private Material _addedRowsMaterial;

        // Where the nose tip falls on the display, each axis 0-1 — a point to place UI against
        // the face.
        private float _faceCenterX = 0.5f;
        private float _faceCenterY = 0.5f;
        // The camera image's width over its height, taken from the frame texture; 16:9 until the
        // first one arrives.
        private float _frameAspect = 16f / 9f;

        // Blendshape scores staged from a Holistic result, applied in UpdateBlendshapes.
        private readonly Dictionary<string, float> _stagedBlendshapes = new();
        private readonly Vector4[] _skinSampleBuffer = new Vector4[SkinSampleIndices.Length];
        private readonly object _currentTargetLock = new();

        public Vector3 HeadPosition => _pos;
        public Quaternion HeadRotation => _rot;

        public List<Vector3> Vertices => _newVertices;

        public IReadOnlyDictionary<string, float> CurrentBlendshapes => _blendshapes;

        public event Action BlendshapesUpdated;
        public event Action FaceAnchorUpdated;

        public bool HasFace => _hasFace;
        public float FaceCenterX => _faceCenterX;
        public float FaceCenterY => _faceCenterY;

        private void Awake()
        {
            _triangles = new int[FaceLandmarkListMeshGeneration.TRIANGLES.Length];

            Array.Copy(
                sourceArray: FaceLandmarkListMeshGeneration.TRIANGLES,
                destinationArray: _triangles,
                length: FaceLandmarkListMeshGeneration.TRIANGLES.Length
            );

            _blendshapes = new(FaceLandmarkListMeshGeneration.FACEBLENDSHAPENAMES);

            _meshExtension = new FaceMeshExtension(LandmarkVertexCount, _addedRows, _addedRowSpacing);
            _meshVertices = new Vector3[LandmarkVertexCount + _meshExtension.VertexCount];

            Mesh mesh = targetMesh.mesh;
            mesh.Clear();
            mesh.MarkDynamic();
            mesh.vertices = _meshVertices;
            mesh.uv = _meshExtension.Uvs;
            mesh.uv2 = _meshExtension.Grid;
            // MediaPipe's face, then the added rows: two submeshes, so each can draw with its own
            // depth and colour setup.
            mesh.subMeshCount = _meshExtension.Rows > 0 ? 2 : 1;
            mesh.SetTriangles(indices: _triangles, submesh: 0);
            if (_meshExtension.Rows > 0)
            {
                mesh.SetTriangles(indices: _meshExtension.Triangles, submesh: 1);
            }

            // Published globally so equipped prosthetic materials can read the live skin tone.
            if (_skinToneFace != null)
            {
                Shader.SetGlobalTexture(SkinToneLookupId, _skinToneFace);
            }
            else
            {
                Debug.LogWarning(
                    "[FaceController] _skinToneFace is not assigned — equipped prosthetics will not " +
                    "receive a live skin tone.");
            }
        }

        protected override void Start()
        {
            base.Start();

            if (_meshExtension.Rows == 0 || _meshMat == null)
            {
                return;
            }

            _addedRowsMaterial = new(_meshMat)
            {
                name = _meshMat.name + " (added rows)",
                // After MediaPipe's triangles: where the device is, and the face beneath it, must
                // already be drawn when the rows are blended over them.
                renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 1,
            };
            _addedRowsMaterial.SetFloat(PaintOnlyId, 1f);
            _addedRowsMaterial.SetFloat(SrcBlendId, (float)UnityEngine.Rendering.BlendMode.One);
            _addedRowsMaterial.SetFloat(DstBlendId, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _addedRowsMaterial.SetFloat(ZWriteId, 0f);
            _addedRowsMaterial.SetFloat(
                StencilCompId, (float)UnityEngine.Rendering.CompareFunction.NotEqual);
            _mesh.sharedMaterials = new[] { _meshMat, _addedRowsMaterial };
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (_addedRowsMaterial != null)
            {
                Destroy(_addedRowsMaterial);
            }
        }

        #region Data Input

        /// <summary>
        /// Use this when results must be drawn without a delay (IMAGE and VIDEO modes
        /// of the FaceLandmarker)
        /// </summary>
        public void DrawNow(FaceLandmarkerResult target)
        {
            target.CloneTo(ref _currentTarget);
            SyncNow();
        }

        /// <summary>
        /// Use this when results can be drawn at a later time from a TryGetX() call
        /// (LIVE_STREAM mode of the FaceLandmarker)
        /// </summary>
        public void DrawLater(FaceLandmarkerResult target, long ts)
        {
            UpdateCurrentTarget(target, ts);
        }

        /// <summary>
        /// Holistic's face output. There is no facial transformation matrix here, so the head pose
        /// comes from the landmarks directly; the blendshapes are its classifications.
        /// </summary>
        public void DrawLater(NormalizedLandmarks faceLandmarks, Classifications blendshapes, long ts)
        {
            if (faceLandmarks.landmarks == null ||
                faceLandmarks.landmarks.Count < LandmarkVertexCount)
            {
                _hasFace = false;
                return;
            }

            lock (_currentTargetLock)
            {
                List<NormalizedLandmark> source = faceLandmarks.landmarks;
                List<Vector3> vertices = new(LandmarkVertexCount);
                for (int i = 0; i < LandmarkVertexCount; i++)
                {
                    vertices.Add(new Vector3(1.0f - source[i].x, 1.0f - source[i].y, source[i].z));
                }

                _newVertices = vertices;
                _landmarks = new List<NormalizedLandmark>(source);
                StageBlendshapes(blendshapes);
                _isHolisticSource = true;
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
                _stagedBlendshapes[blendshapes.categories[i].categoryName] =
                    blendshapes.categories[i].score * 100.0f;
            }
        }

        // Shows the newest result if it is newer than ts, with its frame's texture when that is
        // known, and returns the timestamp now shown.
        public long SyncResults(long ts, Dictionary<long, Texture2D> textures)
        {
            if (_lastResult > ts)
            {
                Texture2D texture = null;
                if (textures.ContainsKey(_lastResult))
                {
                    texture = textures[_lastResult];
                }

                UpdateFaceMesh(texture);
                PositionHead();
                UpdateFaceAnchor();
                UpdateBlendshapes();
                return _lastResult;
            }

            return ts;
        }

        protected override void SyncNow() { }

        private void UpdateCurrentTarget(FaceLandmarkerResult newTarget, long t)
        {
            if (IsTargetChanged(newTarget, _currentTarget))
            {
                lock (_currentTargetLock)
                {
                    newTarget.CloneTo(ref _currentTarget);
                    if (_currentTarget.faceLandmarks != null && _currentTarget.faceLandmarks.Count > 0)
                    {
                        _isHolisticSource = false;
                        _transformMatrix = _currentTarget.facialTransformationMatrixes[0];

                        List<Vector3> translatedVertices = new();

                        _landmarks = _currentTarget.faceLandmarks[0].landmarks;
                        for (var i = 0; i < LandmarkVertexCount; i++)
                        {
                            translatedVertices.Add(new Vector3(
                                1.0f - _landmarks[i].x, 1.0f - _landmarks[i].y, _landmarks[i].z));
                        }

                        _newVertices = translatedVertices;
                        _lastResult = t;
                    }
                    else
                    {
                        _hasFace = false;
                    }
                }
            }
        }

        private void UpdateBlendshapes()
        {
            lock (_currentTargetLock)
            {
                if (_isHolisticSource)
                {
                    foreach (KeyValuePair<string, float> score in _stagedBlendshapes)
                    {
                        _blendshapes[score.Key] = score.Value;
                    }
                }
                else
                {
                    if (_currentTarget.faceBlendshapes == null || _currentTarget.faceBlendshapes.Count == 0)
                    {
                        return;
                    }

                    Classifications targetBlendshapes = _currentTarget.faceBlendshapes[0];
                    for (var i = 0; i < targetBlendshapes.categories.Count; i++)
                    {
                        _blendshapes[targetBlendshapes.categories[i].categoryName] =
                            targetBlendshapes.categories[i].score * 100;
                    }
                }
            }

            BlendshapesUpdated?.Invoke();
        }

        #endregion

        #region Head pose

        private void PositionHead()
        {
            if (_isHolisticSource)
            {
                PositionHeadFromLandmarks();
                return;
            }

            _headTransform.localScale =
                Vector3.Scale(_transformMatrix.lossyScale, _mirroringCorrection * _headScale);
            _rot = Quaternion.LookRotation(_transformMatrix.GetColumn(2), _transformMatrix.GetColumn(1));

            Vector4 translation = _transformMatrix.GetColumn(3);
            _pos = translation.normalized;
            _pos.z = 1200;
            _pos.x = 1.0f * _pos.x * 680 * _transformMatrix.lossyScale.x;
            _pos.y = _pos.y * 618;

            _headTransform.SetLocalPositionAndRotation(_pos, _rot);
        }

        // Holistic's face comes with no facial transformation matrix; the forehead and chin
        // landmarks give the pitch and the left and right sides of the face the yaw, which is
        // close enough for a head-anchored overlay.
        private void PositionHeadFromLandmarks()
        {
            if (_newVertices == null || _newVertices.Count < LandmarkVertexCount)
            {
                return;
            }

            // Forehead to chin, and one side of the face to the other: their cross product gives
            // the direction the face points.
            Vector3 up = (_newVertices[10] - _newVertices[152]).normalized;
            Vector3 across = (_newVertices[454] - _newVertices[234]).normalized;
            Vector3 fwd = Vector3.Cross(up, across).normalized;
            up.x = -up.x;
            fwd.x = -fwd.x;
            if (_invertHeadForward)
            {
                fwd = -fwd;
            }

            _rot = Quaternion.LookRotation(fwd, up);

            Vector3 nose = _newVertices[1];
            _pos.x = (0.5f - nose.x) * _headPositionScaleX;
            _pos.y = (nose.y - 0.5f) * _headPositionScaleY;
            _pos.z = _headPositionZ;

            _headTransform.localScale = _mirroringCorrection * _headScale;
            _headTransform.SetLocalPositionAndRotation(_pos, _rot);
        }

        // Where the nose tip falls on the display, each axis clamped to 0-1.
        private void UpdateFaceAnchor()
        {
            if (_newVertices == null || _newVertices.Count < LandmarkVertexCount)
            {
                return;
            }

            Vector3 noseTip = _newVertices[1];
            _faceCenterX = Mathf.Clamp01(1.0f - noseTip.x);
            _faceCenterY = Mathf.Clamp01(noseTip.y);
            _hasFace = true;
            FaceAnchorUpdated?.Invoke();
        }

        #endregion

        #region Mesh generation

        private void UpdateFaceMesh(Texture2D texture)
        {
            List<Vector3> vertices = _newVertices;
            if (vertices == null || vertices.Count < LandmarkVertexCount)
            {
                return;
            }

            if (texture != null && texture.height > 0)
            {
                _frameAspect = (float)texture.width / texture.height;
            }

            vertices.CopyTo(0, _meshVertices, 0, LandmarkVertexCount);
            _meshExtension.Place(_meshVertices, _frameAspect);

            Mesh mesh = targetMesh.mesh;
            mesh.SetVertices(_meshVertices);
            // The bounds gate the face's rendering, and the vertices move every frame.
            mesh.RecalculateBounds();
            UpdateAddedRowsMaterial();

            if (texture != null)
            {
                _meshMat.SetTexture("_MainTex", texture);

                Shader.SetGlobalTexture(FaceTexId, texture);

                Texture existingBlendTexture = _meshMat.GetTexture(FaceBlendTextureId);
                Shader.SetGlobalTexture(FaceBlendTexId, existingBlendTexture);
                Shader.SetGlobalFloat(HasFaceBlendId, existingBlendTexture != null ? 1f : 0f);

                UpdateSkinSampleUVs();
            }

            // Scales the head model to the face: forehead to nose bridge, and nose bridge to
            // either side of the face.
            _headScale =
                ((_newVertices[10] - _newVertices[8]).magnitude +
                 (_newVertices[8] - _newVertices[234]).magnitude +
                 (_newVertices[8] - _newVertices[454]).magnitude) * 4;
        }

        // The rows share the face's blend and make-up textures and its tint, since they wear
        // whatever the face wears. They are drawn in paint-only mode, blended over what is
        // already drawn and kept off the device by the stencil test.
        private void UpdateAddedRowsMaterial()
        {
            if (_addedRowsMaterial == null)
            {
                return;
            }

            _addedRowsMaterial.SetTexture(FaceBlendTextureId, _meshMat.GetTexture(FaceBlendTextureId));
            _addedRowsMaterial.SetTexture(MakeupTextureId, _meshMat.GetTexture(MakeupTextureId));
            _addedRowsMaterial.SetColor(ColorTintId, _meshMat.GetColor(ColorTintId));
            _addedRowsMaterial.SetFloat(ShowGridId, _showAddedRows ? 1f : 0f);
        }

        private void UpdateSkinSampleUVs()
        {
            if (_landmarks == null || _landmarks.Count < LandmarkVertexCount)
            {
                return;
            }

            // xy = the landmark's normalised image position, y flipped; zw = that same vertex's
            // UV in this mesh.
            Vector2[] uvs = FaceLandmarkListMeshGeneration.UV;
            for (var i = 0; i < SkinSampleIndices.Length; i++)
            {
                int vertexIndex = SkinSampleIndices[i];
                NormalizedLandmark lm = _landmarks[vertexIndex];
                Vector2 uv = uvs[vertexIndex];
                _skinSampleBuffer[i] = new Vector4(lm.x, 1.0f - lm.y, uv.x, uv.y);
            }

            Shader.SetGlobalVectorArray(SkinSampleUVsId, _skinSampleBuffer);
            Shader.SetGlobalInt(SkinSampleCountId, SkinSampleIndices.Length);
        }

        #endregion
    }
}
