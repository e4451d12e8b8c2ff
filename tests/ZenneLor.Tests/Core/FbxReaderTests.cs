/*
 * Builds a one-triangle ASCII FBX in memory whose model carries a mirroring GeometricScaling of
 * (-1,1,1), reads it with FbxReader.Read, and checks that the smoothed normal at the triangle's
 * first corner lies on the same side as the triangle's own winding.
 */
using System.Numerics;
using System.Text;
using VelvoVo.ZenneLor.Core.Models;
using Xunit;

namespace ZenneLor.Tests.Core;

public class FbxReaderTests
{
    [Fact]
    public void Normals_smoothed_under_a_mirroring_geometric_scale_face_the_way_the_reversed_triangle_does()
    {
        // A negative polygon index ends a polygon and stores the bitwise complement of the vertex,
        // so -3 is vertex 2; each Connections line links a child to a parent, with 0 as the scene
        // root.
        const string fbx = """
            FBXHeaderExtension:  {
                FBXVersion: 7400
            }
            Objects:  {
                Geometry: 1, "Geometry::Tri", "Mesh" {
                    Vertices: *9 {
                        a: 0.0,0.0,0.0,1.0,0.0,0.0,0.0,1.0,0.0
                    }
                    PolygonVertexIndex: *3 {
                        a: 0,1,-3
                    }
                }
                Model: 2, "Model::Tri", "Mesh" {
                    Properties70:  {
                        P: "GeometricScaling", "Vector3D", "Vector", "",-1.0,1.0,1.0
                    }
                }
            }
            Connections:  {
                C: "OO",1,2
                C: "OO",2,0
            }
            """;

        var mesh = FbxReader.Read(Encoding.UTF8.GetBytes(fbx), "Tri", null!).Meshes.Single();

        int[] triangle = mesh.Submeshes.Single();
        // The corners are taken in the order the submesh lists them, so the winding check holds
        // whatever order the reader emits.
        Vector3 a = mesh.Positions[triangle[0]], b = mesh.Positions[triangle[1]], c = mesh.Positions[triangle[2]];
        Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), mesh.Normals[triangle[0]]) > 0);
    }
}
