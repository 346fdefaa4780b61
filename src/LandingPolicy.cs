/*
 * Landing burst strength falls linearly from 48 at distance zero to 16.8 at the radius. It is zero
 * beyond the radius or when the radius is not positive.
 */
namespace BelteVo
{
    public static class LandingPolicy
    {
        public static BoplFixedMath.Fix BurstStrength(BoplFixedMath.Fix distance, BoplFixedMath.Fix radius)
        {
            if (radius <= BoplFixedMath.Fix.Zero || distance > radius) { return BoplFixedMath.Fix.Zero; }
            BoplFixedMath.Fix distanceShare = BoplFixedMath.Fix.One - distance / radius;
            return 48 * (0.35M + 0.65M * distanceShare);
        }
    }
}
