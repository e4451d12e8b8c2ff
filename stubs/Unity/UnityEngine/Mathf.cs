// Stand-in for Unity's UnityEngine.Mathf (Unity is not on this machine).
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Rad2Deg = 180f / PI;
        /// <summary>
        /// Deg2Rad is internal in this stub, while Unity exposes Mathf.Deg2Rad as public.
        /// </summary>
        internal const float Deg2Rad = PI / 180f;

        public static float Abs(float f) => Math.Abs(f);

        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);

        public static float Sin(float f) => MathF.Sin(f);

        public static float Cos(float f) => MathF.Cos(f);

        public static float Asin(float f) => MathF.Asin(f);

        public static float Pow(float f, float p) => MathF.Pow(f, p);

        public static float Exp(float power) => MathF.Exp(power);

        public static float Log(float f) => MathF.Log(f);

        public static float Log(float f, float p) => MathF.Log(f, p);

        public static float Floor(float f) => MathF.Floor(f);

        public static int FloorToInt(float f) => (int)MathF.Floor(f);

        public static float Round(float f) => MathF.Round(f);

        public static int RoundToInt(float f) => (int)MathF.Round(f);

        /// <summary>
        /// This stub has only two-argument Min and Max, while Unity also offers overloads that take
        /// any number of values.
        /// </summary>
        public static float Min(float a, float b) => a < b ? a : b;

        public static int Min(int a, int b) => a < b ? a : b;

        public static float Max(float a, float b) => a > b ? a : b;

        public static int Max(int a, int b) => a > b ? a : b;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);

        public static float GammaToLinearSpace(float value) =>
            value <= 0.04045f ? value / 12.92f : MathF.Pow((value + 0.055f) / 1.055f, 2.4f);

        public static float LinearToGammaSpace(float value) =>
            value <= 0.0031308f ? value * 12.92f : 1.055f * MathF.Pow(value, 1f / 2.4f) - 0.055f;
    }
}
