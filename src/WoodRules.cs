/*
 * Sets the wood rules: which model names are retired, and the fixed-point area, density, mass and
 * inertia of a board. Area is floored at 0.001 so that Density never divides by zero.
 */
using System;
using BoplFixedMath;

namespace BelteVo
{
    public static class WoodRules
    {
        // Three solid wood models are retired; CanonicalModel maps them to null.
        public static bool RetiredModel(string model) { return string.Equals(model, "madeira_circle", StringComparison.OrdinalIgnoreCase) || string.Equals(model, "madeira_rounded_square", StringComparison.OrdinalIgnoreCase) || string.Equals(model, "madeira_larga", StringComparison.OrdinalIgnoreCase); }
        public static string CanonicalModel(string model) { return RetiredModel(model) ? null : model; }

        // No wood model counts as solid.
        public static bool Solid(string model) { return false; }

        // Deterministic density derived from the board's area.
        public static Fix Area(Fix width, Fix height) { return Fix.Max((Fix)0.001, width * height); }
        /// <summary>
        /// Density is chosen so that mass equals max(10 + 0.05A, 1.5 × 7.5 × max(0.18, 0.025A)).
        /// With A = 4, that is max(10.2, 2.025) / 4 = 2.55.
        /// </summary>
        public static Fix Density(Fix width, Fix height)
        {
            Fix a = WoodRules.Area(width, height);
            Fix inc = (Fix)10 + a * (Fix)0.05, ex = Fix.Max((Fix)0.18, a * (Fix)0.025) * (Fix)7.5;
            return Fix.Max(inc, ex * (Fix)1.5) / a;
        }
        /// <summary>
        /// Mass is floored at 0.01, so even a density of 0 gives a board some mass.
        /// </summary>
        public static Fix Mass(Fix width, Fix height, Fix density) { return Fix.Max((Fix)0.01, Area(width, height) * density); }
        /// <summary>
        /// Uses the solid-rectangle moment about the center, m(w² + h²) / 12, floored at 0.01.
        /// </summary>
        public static Fix Inertia(Fix width, Fix height, Fix mass) { return Fix.Max((Fix)0.01, mass * (width * width + height * height) / (Fix)12); }
    }
}
