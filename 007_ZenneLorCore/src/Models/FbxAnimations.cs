/*
 * Turns each animation stack of a parsed FBX scene into a clip on the model. CurvesOf gathers a
 * stack's curve nodes, keyed by the object and property they drive. Read spans the clip from the
 * earliest key to the latest, and Sampler spreads evenly spaced times over that span. AddTracks
 * evaluates each driven object at every time, either into local position, rotation and scale, or
 * into blend-shape weights for a deformer. AddTrack keeps a track only if it moves away from the
 * object's rest values, and tracks point at objects by the index FbxObjects reports in the model's
 * object list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using VelvoVo.ZenneLor.Contracts.Models;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>
/// Reading animations out of one FBX document. Each animation stack becomes
/// one clip named after the stack. Its curves are sampled at a fixed rate
/// into tracks on the model's objects and blend shapes.
/// </summary>
internal sealed class FbxAnimations {

    /// <summary>
    /// FBX time units per second; key times and TicksAt convert between these ticks and the clip's
    /// seconds.
    /// </summary>
    private const double TicksPerSecond = 46186158000;
    private const float SamplesPerSecond = 30f;
    /// <summary>
    /// Upper bound in seconds; a stack spanning longer than this, or spanning no time at all,
    /// produces no clip.
    /// </summary>
    private const float LongestTake = 600f;

    /// <summary>
    /// Fixed-rate sample grid for one clip, in seconds from the clip start, with a way back to file
    /// ticks.
    /// </summary>
    private sealed class Sampler {
        private readonly double _start;
        public Sampler(double start, float duration) {
            _start = start;
            // The small subtraction stops float error from adding a frame, so a 1 second clip
            // gives ceil(29.999) = 30 frames rather than 31, while any positive span gets at least
            // one.
            int frames = Math.Max(1, (int)Math.Ceiling(duration * SamplesPerSecond - 0.001f));
            // One more time than frames, so both ends are sampled: 30 frames give the 31 times 0,
            // 1/30, ..., 1.
            Times = new float[frames + 1];
            for (int i = 0; i <= frames; i++) Times[i] = duration * i / frames;
        }
        public float[] Times { get; }
        /// <summary>
        /// Maps a sample back to absolute ticks by adding the stack's first key time, which is the
        /// form the curves are evaluated in.
        /// </summary>
        public double TicksAt(int index) { return _start + Times[index] * TicksPerSecond; }
    }

    private readonly FbxScene _scene;
    private readonly ModelDto _model;
    private readonly FbxObjects _objects;

    public FbxAnimations(FbxScene scene, ModelDto model, FbxObjects objects) {
        _scene = scene;
        _model = model;
        _objects = objects;
    }

    public void Read() {
        foreach (FbxNode stack in _scene.All("AnimationStack")) {
            Dictionary<(long Id, string Property), FbxCurves> curves = CurvesOf(stack);
            if (curves.Count == 0) continue;
            double start = curves.Values.SelectMany(axes => axes.Curves).Min(c => c.Start);
            float duration = (float)((curves.Values.SelectMany(axes => axes.Curves).Max(c => c.End) - start) / TicksPerSecond);
            if (duration <= 0 || duration > LongestTake) continue;
            var animation = new ModelAnimationDto { Name = FbxScene.NameOf(stack), Duration = duration };
            var sampler = new Sampler(start, duration);
            // One pass per driven object, since a model's translation, rotation and scale arrive
            // under separate keys and are combined there.
            foreach (long id in curves.Keys.Select(key => key.Id).Distinct().ToList()) AddTracks(animation, sampler, id, curves);
            // Stacks whose curves all stay at rest add nothing to the model.
            if (animation.Tracks.Count > 0) _model.Animations.Add(animation);
        }
    }

    /// <summary>
    /// The curve nodes of a stack, by what they drive. Between them the
    /// connection carries the model, the deformer, or node attribute, and
    /// the property ("Lcl Translation", "DeformPercent")
    /// </summary>
    private Dictionary<(long Id, string Property), FbxCurves> CurvesOf(FbxNode stack) {
        var curves = new Dictionary<(long, string), FbxCurves>();
        foreach (FbxNode node in _scene.ChildrenOf(stack.Long(0), "AnimationLayer").SelectMany(layer => _scene.ChildrenOf(layer.Long(0), "AnimationCurveNode"))) {
            // A curve node can hang off several parents; only links that name a property say what
            // it animates.
            foreach (FbxScene.Link link in _scene.ParentsOf(node.Long(0)).Where(link => link.Property != null)) {
                // The first curve node found for a target and property wins, so later layers or
                // duplicate links for the same pair are skipped, and nodes that FbxCurves.Read
                // rejects are left out.
                if (curves.ContainsKey((link.Id, link.Property))) continue;
                FbxCurves axes = FbxCurves.Read(_scene, node);
                if (axes != null) curves.Add((link.Id, link.Property), axes);
            }
        }
        return curves;
    }

    private void AddTracks(ModelAnimationDto animation, Sampler sampler, long id, Dictionary<(long Id, string Property), FbxCurves> curves) {
        FbxNode o = _scene.Find(id);
        // Deformer targets only contribute blend-shape weights through DeformPercent; any other
        // property they carry is ignored.
        if (o?.Name == "Deformer") {
            if (curves.TryGetValue((id, "DeformPercent"), out FbxCurves percent))
                AddBlendShapeTracks(animation, sampler, o, percent);
            return;
        }
        // Anything other than a Model, or a model FbxObjects has no index for, gets no transform
        // tracks.
        int index = o?.Name == "Model" ? _objects.IndexOf(id) : -1;
        if (index < 0) return;
        curves.TryGetValue((id, "Lcl Translation"), out FbxCurves t);
        curves.TryGetValue((id, "Lcl Rotation"), out FbxCurves r);
        curves.TryGetValue((id, "Lcl Scaling"), out FbxCurves s);
        if (t == null && r == null && s == null) return;
        // Channels without curves fall back to the placement's static translation, rotation or
        // scaling, so a model animated only in rotation still gets full position and scale arrays.
        FbxPlacement placement = _objects.PlacementOf(id);
        ModelObjectDto item = _model.Objects[index];
        int frames = sampler.Times.Length;
        var position = new float[frames * 3];
        var rotation = new float[frames * 4];
        var scale = new float[frames * 3];
        Quaternion previous = item.Rotation;
        for (int frame = 0; frame < frames; frame++) {
            double ticks = sampler.TicksAt(frame);
            Quaternion rotate = placement.RotationFor(r?.At(ticks, placement.Rotation) ?? placement.Rotation);
            Vector3 grow = s?.At(ticks, placement.Scaling) ?? placement.Scaling;
            Vector3 place = placement.PositionFor(t?.At(ticks, placement.Translation) ?? placement.Translation, rotate, grow);
            // A quaternion q and its negation -q are the same rotation, so flipping whenever the
            // dot product with the previous key is negative keeps neighbouring keys on the same
            // side and interpolation between them takes the short way; the first key is matched
            // against the rest rotation.
            if (Quaternion.Dot(rotate, previous) < 0) rotate = -rotate;
            previous = rotate;
            // The arrays are flat, with three floats per frame for position and scale and four for
            // rotation in X, Y, Z, W order.
            place.CopyTo(position, frame * 3);
            grow.CopyTo(scale, frame * 3);
            rotation[frame * 4] = rotate.X;
            rotation[frame * 4 + 1] = rotate.Y;
            rotation[frame * 4 + 2] = rotate.Z;
            rotation[frame * 4 + 3] = rotate.W;
        }
        // Position tolerance grows with the rest distance from the origin but never drops below
        // 1e-5; a rest position 250 units out tolerates 0.0025.
        float extent = Math.Max(item.Position.Length(), 1);
        AddTrack(animation, sampler, index, ModelTrackTarget.Position, position, new[] { item.Position.X, item.Position.Y, item.Position.Z }, extent * 1e-5f);
        AddTrack(animation, sampler, index, ModelTrackTarget.Rotation, rotation, new[] { item.Rotation.X, item.Rotation.Y, item.Rotation.Z, item.Rotation.W }, 1e-5f);
        AddTrack(animation, sampler, index, ModelTrackTarget.Scale, scale, new[] { item.Scale.X, item.Scale.Y, item.Scale.Z }, 1e-5f);
    }

    private void AddBlendShapeTracks(ModelAnimationDto animation, Sampler sampler, FbxNode channel, FbxCurves percent) {
        // DeformPercent runs from 0 to 100, the wire from 0 to 1
        var weights = new float[sampler.Times.Length];
        // Each sample reads the X of the curves at that tick, so a value of 50 becomes 0.5.
        for (int frame = 0; frame < weights.Length; frame++) weights[frame] = percent.At(sampler.TicksAt(frame), Vector3.Zero).X / 100;
        // A channel can feed several meshes, and each model whose first geometry lists it gets its
        // own track, all sharing this one weights array.
        foreach (FbxNode o in _scene.All("Model")) {
            int index = _objects.IndexOf(o.Long(0));
            if (index < 0 || _model.Objects[index].BlendWeights == null) continue;
            FbxNode geometry = _scene.ChildrenOf(o.Long(0), "Geometry").FirstOrDefault();
            // The shape index is the channel's position in the list FbxMeshes.ChannelsOf returns
            // for that geometry, and it must fall within the object's blend weights.
            int shape = geometry != null ? FbxMeshes.ChannelsOf(_scene, geometry).IndexOf(channel) : -1;
            if (shape < 0 || shape >= _model.Objects[index].BlendWeights.Length) continue;
            AddTrack(animation, sampler, index, ModelTrackTarget.BlendShape, weights, new[] { _model.Objects[index].BlendWeights[shape] }, 0.0001f, shape);
        }
    }

    /// <summary>
    /// Values run frame after frame, rest.Length floats each. A track equal to rest everywhere is
    /// dropped, and one that only holds a single different pose collapses to one key at time 0.
    /// </summary>
    private static void AddTrack(ModelAnimationDto animation, Sampler sampler, int index, ModelTrackTarget target, float[] values, float[] rest, float tolerance, int shape = 0) {
        int width = rest.Length;
        if (StaysAt(values, rest, tolerance)) return;
        float[] first = values.Take(width).ToArray();
        bool constant = StaysAt(values, first, tolerance);
        animation.Tracks.Add(new ModelTrackDto {
            Object = index,
            Target = target,
            BlendShape = shape,
            Times = constant ? new[] { 0f } : sampler.Times,
            Values = constant ? first : values
        });
    }

    /// <summary>
    /// The pattern in at repeats per frame through i % at.Length, so with three-wide data, i = 4 is
    /// compared against at[1], the Y of the pose.
    /// </summary>
    private static bool StaysAt(float[] values, float[] at, float tolerance) {
        for (int i = 0; i < values.Length; i++)
            if (MathF.Abs(values[i] - at[i % at.Length]) > tolerance) return false;
        return true;
    }
}
