/*
 * Builds a fixed flat mesh of 15 unit-square points and 18 triangles when the component starts,
 * and assigns it to this GameObject's MeshFilter if one exists. The landmark-list Draw overloads
 * only pass their input to the inherited ActivateFor; the mirroring and rotation setters forward
 * to the base class.
 */
using System.Collections.Generic;
using Mediapipe;
using Mediapipe.Tasks.Components.Containers;
using UnityEngine;

namespace VelvoVo.ZenneLor.AR
{
  public sealed class SegmentationMeshGeneration : LandmarkProcessing
  {
    /// <summary>
    /// Triples of indices into VERTICES, one triangle each, covering indices 0 to 14.
    /// </summary>
    public static readonly int[] TRIANGLES = {
      0,1,6, 1,2,6, 2,3,10, 3,7,10, 3,4,7, 4,5,7, 0,6,8, 2,9,6, 2,10,9, 5,11,7, 6,9,8, 7,11,10, 8,9,13, 9,12,13, 10,14,12, 10,11,14, 12,14,13, 9,10,12
    };

    /// <summary>
    /// Unit-square layout on z = 0; the pose mesh repeats these 15 points and adds six more.
    /// </summary>
    public static readonly Vector3[] VERTICES = {
      new Vector3(0, 0, 0), new Vector3(0.1875f, 0, 0), new Vector3(0.375f, 0, 0), new Vector3(0.625f, 0, 0), new Vector3(0.8125f, 0, 0), new Vector3(1, 0, 0), new Vector3(0.28125f, 0.25f, 0), new Vector3(0.71875f, 0.25f, 0), new Vector3(0, 0.5f, 0), new Vector3(0.375f, 0.44444445f, 0), new Vector3(0.625f, 0.44444445f, 0), new Vector3(1, 0.5f, 0), new Vector3(0.5f, 0.5555556f, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0)
    };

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
      _targetMesh = GetComponent<MeshFilter>();

      // Without a MeshFilter the component builds no mesh and Start does nothing else.
      if (_targetMesh != null)
      {
        Mesh mesh = new Mesh { name = "Body Segmentation Mesh" };

        var triangles = new int[TRIANGLES.Length];
        var vertices = new Vector3[VERTICES.Length];

        System.Array.Copy(TRIANGLES, triangles, TRIANGLES.Length);
        System.Array.Copy(VERTICES, vertices, VERTICES.Length);

        mesh.vertices = vertices;
        mesh.triangles = triangles;

        _targetMesh.mesh = mesh;
        _targetMesh.mesh.RecalculateBounds();
      }
    }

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
