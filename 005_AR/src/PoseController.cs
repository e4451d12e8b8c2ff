/*
 * Turns pose-landmarker results into a positioned, reshaped body mesh. Results arrive through the
 * DrawLater overloads, which may run on callback threads. Under _currentTargetLock, each result
 * smooths selected landmarks and builds a new vertex array from the PoseLandmarkListMeshGeneration
 * template. The render side calls SyncResults with the last stamp it applied. When a newer result
 * is waiting, SyncResults moves _bodyTransform and uploads those vertices. Start must run first so
 * _triangles exists, and InitMask needs imageSize already set.
 */
using Mediapipe.Tasks.Vision.PoseLandmarker;
using Mediapipe.Tasks.Components.Containers;
using Mediapipe.Unity;
using System;
using System.Collections.Generic;
using System.Drawing;
using UnityEngine;
using static Mediapipe.Unity.ImageFrameExtension;

namespace VelvoVo.ZenneLor.AR
{
  [DisallowMultipleComponent]
  public sealed class PoseController : MeshGenerationController<PoseLandmarkListMeshGeneration>
  {
    [SerializeField] private Transform _bodyTransform;
    /// <summary>
    /// Passed to the mesh material as _Threshold by InitMask.
    /// </summary>
    [SerializeField, Range(0, 1)] private float _maskThreshold = 0.9f;
    /// <summary>
    /// The weight kept from the previous position in SmoothLandmark. At 0.8, a coordinate at 0.50
    /// with a new raw sample at 0.60 becomes 0.52.
    /// </summary>
    [SerializeField, Range(0, 1)] private float _smoothingFactor = 0.8f;


    public Transform BodyTransform => _bodyTransform;

    private PoseLandmarkerResult _currentTarget;
    private float _scaleFactor = 1;
    /// <summary>
    /// Multiplied by _scaleFactor in PositionBody; the negative x mirrors the body horizontally.
    /// </summary>
    private Vector3 _bodyScale = new Vector3(-1, 1, 0.91f);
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

    /// <summary>
    /// Keyed by landmark index and kept across results. The first sample for an index is stored
    /// as-is, and every later sample is blended into it.
    /// </summary>
    private Dictionary<int, Vector3> _smoothedLandmarks = new Dictionary<int, Vector3>();
    private List<NormalizedLandmark> _landmarks;
    private Vector3[] _newVertices;
    public float SmoothingFactor
    {
      get => _smoothingFactor;
      // Out-of-range values are clamped to 0..1 rather than rejected.
      set => _smoothingFactor = Mathf.Clamp01(value);
    }

    protected override void Start()
    {
      base.Start();
      // A private copy of the template triangles, assigned to the mesh in UpdateBodyMesh.
      _triangles = new int[PoseLandmarkListMeshGeneration.TRIANGLES.Length];
      Array.Copy(PoseLandmarkListMeshGeneration.TRIANGLES, _triangles, PoseLandmarkListMeshGeneration.TRIANGLES.Length);
    }

    public void DrawNow(PoseLandmarkerResult target)
    {
      target.CloneTo(ref _currentTarget);
      SyncNow();
    }

    public void InitMask()
    {
      _meshMat.SetInt("_Width", imageSize.x);
      _meshMat.SetInt("_Height", imageSize.y);
      _meshMat.SetFloat("_Threshold", _maskThreshold);
    }

    public void DrawLater(PoseLandmarkerResult target, long ts)
    {
      UpdateCurrentTarget(target, ts);
    }

    /// <summary>
    /// Same path as UpdateCurrentTarget but without masks; an empty or null list leaves all state
    /// untouched.
    /// </summary>
    public void DrawLater(NormalizedLandmarks poseLandmarks, long ts)
    {
      lock (_currentTargetLock)
      {
        if (poseLandmarks.landmarks != null && poseLandmarks.landmarks.Count > 0)
          ProcessPoseLandmarks(poseLandmarks.landmarks, ts);
      }
    }

    /// <summary>
    /// Returns the stamp of the result now shown, and callers pass it back in next time. With ts
    /// 100 and a result stamped 133, it redraws and returns 133. A second call with 133 does
    /// nothing and returns 133.
    /// </summary>
    public long SyncResults(long ts)
    {
      lock (_currentTargetLock)
      {
        if (_lastResult > ts)
        {
          PositionBody();
          UpdateBodyMesh();
          return _lastResult;
        }
        return ts;
      }
    }

    protected override void SyncNow()
    {
      
    }

    /// <summary>
    /// Guards _currentTarget, _landmarks, _newVertices, _lastResult and the smoothing table between
    /// the writing and syncing threads.
    /// </summary>
    private readonly object _currentTargetLock = new object();

    private void UpdateCurrentTarget(PoseLandmarkerResult newTarget, long ts)
    {
      lock (_currentTargetLock)
      {
        // Only the first segmentation mask is read, and every mask in the clone is disposed
        // afterwards.
        newTarget.CloneTo(ref _currentTarget);

        if (_currentTarget.segmentationMasks != null && _currentTarget.segmentationMasks.Count > 0)
        {
          ReadMask(_currentTarget.segmentationMasks[0], true);
          foreach (var mask in _currentTarget.segmentationMasks)
            mask.Dispose();
        }

        if (_currentTarget.poseLandmarks != null && _currentTarget.poseLandmarks.Count > 0)
          ProcessPoseLandmarks(_currentTarget.poseLandmarks[0].landmarks, ts);
      }
    }

    private void ProcessPoseLandmarks(List<NormalizedLandmark> landmarks, long ts)
    {
      if (landmarks == null || landmarks.Count == 0)
        return;

      // Stamped here so SyncResults sees only results that actually carried landmarks.
      _lastResult = ts;

      // Clone the collection
      _landmarks = new List<NormalizedLandmark>(landmarks);

      // Flips y so the origin sits at the bottom, and shrinks z into a small range around -0.5/20.
      // Wrists keep x, while shoulders and hips use 1 - x. A shoulder at (0.3, 0.2, -0.1) becomes
      // (0.7, 0.8, -0.02).
      _leftWrist = SmoothLandmark(15, new Vector3(
        _landmarks[15].x,
        1 - _landmarks[15].y,
        (-0.5f - _landmarks[15].z) / 20
      ));

      _rightWrist = SmoothLandmark(16, new Vector3(
        _landmarks[16].x,
        1 - _landmarks[16].y,
        (0.5f - _landmarks[16].z) / 20
      ));

      _leftShoulder = SmoothLandmark(11, new Vector3(
        1 - _landmarks[11].x,
        1 - _landmarks[11].y,
        (-0.5f - _landmarks[11].z) / 20
      ));

      _rightShoulder = SmoothLandmark(12, new Vector3(
        1 - _landmarks[12].x,
        1 - _landmarks[12].y,
        (-0.5f - _landmarks[12].z) / 20
      ));

      _leftHip = SmoothLandmark(23, new Vector3(
        1 - _landmarks[23].x,
        1 - _landmarks[23].y,
        (-0.5f - _landmarks[23].z) / 20
      ));

      _rightHip = SmoothLandmark(24, new Vector3(
        1 - _landmarks[24].x,
        1 - _landmarks[24].y,
        (-0.5f - _landmarks[24].z) / 20
      ));

      _neck = Vector3.Lerp(_leftShoulder, _rightShoulder, 0.5f);

      // Starting from a fresh template copy each time keeps one result's adjustments from carrying
      // into the next.
      var newVertices = new Vector3[PoseLandmarkListMeshGeneration.VERTICES.Length];
      Array.Copy(PoseLandmarkListMeshGeneration.VERTICES, newVertices, PoseLandmarkListMeshGeneration.VERTICES.Length);
      _newVertices = RecalculateVertices(newVertices);
    }
    
    /// <summary>
    /// Overwrites only these five template slots; every other vertex keeps its template position.
    /// </summary>
    private void SetPrimaryVertices(Vector3[] vertices)
    {
      vertices[2] = _leftHip;
      vertices[3] = _rightHip;
      vertices[9] = _leftShoulder;
      vertices[10] = _rightShoulder;
      vertices[15] = _neck;
    }

    /// <summary>
    /// Hips are fixed first, then shoulder heights are clamped to 0..1. Vertices 6 and 7 are then
    /// kept between the bottom corners and the shoulders. Math.Clamp throws if a lower bound ends
    /// up above its upper bound.
    /// </summary>
    private void AdjustMesh(Vector3[] vertices)
    {
      KeepHipsOnBottomEdge(vertices);
      vertices[9].y = Math.Clamp(vertices[9].y, 0, 1);
      vertices[10].y = Math.Clamp(vertices[10].y, 0, 1);
      vertices[6].y = Math.Clamp(vertices[6].y, vertices[1].y, vertices[9].y);
      vertices[7].y = Math.Clamp(vertices[7].y, vertices[4].y, vertices[10].y);
    }

    private static void KeepHipsOnBottomEdge(Vector3[] vertices)
    {
      // Swapping makes vertex 2 the leftmost hip: x values 0.6 and 0.4 become 0.4 and 0.6. Both
      // are then held between corners 1 and 4 and pinned to their heights.
      if (vertices[2].x > vertices[3].x)
      {
        (vertices[3], vertices[2]) = (vertices[2], vertices[3]);
      }
      vertices[2].x = Math.Clamp(vertices[2].x, vertices[1].x, vertices[4].x);
      vertices[3].x = Math.Clamp(vertices[3].x, vertices[1].x, vertices[4].x);
      vertices[2].y = vertices[1].y;
      vertices[3].y = vertices[4].y;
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
        // Moves the stored position a fraction 1 - _smoothingFactor of the way toward the new
        // sample.
        Vector3 smoothedPosition = Vector3.Lerp(
          _smoothedLandmarks[index],
          newRawPosition,
          1 - _smoothingFactor
        );

        _smoothedLandmarks[index] = smoothedPosition;
      }
      else
      {
        _smoothedLandmarks[index] = newRawPosition;
      }

      return _smoothedLandmarks[index];
    }
    
    private void PositionBody()
    {
      // The normal of the plane through left shoulder, left hip and right shoulder gives the
      // body's facing. zAngle comes from the slope of the shoulder line, so level shoulders give
      // 0. The x and y angles are amplified fivefold.
      Vector3 normal = Vector3.Cross(_leftShoulder - _leftHip, _leftShoulder - _rightShoulder);
      Quaternion q = Quaternion.FromToRotation(Vector3.back, normal);
      float zAngle = -Mathf.Rad2Deg * Mathf.Asin((_leftShoulder - _rightShoulder).normalized.y);

      Vector3 euler = q.eulerAngles;
      // Maps the normalized neck to image-centred pixels. With width 1280 and neck x 0.25, x is
      // 640 - 320 = 320.
      Vector3 position = new Vector3(
        imageSize.x / 2 - (_neck.x * imageSize.x),
        (_neck.y * imageSize.y) - imageSize.y / 2,
        1280
      );

      // Uses _scaleFactor from the previous UpdateBodyMesh, because SyncResults positions before
      // updating.
      _bodyTransform.localScale = _scaleFactor * _bodyScale;
      _bodyTransform.localPosition = position;
      _bodyTransform.rotation = Quaternion.Euler(euler.x * 5, euler.y * 5, zAngle);
    }

    private void UpdateBodyMesh()
    {
      _leftWrist = SmoothLandmark(15, new Vector3(
        _landmarks[15].x,
        1 - _landmarks[15].y,
        (-0.5f - _landmarks[15].z) / 20
      ));

      _rightWrist = SmoothLandmark(16, new Vector3(
        _landmarks[16].x,
        1 - _landmarks[16].y,
        (-0.5f - _landmarks[16].z) / 20
      ));

      _leftShoulder = SmoothLandmark(11, new Vector3(
        1 - _landmarks[11].x,
        1 - _landmarks[11].y,
        (-0.5f - _landmarks[11].z) / 20
      ));

      _rightShoulder = SmoothLandmark(12, new Vector3(
        1 - _landmarks[12].x,
        1 - _landmarks[12].y,
        (-0.5f - _landmarks[12].z) / 20
      ));

      _leftHip = SmoothLandmark(23, new Vector3(
        1 - _landmarks[23].x,
        1 - _landmarks[23].y,
        (-0.5f - _landmarks[23].z) / 20
      ));

      _rightHip = SmoothLandmark(24, new Vector3(
        1 - _landmarks[24].x,
        1 - _landmarks[24].y,
        (-0.5f - _landmarks[24].z) / 20
      ));

      _neck = Vector3.Lerp(_leftShoulder, _rightShoulder, 0.5f);

      // set depth to zero
      _leftWrist.z -= _neck.z;
      // Makes depths relative to the neck, which ends at z 0.
      _rightWrist.z -= _neck.z;
      _leftShoulder.z -= _neck.z;
      _rightShoulder.z -= _neck.z;
      _leftHip.z -= _neck.z;
      _rightHip.z -= _neck.z;
      _neck.z = 0;

      // Apply new vertices end edges to mesh
      if (_newVertices != null && _newVertices.Length > 0)
      {
        // Uploads the vertices prepared by ProcessPoseLandmarks, not the neck-relative points just
        // computed.
        targetMesh.mesh.SetVertices(_newVertices, 0, _newVertices.Length);
        targetMesh.mesh.triangles = _triangles;
      }

      // Shoulder distance times 3.5: a distance of 0.2 gives 0.7, applied on the next
      // PositionBody.
      _scaleFactor = (_leftShoulder - _rightShoulder).magnitude * 3.5f;
    }
  }
}
