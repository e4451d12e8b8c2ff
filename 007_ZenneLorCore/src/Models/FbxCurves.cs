using System;
using System.Linq;
using System.Numerics;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>
/// The three axis curves of one curve node. The axis link makes each a
/// Lcl Translation, Lcl Rotation, or Lcl Scaling axis; and a curve that
/// holds its value is not written, so an axis left out of the node is
/// one the transform holds the whole length of the take.
/// </summary>
internal sealed class FbxCurves {
    private readonly FbxCurve[] _axes = new FbxCurve[3];
    // What each axis holds, for a transform that is not animated on it
    private readonly float?[] _otherwise = new float?[3];
    public System.Collections.Generic.IEnumerable<FbxCurve> Curves => _axes.Where(curve => curve != null);

    public static FbxCurves Read(FbxScene scene, FbxNode node) {
        var curves = new FbxCurves();
        var axes = new[] { "d|X", "d|Y", "d|Z" };
        var properties = new FbxProperties(node.Find("Properties70"), null);
        for (int i = 0; i < axes.Length; i++)
            if (properties.Has(axes[i])) curves._otherwise[i] = (float)properties.Number(axes[i], 0);
        foreach (FbxScene.Link link in scene.ChildrenOf(node.Long(0))) {
            FbxNode curve = scene.Find(link.Id);
            if (curve?.Name != "AnimationCurve" || link.Property == null) continue;
            int axis = Math.Max(0, Array.IndexOf(axes, link.Property));
            curves._axes[axis] = FbxCurve.Read(curve) ?? curves._axes[axis];
        }
        return curves.Curves.Any() ? curves : null;
    }

    /// <summary>
    /// The channel as it stands at a moment, an axis the curve leaves out
    /// falling back to what the transform holds, else to the rest pose
    /// </summary>
    public Vector3 At(double ticks, Vector3 rest) {
        return new Vector3(ValueAt(0, ticks, rest.X), ValueAt(1, ticks, rest.Y), ValueAt(2, ticks, rest.Z));
    }

    private float ValueAt(int axis, double ticks, float rest) {
        return _axes[axis] != null ? _axes[axis].At(ticks) : _otherwise[axis] ?? rest;
    }
}
