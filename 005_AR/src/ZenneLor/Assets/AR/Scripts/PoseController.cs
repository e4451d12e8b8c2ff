/*
 * Builds a torso mesh and places a body transform from MediaPipe pose landmarks. Either DrawLater
 * overload stores a timestamp under _currentTargetLock and passes the landmarks to
 * ProcessPoseLandmarks. That method smooths the shoulder, hip and wrist points, derives the neck,
 * and writes them into a copy of the template VERTICES. SyncResults, under the same lock, then
 * positions, rotates and scales _bodyTransform and uploads those vertices to the mesh when the
 * stored timestamp is newer than the caller's. Smoothed positions persist across results in
 * _smoothedLandmarks.
 */
using System;
using System.Collections.Generic;
using Mediapipe;
using Mediapipe.Tasks.Components.Containers;
using Mediapipe.Tasks.Vision.PoseLandmarker;
using Mediapipe.Unity;
using UnityEngine;

namespace VelvoVo.ZenneLor.AR
{
    [DisallowMultipleComponent]
    public sealed class PoseController : MeshGenerationController<PoseLandmarkListMeshGeneration>
    {
        [SerializeField] private Transform _bodyTransform;
        [SerializeField, Range(0.0f, 1.0f)] private float _maskThreshold = 0.9f;
        [SerializeField, Range(0.0f, 1.0f)] private float _smoothingFactor = 0.8f;

        private float _scaleFactor = 1f;
        /// <summary>
        /// The negative x mirrors the body horizontally; PositionBody multiplies this by
        /// _scaleFactor.
        /// </summary>
        private Vector3 _bodyScale = new Vector3(-1, 1, 0.910f);

        PoseLandmarkerResult _currentTarget;

        private Vector3 _leftShoulder;
        private Vector3 _rightShoulder;
        private Vector3 _leftElbow;
        private Vector3 _rightElbow;
        private Vector3 _leftWrist;
        private Vector3 _rightWrist;

        private Vector3 _leftHip;
        private Vector3 _rightHip;

        private Vector3 _neck;
        private Vector3 _head;

        public Transform BodyTransform => _bodyTransform;

        public float SmoothingFactor
        {
            get => _smoothingFactor;
            // Clamped to [0, 1]. A value of 0 follows raw positions exactly, and higher values
            // weight previous positions more.
            set => _smoothingFactor = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Keyed by MediaPipe pose landmark index; each entry is the last smoothed position of that
        /// landmark.
        /// </summary>
        private Dictionary<int, Vector3> _smoothedLandmarks = new Dictionary<int, Vector3>();

        private readonly object _currentTargetLock = new();
        private List<NormalizedLandmark> _landmarks;
        /// <summary>
        /// Built from the template at each new result and uploaded to the mesh only in SyncResults.
        /// </summary>
        private Vector3[] _newVertices;

        protected override void Start()
        {
            base.Start();
            _triangles = new int[PoseLandmarkListMeshGeneration.TRIANGLES.Length];
            // Triangles are copied once here and reassigned with every mesh upload.
            Array.Copy(PoseLandmarkListMeshGeneration.TRIANGLES, _triangles, PoseLandmarkListMeshGeneration.TRIANGLES.Length);
        }

        public void DrawNow(PoseLandmarkerResult target)
        {
            target.CloneTo(ref _currentTarget);
            SyncNow();
        }

        public void InitMask()
        {
            // Values are pushed only when InitMask is called, so later changes to _maskThreshold
            // take effect only after another call.
            _meshMat.SetInt("_Width", imageSize.x);
            _meshMat.SetInt("_Height", imageSize.y);
            _meshMat.SetFloat("_Threshold", _maskThreshold);
        }

        public void DrawLater(PoseLandmarkerResult target, long ts)
        {
            UpdateCurrentTarget(target, ts);
        }

        public void DrawLater(NormalizedLandmarks poseLandmarks, long ts)
        {
            lock (_currentTargetLock)
            {
                if (poseLandmarks.landmarks != null && poseLandmarks.landmarks.Count > 0)
                {
                    // Empty or null landmark lists are ignored, leaving the timestamp and vertices
                    // unchanged.
                    ProcessPoseLandmarks(poseLandmarks.landmarks, ts);
                }
            }
        }

        public long SyncResults(long ts)
        {
            lock (_currentTargetLock)
            {
                // Returns the newer _lastResult after applying it, or ts unchanged when nothing
                // newer is stored; the caller passes the returned value back next time.
                if (_lastResult > ts)
                {
                    // PositionBody runs before UpdateBodyMesh, so it uses the scale factor from
                    // the previous sync.
                    PositionBody();
                    UpdateBodyMesh();
                    return _lastResult;
                }

                return ts; // nothing new
            }
        }

        protected override void SyncNow()
        {
            return;
        }

        private void UpdateCurrentTarget(PoseLandmarkerResult newTarget, long ts)
        {
            lock (_currentTargetLock)
            {
                // Perform a deep copy to ensure persisted properties
                newTarget.CloneTo(ref _currentTarget);

                if (_currentTarget.segmentationMasks != null && _currentTarget.segmentationMasks.Count > 0)
                {
                    // Only the first mask is read, but every mask is disposed after reading.
                    ReadMask(_currentTarget.segmentationMasks[0], true);
                    foreach (var mask in _currentTarget.segmentationMasks) mask.Dispose();
                }
                if (_currentTarget.poseLandmarks != null && _currentTarget.poseLandmarks.Count > 0)
                {
                    // Only the first detected pose is used.
                    ProcessPoseLandmarks(_currentTarget.poseLandmarks[0].landmarks, ts);
                }
            }
        }

        private void ProcessPoseLandmarks(List<NormalizedLandmark> landmarks, long ts)
        {
            if (landmarks == null || landmarks.Count == 0) return;

            _lastResult = ts;

            _landmarks = new List<NormalizedLandmark>(landmarks);

            // Each depth maps as (-0.5 - z) / 20. For example, z = -0.1 gives -0.4 / 20 = -0.02.
            // Shoulders and hips also mirror x; wrists keep the raw x.
            _leftWrist = SmoothLandmark(15, new Vector3(_landmarks[15].x, 1 - _landmarks[15].y, (-0.5f - _landmarks[15].z) / 20));
            _rightWrist = SmoothLandmark(16, new Vector3(_landmarks[16].x, 1 - _landmarks[16].y, (0.5f - _landmarks[16].z) / 20));

            _leftShoulder = SmoothLandmark(11, new Vector3(1 - _landmarks[11].x, 1 - _landmarks[11].y, (-0.5f - _landmarks[11].z) / 20));
            _rightShoulder = SmoothLandmark(12, new Vector3(1 - _landmarks[12].x, 1 - _landmarks[12].y, (-0.5f - _landmarks[12].z) / 20));

            _leftHip = SmoothLandmark(23, new Vector3(1 - _landmarks[23].x, 1 - _landmarks[23].y, (-0.5f - _landmarks[23].z) / 20));
            _rightHip = SmoothLandmark(24, new Vector3(1 - _landmarks[24].x, 1 - _landmarks[24].y, (-0.5f - _landmarks[24].z) / 20));
            _neck = Vector3.Lerp(_leftShoulder, _rightShoulder, 0.5f);

            Vector3[] newVertices = new Vector3[PoseLandmarkListMeshGeneration.VERTICES.Length];
            Array.Copy(PoseLandmarkListMeshGeneration.VERTICES, newVertices, PoseLandmarkListMeshGeneration.VERTICES.Length);
            // The template copy keeps its non-primary vertices, and only the slots set in
            // SetPrimaryVertices follow the body.
            _newVertices = RecalculateVertices(newVertices);

            return;
        }

        private void SetPrimaryVertices(Vector3[] vertices)
        {
            vertices[2] = _leftHip;
            vertices[3] = _rightHip;

            vertices[9] = _leftShoulder;
            vertices[10] = _rightShoulder;

            // Slot 15 receives the shoulder midpoint computed in ProcessPoseLandmarks.
            vertices[15] = _neck;
        }

        //Ensure that we don't have weird corners cut off
        private void AdjustMesh(Vector3[] vertices)
        {
                // Shoulder heights are kept inside [0, 1] before they bound slots 6 and 7 below.
                vertices[9].y = Math.Clamp(vertices[9].y, 0f, 1f);
                vertices[10].y = Math.Clamp(vertices[10].y, 0f, 1f);

                // Math.Clamp throws when its minimum exceeds its maximum, so template vertex 1
                // must not sit above the clamped left shoulder, and vertex 4 not above the right.
                vertices[6].y = Math.Clamp(vertices[6].y, vertices[1].y, vertices[9].y);
                vertices[7].y = Math.Clamp(vertices[7].y, vertices[4].y, vertices[10].y);
        }

        private Vector3[] RecalculateVertices(Vector3[] newVertices)
        {
            SetPrimaryVertices(newVertices);
            AdjustMesh(newVertices);
            return newVertices;
        }

        public void ReadMask(Mediapipe.Image image, bool isMirrored = false)
        {
        }

        private Vector3 SmoothLandmark(int index, Vector3 newRawPosition)
        {
            if (_smoothedLandmarks.ContainsKey(index))
            {
                // Exponential smoothing: with a factor of 0.8, a previous value of 0.5 and a raw
                // value of 0.6 give 0.5 + 0.2 * 0.1 = 0.52.
                var newPosition = Vector3.Lerp(_smoothedLandmarks[index], newRawPosition, 1 - _smoothingFactor);
                _smoothedLandmarks[index] = newPosition;
            }
            else
            {
                // The first sighting of an index is stored unsmoothed.
                _smoothedLandmarks[index] = newRawPosition;
            }

            return _smoothedLandmarks[index];
        }

        private void PositionBody()
        {
            // The normal of the plane through the left shoulder, left hip and right shoulder gives
            // the body's facing direction.
            var yawDir = (Vector3.Cross(_leftShoulder - _leftHip, _leftShoulder - _rightShoulder));
            var yawRot = Quaternion.FromToRotation(Vector3.back, yawDir);

            // The arcsine of the shoulder line's vertical component is converted to degrees with
            // its sign flipped to give the roll.
            var rollAngle = -57.29578f * Mathf.Asin((_leftShoulder - _rightShoulder).normalized.y);

            var eulerAngles = yawRot.eulerAngles;

            Vector3 newBodyPos = new Vector3();
            // Integer division halves the image size. For example, a width of 1280 and neck.x of
            // 0.4 give 640 - 512 = 128; a height of 720 and neck.y of 0.7 give 504 - 360 = 144.
            newBodyPos.x = imageSize.x / 2 - (_neck.x * imageSize.x);
            newBodyPos.y = (_neck.y * imageSize.y) - (imageSize.y / 2);
            newBodyPos.z = 1280;

            _bodyTransform.localScale = _scaleFactor * _bodyScale;
            _bodyTransform.localPosition = newBodyPos;
            _bodyTransform.rotation = Quaternion.Euler(eulerAngles.x * 5, eulerAngles.y * 5, rollAngle);
        }

        private void UpdateBodyMesh()
        {
            // Landmarks are smoothed again here, so each sync moves the stored positions further
            // toward the current raw values.
            _leftWrist = SmoothLandmark(15, new Vector3(_landmarks[15].x, 1 - _landmarks[15].y, (-0.5f - _landmarks[15].z) / 20));
            _rightWrist = SmoothLandmark(16, new Vector3(_landmarks[16].x, 1 - _landmarks[16].y, (-0.5f - _landmarks[16].z) / 20));

            _leftShoulder = SmoothLandmark(11, new Vector3(1 - _landmarks[11].x, 1 - _landmarks[11].y, (-0.5f - _landmarks[11].z) / 20));
            _rightShoulder = SmoothLandmark(12, new Vector3(1 - _landmarks[12].x, 1 - _landmarks[12].y, (-0.5f - _landmarks[12].z) / 20));

            _leftHip = SmoothLandmark(23, new Vector3(1 - _landmarks[23].x, 1 - _landmarks[23].y, (-0.5f - _landmarks[23].z) / 20));
            _rightHip = SmoothLandmark(24, new Vector3(1 - _landmarks[24].x, 1 - _landmarks[24].y, (-0.5f - _landmarks[24].z) / 20));
            _neck = Vector3.Lerp(_leftShoulder, _rightShoulder, 0.5f);


            // Depths are made relative to the neck, but this affects only the stored points; the
            // uploaded mesh uses the vertices built in ProcessPoseLandmarks.
            _leftWrist.z -= _neck.z;
            _rightWrist.z -= _neck.z;

            _leftShoulder.z -= _neck.z;
            _rightShoulder.z -= _neck.z;

            _leftHip.z -= _neck.z;
            _rightHip.z -= _neck.z;

            _neck.z = 0;

            if (_newVertices != null && _newVertices.Length > 0)
            {
                targetMesh.mesh.SetVertices(_newVertices, 0, _newVertices.Length);
                targetMesh.mesh.triangles = _triangles;
            }

            // The shoulder span times 3.5 sets the next PositionBody's scale. For example, a span
            // of 0.2 gives 0.7.
            _scaleFactor = ((_leftShoulder - _rightShoulder).magnitude) * 3.5f;
        }
    }
}
