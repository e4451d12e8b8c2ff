/*
 * Builds a fixed flat mesh from static tables when the component starts and hands it to the
 * MeshFilter on the same GameObject. Its vertices are 21 points in the unit square on z = 0,
 * joined by the triangles table. The Draw overloads that take landmark lists pass them to the
 * inherited ActivateFor and move no vertex here; the mirroring and rotation setters forward to the
 * base class.
 */
using System.Collections.Generic;
using Mediapipe;
using Mediapipe.Tasks.Components.Containers;
using UnityEngine;

namespace VelvoVo.ZenneLor.AR
{
  public sealed class PoseLandmarkListMeshGeneration : LandmarkProcessing
  {
    /// <summary>
    /// Triples of vertex indices, one triangle each; indices run 0 to 20, matching the 21 entries
    /// of VERTICES.
    /// </summary>
    public static readonly int[] TRIANGLES = {
      0,1,6, 1,2,6, 2,3,15, 2,15,9, 3,10,15, 3,7,10, 3,4,7, 4,5,7, 0,6,8, 2,9,6, 5,11,7, 6,9,8, 7,11,10, 8,9,13, 9,16,13, 10,14,17, 10,11,14, 18,14,19, 13,18,19, 9,15,20, 9,20,12, 15,10,20, 20,10,12, 16,12,18, 12,17,18, 16,18,13, 17,14,18, 9,12,16, 12,10,17
    };

    /// <summary>
    /// The first 15 entries equal SegmentationMeshGeneration's table; entries 15 to 20 are the
    /// extra inner points these triangles use.
    /// </summary>
    public static readonly Vector3[] VERTICES = {
      new Vector3(0, 0, 0), new Vector3(0.1875f, 0, 0), new Vector3(0.375f, 0, 0), new Vector3(0.625f, 0, 0), new Vector3(0.8125f, 0, 0), new Vector3(1, 0, 0), new Vector3(0.28125f, 0.25f, 0), new Vector3(0.71875f, 0.25f, 0), new Vector3(0, 0.5f, 0), new Vector3(0.375f, 0.44444445f, 0), new Vector3(0.625f, 0.44444445f, 0), new Vector3(1, 0.5f, 0), new Vector3(0.5f, 0.5555556f, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0), new Vector3(0.5f, 0.44444445f, 0), new Vector3(0.4375f, 0.5555556f, 0), new Vector3(0.5625f, 0.5555556f, 0), new Vector3(0.5f, 0.6666667f, 0), new Vector3(0.5f, 1, 0), new Vector3(0.5f, 0.5f, 0)
    };

    const int _LandmarkCount = 4;
    MeshFilter _targetMesh;

    public override bool isMirrored
    {
      set { base.isMirrored = value; }
    }

    public override Mediapipe.Unity.RotationAngle rotationAngle
    {
      set { base.rotationAngle = value; }
    }

    void Start()
    {
      Mesh mesh = new Mesh { name = "Body Segmentation Mesh" };

      var triangles = new int[TRIANGLES.Length];
      var vertices = new Vector3[VERTICES.Length];

      // Fresh arrays go to the mesh rather than the static tables themselves.
      System.Array.Copy(TRIANGLES, triangles, TRIANGLES.Length);
      System.Array.Copy(VERTICES, vertices, VERTICES.Length);

      mesh.vertices = vertices;
      mesh.triangles = triangles;

      // Assumes a MeshFilter on this GameObject.
      _targetMesh = GetComponent<MeshFilter>();
      _targetMesh.mesh = mesh;
      _targetMesh.mesh.RecalculateBounds();
    }

    public void SetLandmarkRadius(float landmarkRadius) { }
    public void SetConnectionWidth(float connectionWidth) { }

    public void Draw(IReadOnlyList<Mediapipe.NormalizedLandmark> target, bool visualizeZ = false)
    {
      ActivateFor(target);
    }
    public void Draw(NormalizedLandmarkList target, bool visualizeZ = false) { }
    public void Draw(IReadOnlyList<Mediapipe.Tasks.Components.Containers.NormalizedLandmark> target, bool visualizeZ = false)
    {
      ActivateFor(target);
    }

    public void Draw(NormalizedLandmarks target, bool visualizeZ = false) { }
  }
}
