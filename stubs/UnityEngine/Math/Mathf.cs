// Stand-in for Unity's Mathf and Random, written from the plugin's calls: not the engine.
using System;
namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI, Deg2Rad = PI / 180f, Epsilon = float.Epsilon;
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Round(float f) => (float)Math.Round(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Sign(float f) => f >= 0 ? 1 : -1;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0;
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t); t = -2 * t * t * t + 3 * t * t;
            return to * t + from * (1 - t);
        }
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0, length);
        public static float MoveTowards(float current, float target, float maxDelta)
            => Math.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;

        // Improved gradient noise on a unit lattice, shifted and scaled into [0, 1].
        static readonly int[] perm = Permutation();
        static int[] Permutation()
        {
            var p = new int[512]; for (int i = 0; i < 256; i++) p[i] = i;
            uint s = 0x9E3779B9;
            // The table is shuffled from a fixed seed, so the noise repeats between runs but does
            // not give the same numbers as Unity's PerlinNoise for the same inputs.
            for (int i = 255; i > 0; i--) { s = s * 1664525 + 1013904223; int j = (int)((s >> 8) % (uint)(i + 1)); (p[i], p[j]) = (p[j], p[i]); }
            for (int i = 0; i < 256; i++) p[i + 256] = p[i];
            return p;
        }
        static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);
        static double Grad(int h, double x, double y) => ((h & 1) == 0 ? x : -x) + ((h & 2) == 0 ? y : -y);
        public static float PerlinNoise(float x, float y)
        {
            double fx = Math.Floor(x), fy = Math.Floor(y), dx = x - fx, dy = y - fy, u = Fade(dx), v = Fade(dy);
            int X = (int)((long)fx & 255), Y = (int)((long)fy & 255), a = perm[X] + Y, b = perm[X + 1] + Y;
            double n0 = Grad(perm[a], dx, dy) + u * (Grad(perm[b], dx - 1, dy) - Grad(perm[a], dx, dy));
            double n1 = Grad(perm[a + 1], dx, dy - 1) + u * (Grad(perm[b + 1], dx - 1, dy - 1) - Grad(perm[a + 1], dx, dy - 1));
            // The result is clamped into [0, 1] in this stub, while Unity's PerlinNoise can return
            // values slightly below 0 or above 1.
            return Clamp01((float)((n0 + v * (n1 - n0)) * 0.5 + 0.5));
        }
    }

    // Named by the plugin's using-alias only.
    public static class Random {}
}
