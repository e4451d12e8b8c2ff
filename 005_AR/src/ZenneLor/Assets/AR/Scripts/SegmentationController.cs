/*
 * Holds a per-pixel segmentation mask for the camera image and feeds it to the mesh material
 * through a GraphicsBuffer bound as _MaskBuffer. InitMask must run first: it sizes the buffer and
 * _maskArray to image width × height. DrawLater reads a mask, from a segmenter result or a bare
 * image, into _maskArray under _currentTargetLock and records its timestamp; SyncResults later
 * uploads the array and hands the camera texture to the material and backplane. DestroyMask
 * releases the buffer and runs on disable, destroy and quit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mediapipe.Tasks.Vision.ImageSegmenter;
using Mediapipe.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace VelvoVo.ZenneLor.AR
{
    [DisallowMultipleComponent]
    public sealed class SegmentationController : MeshGenerationController<SegmentationMeshGeneration>
    {
        [SerializeField] private RawImage _backplane;
        [SerializeField, Range(0.0f, 1.0f)] private float _maskThreshold = 0.9f;

        ImageSegmenterResult _currentTarget;
        GraphicsBuffer _maskBuffer;

        private readonly object _currentTargetLock = new();
        private float[] _maskArray;
        /// <summary>
        /// Confidence mask read when a result has no category mask; changed by SelectMask and
        /// applied from the next result.
        /// </summary>
        int _maskIndex = 0;

        public void SelectMask(int maskIndex)
        {
            _maskIndex = maskIndex;
        }

        public float MaskThreshold
        {
            get => _maskThreshold;
            set
            {
                _maskThreshold = Mathf.Clamp01(value);
                // Null-conditional, so setting the threshold before the material exists only
                // stores the value.
                _meshMat?.SetFloat("_Threshold", _maskThreshold);
            }
        }

        protected override void Start()
        {
            base.Start();
        }

        public void DrawNow(ImageSegmenterResult target)
        {
            _currentTarget = target;
            SyncNow();
        }

        public void InitMask()
        {
            _meshMat.SetInt("_Width", imageSize.x);
            _meshMat.SetInt("_Height", imageSize.y);
            _meshMat.SetFloat("_Threshold", _maskThreshold);
            InitMaskBuffer();
        }

        public void DestroyMask()
        {
            if (_meshMat != null)
            {
                _meshMat.SetBuffer("_MaskBuffer", null);
            }
            if (_maskBuffer != null)
            {
                _maskBuffer.Release();
                _maskBuffer = null;
            }
        }

        public void DrawLater(ImageSegmenterResult target, long ts)
        {
            UpdateCurrentTarget(target, ts);
        }

        public void DrawLater(Mediapipe.Image mask, long ts)
        {
            if (mask == null) return;

            lock (_currentTargetLock)
            {
                ReadMask(mask, true);
                _lastResult = ts;
                // The image is disposed once read, so callers must not use it after this call.
                mask.Dispose();
            }
        }

        public long SyncResults(long ts, Dictionary<long, Texture2D> textures)
        {
            if (_lastResult > ts)
            {
                // lastResult can be in textures for frame there wasn't any mask provided
                // "Detection triggered but no mask for it"
                Texture2D tex = null;
                if (textures.ContainsKey(_lastResult))
                {
                    tex = textures[_lastResult];
                }

                UpdateMesh(tex);
                return _lastResult;
            }

            return ts; // nothing new
        }

        protected override void SyncNow()
        {
            lock (_currentTargetLock)
            {
                isStale = false;
            }
        }

        private void UpdateCurrentTarget(ImageSegmenterResult newTarget, long t)
        {
            lock (_currentTargetLock)
            {
                _currentTarget = newTarget;

                // A category mask wins over confidence masks; a confidence mask is read only when
                // _maskIndex is within the list, so with 3 masks index 2 is read and index 3 is
                // skipped, leaving _lastResult unchanged.
                if (_currentTarget.categoryMask != null)
                {
                    // cateogry mask gives out only skin/not skin, so discard index
                    ReadMask(_currentTarget.categoryMask, true);
                    _lastResult = t;
                }
                else if (_currentTarget.confidenceMasks?.Count > _maskIndex)
                {
                    ReadMask(_currentTarget.confidenceMasks[_maskIndex], true);
                    _lastResult = t;
                }

                // Every mask is disposed here, whether or not it was read.
                if (_currentTarget.confidenceMasks != null)
                {
                    foreach (var m in _currentTarget.confidenceMasks) m.Dispose();
                }
                _currentTarget.categoryMask?.Dispose();
            }
        }

        public void ReadMask(Mediapipe.Image image, bool isMirrored = false)
        {
            if (image != null)
            {
                // Writes channel 0 into _maskArray, which InitMask allocates at image width ×
                // height.
                image.TryReadChannelNormalized(0, _maskArray, isMirrored);
            }
        }

        private void InitMaskBuffer()
        {
            // Running InitMask again releases the old buffer before a new one replaces it.
            if (_maskBuffer != null)
            {
                _maskBuffer.Release();
            }

            var w = imageSize.x;
            var h = imageSize.y;
            var stride = Marshal.SizeOf(typeof(float));
            // One float per pixel: a 640 × 480 image gives 307,200 elements of 4 bytes each.
            _maskBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, w * h, stride);

            _meshMat.SetBuffer("_MaskBuffer", _maskBuffer);
            _maskArray = new float[w * h];
        }

        private void UpdateMesh(Texture2D texture)
        {
            // GraphicsBuffer has a smaller lifetime than GameObject has, 
            // so accessing it from Update() will lead to memory leaks
            if (_maskBuffer == null)
            {
                return;
            }

            // A missing texture keeps the material's previous _MainTex, but the backplane below is
            // still given null.
            if (texture != null)
            {
                _meshMat.SetTexture("_MainTex", texture);
            }

            _maskBuffer.SetData(_maskArray);

            if (_backplane != null && _backplane.isActiveAndEnabled)
            {
                _backplane.texture = texture;
            }
        }

        /// <summary>
        /// Because the buffer is released here, InitMask must run again after re-enabling before
        /// masks reach the material.
        /// </summary>
        private void OnDisable()
        {
            DestroyMask();
        }

        private void OnDestroy()
        {
            DestroyMask();
        }

        private void OnApplicationQuit()
        {
            DestroyMask();
        }
    }
}
