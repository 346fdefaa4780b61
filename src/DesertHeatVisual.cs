/*
 * Pure functions shaping the heat effect: a fade envelope over a 10-unit wave, and three sine
 * patterns over u, v and time.
 */
using System;

namespace BelteVo
{
    public static class DesertHeatVisual
    {
        public static float Intensity(double age)
        {
            // A trapezoid that rises over the first 0.65, holds at 1, and falls over the last
            // 0.65. Age 0.325 gives 0.5, age 5 gives 1, and ages outside 0..10 give 0.
            return (float)Math.Max(
                0.0,
                Math.Min(1.0, Math.Min(age / 0.65, (10.0 - age) / 0.65))
            );
        }

        public static float Offset(double u, double v, double time)
        {
            // Amplitude scales from 0.35 at v = 1 to 1 at v = 0, with a total peak near 0.006.
            return (float)(
                (.35 + .65 * (1.0 - v)) * (
                    Math.Sin(v * 52.0 + time * 3.8 + Math.Sin(u * 11.0 - time) * .8) * .0042
                    + Math.Sin(v * 89.0 - time * 5.1 + u * 8.0) * .0018
                )
            );
        }

        public static float Band(double u, double v, double time)
        {
            return (float)(
                .5 + .5 * Math.Sin(
                    v * 46.0 + Math.Sin(u * 9.0 + time * 1.4) * 1.7 - time * 2.8
                )
            );
        }

        public static float Haze(double u, double v, double time)
        {
            double line = Math.Max(
                0.0,
                Math.Sin(
                    v * 30.0 + Math.Sin(u * 8.0 + time * 1.1) * 1.4 - time * 2.2
                )
            );
            // Clamping to non-negative and raising to the fourth power narrows each crest into a
            // thin line.
            return (float)(line * line * line * line);
        }
    }
}
