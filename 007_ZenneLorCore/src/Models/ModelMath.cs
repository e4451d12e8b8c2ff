using System;
using System.Collections.Generic;
using System.Numerics;
using VelvoVo.ZenneLor.Contracts.Models;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>
/// The arithmetic a model is read and written with.
/// </summary>
public static class ModelMath
{
    /// <summary>A transform, scale first, then turned, then moved.</summary>
    public static Matrix4x4 Matrix(Vector3 position, Quaternion rotation, Vector3 scale)
    {
        var trs = Matrix4x4.CreateScale(scale) * Matrix4x4.CreateFromQuaternion(rotation);
        trs.Translation = position;
        return trs;
    }

    public static Matrix4x4 Matrix(ModelObjectDto item) => Matrix(item.Position, item.Rotation, item.Scale);

    /// <summary>Where each item lands, the parent dealt with before the child.</summary>
    public static Matrix4x4[] RestMatrices(IReadOnlyList<ModelObjectDto> objects)
    {
        var worlds = new Matrix4x4[objects.Count];
        for (var i = 0; i < objects.Count; i++)
        {
            var local = Matrix(objects[i]);
            worlds[i] = objects[i].Parent >= 0 ? local * worlds[objects[i].Parent] : local;
        }
        return worlds;
    }

    /// <summary>
    /// The matrix a normal is turned by to stay crossing its surface: the inverse transpose
    /// of the matrix without its translation, or the matrix itself when it has no inverse.
    /// </summary>
    public static Matrix4x4 NormalMatrix(Matrix4x4 matrix)
    {
        matrix.Translation = Vector3.Zero;
        matrix.M44 = 1;
        return Matrix4x4.Invert(matrix, out var inverse) ? Matrix4x4.Transpose(inverse) : matrix;
    }

    public static Vector3 Normalized(Vector3 vector)
    {
        var length = vector.Length();
        return length > 1e-20f ? vector / length : Vector3.UnitY;
    }

    // ---- Facing the other way ---------------------------------------------------

    /// <summary>
    /// Turns the whole model to face the other way.
    ///
    /// Everything is flipped together — positions, normals, skins, blend shapes, resting
    /// places and the motion played over them — because flipping any one of them alone
    /// tears the model apart. Mirroring turns every triangle inside out, so their corners
    /// are put in the opposite order as well.
    ///
    /// A list that several items share is flipped only once.
    /// </summary>
    public static void MirrorX(ModelDto model)
    {
        var flipped = new HashSet<Array>();

        foreach (var mesh in model.Meshes)
        {
            MirrorX(mesh.Positions, flipped);
            MirrorX(mesh.Normals, flipped);

            foreach (var shape in mesh.BlendShapes)
            {
                MirrorX(shape.Positions, flipped);
                MirrorX(shape.Normals, flipped);
            }

            // A triangle faces the other way when its corners are taken in reverse order.
            foreach (var submesh in mesh.Submeshes)
                if (flipped.Add(submesh))
                    Array.Reverse(submesh);
        }

        foreach (var item in model.Objects)
        {
            item.Position = MirrorX(item.Position);
            item.Rotation = MirrorX(item.Rotation);

            if (item.Skin is not null && flipped.Add(item.Skin.BindPoses))
                for (var i = 0; i < item.Skin.BindPoses.Length; i++)
                    item.Skin.BindPoses[i] = MirrorX(item.Skin.BindPoses[i]);
        }

        foreach (var animation in model.Animations)
            foreach (var track in animation.Tracks)
                MirrorX(track);
    }

    private static void MirrorX(Vector3[]? vectors, HashSet<Array> flipped)
    {
        if (vectors is null || !flipped.Add(vectors))
            return;

        for (var i = 0; i < vectors.Length; i++)
            vectors[i].X = -vectors[i].X;
    }

    private static Vector3 MirrorX(Vector3 vector) => new(-vector.X, vector.Y, vector.Z);

    private static Quaternion MirrorX(Quaternion rotation) => new(rotation.X, -rotation.Y, -rotation.Z, rotation.W);

    /// <summary>The matrix mirrored on both sides, so that it takes mirrored points to mirrored points.</summary>
    private static Matrix4x4 MirrorX(Matrix4x4 matrix)
    {
        matrix.M12 = -matrix.M12;
        matrix.M13 = -matrix.M13;
        matrix.M14 = -matrix.M14;
        matrix.M21 = -matrix.M21;
        matrix.M31 = -matrix.M31;
        matrix.M41 = -matrix.M41;
        return matrix;
    }

    /// <summary>Only positions and rotations lean to one side, and only those take a flip.</summary>
    private static void MirrorX(ModelTrackDto track)
    {
        if (track.Target == ModelTrackTarget.Position)
            for (var i = 0; i < track.Values.Length; i += 3)
                track.Values[i] = -track.Values[i];

        if (track.Target == ModelTrackTarget.Rotation)
            for (var i = 0; i < track.Values.Length; i += 4)
            {
                track.Values[i + 1] = -track.Values[i + 1];
                track.Values[i + 2] = -track.Values[i + 2];
            }
    }

    /// <summary>
    /// Normals that make a surface read as smooth. Faces around a corner are weighted by
    /// their size, and vertices that share a place share a normal.
    /// </summary>
    public static Vector3[] SmoothNormals(Vector3[] positions, IEnumerable<int[]> submeshes, int[]? shared = null)
    {
        shared ??= SharedPlaces(positions);

        var corners = 0;
        foreach (var place in shared)
            corners = Math.Max(corners, place + 1);

        var totals = new Vector3[corners];
        foreach (var submesh in submeshes)
        {
            for (var i = 0; i + 2 < submesh.Length; i += 3)
            {
                var a = positions[submesh[i]];
                var b = positions[submesh[i + 1]];
                var c = positions[submesh[i + 2]];
                var facing = Vector3.Cross(b - a, c - a);
                totals[shared[submesh[i]]] += facing;
                totals[shared[submesh[i + 1]]] += facing;
                totals[shared[submesh[i + 2]]] += facing;
            }
        }

        var normals = new Vector3[positions.Length];
        for (var i = 0; i < normals.Length; i++)
            normals[i] = Normalized(totals[shared[i]]);

        return normals;
    }

    /// <summary>One corner for every distinct position, so vertices at the same place are treated as one.</summary>
    private static int[] SharedPlaces(Vector3[] positions)
    {
        var corners = new Dictionary<Vector3, int>(positions.Length);
        var shared = new int[positions.Length];
        for (var i = 0; i < positions.Length; i++)
        {
            if (!corners.TryGetValue(positions[i], out var corner))
            {
                corner = corners.Count;
                corners.Add(positions[i], corner);
            }
            shared[i] = corner;
        }
        return shared;
    }

    /// <summary>A linear colour value in sRGB, clamped to the range 0 to 1.</summary>
    public static float ToSrgb(float linear)
    {
        var value = Math.Clamp(linear, 0f, 1f);
        return value <= 0.0031308f ? value * 12.92f : 1.055f * MathF.Pow(value, 1 / 2.4f) - 0.055f;
    }

    public static float ToLinear(float srgb)
    {
        var value = Math.Clamp(srgb, 0f, 1f);
        return value <= 0.04045f ? value / 12.92f : MathF.Pow((value + 0.055f) / 1.055f, 2.4f);
    }
}
