/*
 * Helper math for the garland glow: a clamp that maps non-finite input to the lower bound, a
 * per-mode brightness curve over time, and a phase derived from world position so neighbouring
 * strings are offset in time.
 */
using System;

namespace FeylightBloom
{
    public static class BloomMath
    {
        public static readonly string[] Names = { "Hearthglow", "Moonbreath", "Firefly Dance", "Wisp Waltz", "Starlit Shimmer" };

        /// <summary>
        /// NaN and both infinities return lo, so Clamp(+∞, 0, 4) yields 0, not 4.
        /// </summary>
        public static float Clamp(float x, float lo, float hi)
        { return float.IsNaN(x) || float.IsInfinity(x) ? lo : Math.Max(lo, Math.Min(hi, x)); }

        public static float Sample(int mode, float t, float phase, float along)
        {
            switch (mode) {
                case 1: return 0.02f + 0.98f * (float)(0.5 + 0.5 * Math.Sin(t * 0.8 + phase + along * 3.14159265));
                case 2: float p = (float)(0.5 + 0.5 * Math.Sin(t * (0.9 + 0.3 * Math.Sin(phase + along * 11)) + phase + along * 17)); return 0.015f + 0.985f * p * p * p * p;
                case 3: float flow = (float)(0.5 + 0.5 * Math.Sin(t * 1.2 - along * 6.2831853 + phase)); return 0.02f + 0.98f * flow * flow * flow;
                case 4: return 0.04f + 0.48f * (float)(1.0 + Math.Sin(t * 0.73 + phase + along * 5) * Math.Sin(t * 1.09 + along * 9));
                default: return 1f;
            }
        }

        public static float PositionPhase(float x, float y, float z)
        {
            double raw = (Math.Sin(x * 12.9898 + y * 37.719 + z * 78.233) * 43758.5453) % 1.0;
            // The remainder can be negative, so it is shifted into [0, 1) before scaling; raw
            // −0.25 becomes 0.75, giving about 4.71 radians.
            return (float)(((raw + 1.0) % 1.0) * 6.2831853);
        }
    }
}
