using System.Numerics;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>Where an FBX object stands — its plain placement plus the offsets and pivots that move it around it.</summary>
/// <remarks>
/// The position takes the rotation and scaling offsets and pivots into account. Pre and post
/// rotations and the rotation order only apply when the object's rotation is active.
/// </remarks>
internal sealed class FbxPlacement
{
    readonly Vector3 _rotationOffset;
    readonly Vector3 _rotationPivot;
    readonly Vector3 _scalingOffset;
    readonly Vector3 _scalingPivot;
    readonly Quaternion _before;
    readonly Quaternion _after;
    readonly int _order;

    public Vector3 Translation { get; }
    public Vector3 Rotation { get; }
    public Vector3 Scaling { get; }

    public FbxPlacement(FbxProperties properties)
    {
        Translation = properties.Vector("Lcl Translation");
        Rotation = properties.Vector("Lcl Rotation");
        Scaling = properties.Vector("Lcl Scaling", Vector3.One);

        _rotationOffset = properties.Vector("RotationOffset");
        _rotationPivot = properties.Vector("RotationPivot");
        _scalingOffset = properties.Vector("ScalingOffset");
        _scalingPivot = properties.Vector("ScalingPivot");
        if (properties.Number("RotationActive") != 0)
        {
            _order = (int)properties.Number("RotationOrder");
            _before = Turn(properties.Vector("PreRotation"), 0);
            _after = Quaternion.Conjugate(Turn(properties.Vector("PostRotation"), 0));
        }
        else
        {
            _order = 0;
            _before = _after = Quaternion.Identity;
        }
    }

    /// <summary>The rotation an object holds once its own angles are laid over its pre and post rotations — the one for its animated angles, too.</summary>
    public Quaternion RotationFor(Vector3 degrees) => Quaternion.Normalize(_before * Turn(degrees, _order) * _after);

    /// <summary>Where an object stands once its parts move around their pivots.</summary>
    public Vector3 PositionFor(Vector3 translation, Quaternion rotation, Vector3 scaling)
    {
        var scaled = _scalingOffset + _scalingPivot - _rotationPivot - scaling * _scalingPivot;
        return translation + _rotationOffset + _rotationPivot + Vector3.Transform(scaled, rotation);
    }

    /// <summary>An euler angle as a rotation, with the axes combined in the file's own order.</summary>
    public static Quaternion Turn(Vector3 degrees, int order = 0)
    {
        var x = Quaternion.CreateFromAxisAngle(Vector3.UnitX, degrees.X * MathF.PI / 180);
        var y = Quaternion.CreateFromAxisAngle(Vector3.UnitY, degrees.Y * MathF.PI / 180);
        var z = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, degrees.Z * MathF.PI / 180);
        return order switch
        {
            1 => y * z * x, // XZY: X is applied first and Y last
            2 => x * z * y,
            3 => z * x * y,
            4 => y * x * z,
            5 => x * y * z,
            _ => z * y * x
        };
    }
}
