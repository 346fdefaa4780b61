/*
 * Fixed-point curves for sand slowdown, sinking, smoke stage, bubble top detection and surface
 * extent.
 */
using BoplFixedMath;

namespace BelteVo
{
    public static class SurfaceRules
    {
        public static Fix ControlledInverseMass { get { return (Fix)0.0001; } }
        /// <summary>
        /// Gives 0.8 for the first 2 seconds, then falls linearly to 0.5 at 3 seconds; 2.5 s gives
        /// 0.65.
        /// </summary>
        public static Fix SandMultiplier(Fix seconds) { return Fix.Lerp((Fix)0.8, (Fix)0.5, Fix.Clamp(seconds - (Fix)2L, Fix.Zero, Fix.One)); }
        /// <summary>
        /// Gives 0 until 2 seconds and 1 at 5 seconds; 3.5 s gives 0.5.
        /// </summary>
        public static float SinkFraction(Fix seconds) { return (float)Fix.Clamp((seconds-(Fix)2L)/(Fix)3L, Fix.Zero, Fix.One); }
        public static int SmokeStage(Fix seconds) { return 1 + (int)(long)Fix.Clamp(seconds, Fix.Zero, (Fix)4L); }
        public static bool BubbleTop(Vec2 normal, Vec2 platformUp) { return normal.y >= (Fix)0.45 && Vec2.Dot(normal, platformUp) >= (Fix)0.5; }
        public static Fix FullExtent(double inner, double radius, double scale, double stretch, double newRadius)
        { return (Fix)((inner+radius)*scale*stretch-newRadius); }
    }
}
