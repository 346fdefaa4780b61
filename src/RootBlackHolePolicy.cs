using BoplFixedMath;

namespace BelteVo
{
    public static class RootBlackHolePolicy
    {
        /// <summary>
        /// Area is clamped to 100 by 100 and weighted by the share of cells still standing, then
        /// held within 1..32, so the result lies in 1/32..1. Example: 10 x 4 with 2 of 4 cells standing
        /// gives 40 * 0.5 * 0.15 = 3, returning 1/3. With total 0 the share is zero and the result
        /// is 1.
        /// </summary>
        public static Fix InverseEdibleMass(Fix width, Fix height, int alive, int total)
        {
            Fix area = Fix.Clamp(width, Fix.Zero, (Fix)100L) * Fix.Clamp(height, Fix.Zero, (Fix)100L);
            Fix aliveShare = total > 0 ? Fix.Clamp01((Fix)alive / (Fix)total) : Fix.Zero;
            Fix inverseMass = Fix.Clamp(area * aliveShare * (Fix)0.15, Fix.One, (Fix)32L);
            return Fix.One / inverseMass;
        }
    }
}
