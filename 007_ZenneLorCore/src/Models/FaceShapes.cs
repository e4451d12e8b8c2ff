using System;
using System.Collections.Generic;
using System.Linq;

namespace VelvoVo.ZenneLor.Core.Models
{
    /// <summary>
    /// Canonical ARKit face-shape names, keyed so case and punctuation do not matter.
    /// </summary>
    public static class FaceShapes
    {
        /// <summary>
        /// The canonical shape a blend-shape string refers to, or null. Accepts a dotted path,
        /// of which the last segment is used, or a bare token.
        /// </summary>
        public static string Find(string blendShape)
        {
            if (string.IsNullOrEmpty(blendShape)) return null;
            var token = blendShape.Substring(blendShape.LastIndexOf('.') + 1);
            return Known.TryGetValue(KeyOf(token), out var shape) ? shape : null;
        }

        private static string KeyOf(string name) => new string(name
            .Where(char.IsLetterOrDigit)
            .ToArray()).ToLowerInvariant();

        private static Dictionary<string, string> BuildKnown()
        {
            var known = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var shape in Single)
            {
                known[KeyOf(shape)] = shape;
            }
            foreach (var shape in Paired)
            {
                known[KeyOf(shape + "Left")] = shape + "Left";
                known[KeyOf(shape + "Right")] = shape + "Right";
                // The short L/R spelling maps to the same shapes.
                known[KeyOf(shape + "L")] = shape + "Left";
                known[KeyOf(shape + "R")] = shape + "Right";
            }
            return known;
        }

        private static readonly string[] Single =
        {
            "browInnerUp",
            "cheekPuff",
            "jawForward",
            "jawLeft",
            "jawOpen",
            "jawRight",
            "mouthClose",
            "mouthFunnel",
            "mouthLeft",
            "mouthPucker",
            "mouthRight",
            "mouthRollLower",
            "mouthRollUpper",
            "mouthShrugLower",
            "mouthShrugUpper",
        };

        private static readonly string[] Paired =
        {
            "browDown",
            "browOuterUp",
            "cheekSquint",
            "eyeBlink",
            "eyeLookDown",
            "eyeLookIn",
            "eyeLookOut",
            "eyeLookUp",
            "eyeSquint",
            "eyeWide",
            "mouthDimple",
            "mouthFrown",
            "mouthLowerDown",
            "mouthPress",
            "mouthSmile",
            "mouthStretch",
            "mouthUpperUp",
            "noseSneer",
        };

        private static readonly Dictionary<string, string> Known = BuildKnown();
    }
}
