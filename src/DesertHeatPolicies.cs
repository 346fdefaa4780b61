/*
 * Pure math for the desert heat effect, with no engine state. HeatCaptureOrientation flips a
 * capture rectangle when the origin is at the top. HeatMeshPolicy sizes a distortion mesh and
 * shifts its horizontal texture coordinate. HeatMiragePolicy computes banded mirage offsets,
 * capture size limits and refresh timing. The offsets are sine waves scrolled by time and scaled
 * by an envelope of strength and exposure that falls to zero near the top and bottom. Each refresh
 * check redraws when time goes backwards, after a thirtieth of a second, or when strength moves
 * past a threshold.
 */
using System;

namespace BelteVo
{
    public static class HeatCaptureOrientation
    {
        public static float Start(float bottom, bool topOrigin) { return topOrigin ? 1f - bottom : bottom; }
        public static float Height(float height, bool topOrigin) { return topOrigin ? -height : height; }
    }

    public static class HeatMeshPolicy
    {
        /// <summary>
        /// A 6x48 grid has 7x49 = 343 shared vertices, but 4x6x48 = 1152 are submitted, four per
        /// cell.
        /// </summary>
        public const int Columns = 6, Rows = 48, VertexCount = (Columns + 1) * (Rows + 1), SubmittedVertices = 4 * Columns * Rows;
        public static bool NeedsRefresh(float time, float previous, float strength, float lastStrength, bool flipped) { return flipped || time < previous || time - previous >= 1f / 30f || Math.Abs(strength - lastStrength) > .06f; }
        public static float SampleU(float u, float v, float time, float strength, float exposure)
        {
            // Edge reaches 1 at a thirtieth of the width from either side, so u = 0.01 gets 0.3 of
            // the distortion and the borders get none.
            float edge = Math.Max(0, Math.Min(1, Math.Min(u, 1 - u) * 30f));
            float distortion = DesertHeatVisual.Offset(u, v, time) * strength * exposure * edge;
            return Math.Max(0, Math.Min(1, u + distortion));
        }
    }

    public static class HeatMiragePolicy
    {
        public const int Bands = 128, MaxWidth = 1600, MaxHeight = 900;
        public const float HudMargin = .06f;
        private static float Clamp(float x, float a, float b) { return Math.Max(a, Math.Min(b, x)); }
        /// <summary>
        /// Smoothstep 3x^2 - 2x^3 on x clamped to [0, 1].
        /// </summary>
        private static float Smooth(float x) { x = Clamp(x, 0, 1); return x * x * (3 - 2 * x); }
        public static float Envelope(float v, float strength, float exposure)
        {
            // Distortion fades in for v from 0.06 to 0.14 and out from 0.86 to 0.94. It is halved
            // toward v = 1 and keeps 30% at zero exposure.
            return Clamp(strength, 0, 1) * (.30f + .70f * Clamp(exposure, 0, 1)) *
                (1 - .50f * v) * Smooth((v - HudMargin) / .08f) * Smooth((.94f - v) / .08f);
        }
        public static float OffsetU(float v, float time, float strength, float exposure)
        {
            double y = v - time * .13;
            double heat = Math.Sin(y * 28 + Math.Sin(y * 9 + time * .6) * .65);
            double detail = Math.Sin(y * 57 + time * .8);
            return (float)(heat * .0062 + detail * .0018) * Envelope(v, strength, exposure);
        }
        public static float OffsetV(float v, float time, float strength, float exposure)
        {
            double y = v - time * .13;
            return (float)(Math.Sin(y * 23 + time * 1.7) * .0014 + Math.Sin(y * 49 - time * .5) * .0005) * Envelope(v, strength, exposure);
        }
        public static float SourceV(int band, float time, float strength, float exposure)
        {
            // Band 0 is the top band, centred at v = 1 - 0.5/128. Its source row starts at 1 -
            // 1/128 plus the vertical offset, clamped so that a whole band always fits.
            float v = 1 - (band + .5f) / Bands;
            return Clamp(1 - (band + 1f) / Bands + OffsetV(v, time, strength, exposure), 0f, 1f - 1f / Bands);
        }
        /// <summary>
        /// Band 64 of a 900-pixel height starts at pixel 450.
        /// </summary>
        public static int PixelBoundary(int band, int height) { return (int)Math.Round((double)band * height / Bands, MidpointRounding.AwayFromZero); }
        private static double Scale(int w, int h)
        {
            // The capture is scaled down to fit 1600x900 and never up, so 3200x1800 gives a scale
            // of 0.5 and a 1600x900 capture.
            return Math.Min(1, Math.Min(MaxWidth / (double)Math.Max(1, w), MaxHeight / (double)Math.Max(1, h)));
        }
        public static int CaptureWidth(int w, int h) { return Math.Max(1, (int)Math.Round(Math.Max(1, w) * Scale(w, h))); }
        public static int CaptureHeight(int w, int h) { return Math.Max(1, (int)Math.Round(Math.Max(1, h) * Scale(w, h))); }
        public static bool NeedsRefresh(float time, float previous, float strength, float previousStrength) { return time < previous || time - previous >= 1 / 30f || Math.Abs(strength - previousStrength) > .04f; }
    }
}
