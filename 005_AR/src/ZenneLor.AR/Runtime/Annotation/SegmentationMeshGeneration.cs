/*
 * Builds one fixed, flat mesh of 15 vertices and 18 triangles from the static tables when the
 * component starts. It does this only if the object has a MeshFilter. The list overloads of Draw
 * pass landmarks to ActivateFor from LandmarkProcessing and leave the mesh geometry unchanged. The
 * mirroring and rotation setters forward to the base class.
 */
using System.Collections.Generic;
using UnityEngine;
using Mediapipe;
using Mediapipe.Tasks.Components.Containers;

namespace VelvoVo.ZenneLor.AR
{
    public sealed class SegmentationMeshGeneration : LandmarkProcessing
    {
        /// <summary>
        /// Index triples into VERTICES: 54 entries make 18 triangles. Every index falls in 0..14,
        /// which matches the 15 entries of VERTICES.
        /// </summary>
        public static readonly int[] TRIANGLES = new int[]
        {
            0, 1, 6, 1, 2, 6, 2, 3, 10, 3, 7, 10,
            3, 4, 7, 4, 5, 7, 0, 6, 8, 2, 9, 6,
            2, 10, 9, 5, 11, 7, 6, 9, 8, 7, 11, 10,
            8, 9, 13, 9, 12, 13, 10, 14, 12, 10, 11, 14,
            12, 14, 13, 9, 10, 12
        };

        /// <summary>
        /// Points in the z = 0 plane with x and y in 0..1, so the mesh spans the unit square.
        /// </summary>
        public static readonly Vector3[] VERTICES = new Vector3[]
        {
            new Vector3(0.000000f, 0.000000f, 0.000000f), new Vector3(0.187500f, 0.000000f, 0.000000f), new Vector3(0.375000f, 0.000000f, 0.000000f), new Vector3(0.625000f, 0.000000f, 0.000000f), new Vector3(0.812500f, 0.000000f, 0.000000f),
            new Vector3(1.000000f, 0.000000f, 0.000000f), new Vector3(0.281250f, 0.250000f, 0.000000f), new Vector3(0.718750f, 0.250000f, 0.000000f), new Vector3(0.000000f, 0.500000f, 0.000000f), new Vector3(0.375000f, 0.444444f, 0.000000f),
            new Vector3(0.625000f, 0.444444f, 0.000000f), new Vector3(1.000000f, 0.500000f, 0.000000f), new Vector3(0.500000f, 0.555556f, 0.000000f), new Vector3(0.000000f, 1.000000f, 0.000000f), new Vector3(1.000000f, 1.000000f, 0.000000f)
        };

        private MeshFilter _targetMesh;

        private void Start()
        {
            _targetMesh = GetComponent<MeshFilter>();

            // With no MeshFilter, Start builds nothing and raises no error, so the component stays
            // without a mesh.
            if (_targetMesh != null)
            {
                var mesh = new Mesh { name = "Body Segmentation Mesh" };

                var vertices = new Vector3[VERTICES.Length];
                var triangles = new int[TRIANGLES.Length];
                // The tables are copied into new arrays so the mesh never holds the static arrays
                // themselves.
                System.Array.Copy(TRIANGLES, triangles, TRIANGLES.Length);
                System.Array.Copy(VERTICES, vertices, VERTICES.Length);

                // Vertices go first because Unity checks triangle indices against the vertex count
                // already set.
                mesh.vertices = vertices;
                mesh.triangles = triangles;
                _targetMesh.mesh = mesh;
                _targetMesh.mesh.RecalculateBounds();
            }
        }

        public override bool isMirrored
        {
            set
            {
                base.isMirrored = value;
            }
        }

        public override Mediapipe.Unity.RotationAngle rotationAngle
        {
            set
            {
                base.rotationAngle = value;
            }
        }

        /// <summary>
        /// This only forwards the landmarks. The mesh built in Start is not changed.
        /// </summary>
        public void Draw(IReadOnlyList<Mediapipe.NormalizedLandmark> target, bool visualizeZ = false)
        {
            ActivateFor(target);
        }

        public void Draw(NormalizedLandmarkList target, bool visualizeZ = false)
        {
        }

        public void Draw(IReadOnlyList<Mediapipe.Tasks.Components.Containers.NormalizedLandmark> target, bool visualizeZ = false)
        {
            ActivateFor(target);
        }

        public void Draw(NormalizedLandmarks target, bool visualizeZ = false)
        {
        }
    }
}
