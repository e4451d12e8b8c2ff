// Stand-in for Unity's legacy UnityEngine.Animation, AnimationClip, AnimationCurve and Keyframe (Unity is not on this machine).
// They hold their clips and curves; nothing is played.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Animation : Behaviour
    {
        private readonly Dictionary<string, AnimationClip> _clips = new Dictionary<string, AnimationClip>();

        public AnimationClip clip { get; set; }

        public bool playAutomatically { get; set; } = true;

        public AnimationCullingType cullingType { get; set; }

        /// <summary>
        /// Only records the clip; nothing plays here, unlike Unity.
        /// </summary>
        public void AddClip(AnimationClip clip, string newName) => _clips[newName] = clip;
    }

    public sealed class AnimationClip : Object
    {
        private readonly Dictionary<(string, Type, string), AnimationCurve> _curves = new Dictionary<(string, Type, string), AnimationCurve>();

        public bool legacy { get; set; }

        public WrapMode wrapMode { get; set; }

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) =>
            _curves[(relativePath, type, propertyName)] = curve;
    }

    public sealed class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = (Keyframe[])keys.Clone();
        }

        /// <summary>
        /// Returns the stored array itself, whereas Unity's getter returns a copy, so element edits
        /// here change the curve without reassigning.
        /// </summary>
        public Keyframe[] keys { get; set; }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }

        public float time { get; set; }

        public float value { get; set; }

        public float inTangent { get; set; }

        public float outTangent { get; set; }
    }

    public enum WrapMode
    {
        Loop = 2
    }

    public enum AnimationCullingType
    {
        AlwaysAnimate = 0
    }
}
