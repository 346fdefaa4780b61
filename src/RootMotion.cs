/*
 * Builds a fixed-point velocity from wind impulses and driving forces and turns it into
 * displacement per step. Each added change is capped at 12 on its larger axis and the total speed
 * at 6. Step damps the velocity after using it.
 */
using BoplFixedMath;

namespace BelteVo
{
    public sealed class RootMotion
    {
        public static Vec2 Point(Vec2 center, Fix angle, Vec2 local)
        {
            return center + Vec2.ComplexMul(local, new Vec2(angle));
        }

        public Vec2 Velocity { get; private set; }

        public void PushWind(Vec2 impulse, Fix mass)
        {
            // A mass below 10 counts as 10.
            AddLimited(impulse / Fix.Max((Fix)10L, mass));
        }

        public void Drive(Vec2 force, Fix dt)
        {
            if (dt <= Fix.Zero) return;
            AddLimited((force * (Fix)0.8) * dt);
        }

        void AddLimited(Vec2 delta)
        {
            Fix fastest = Fix.Max(Fix.Abs(delta.x), Fix.Abs(delta.y));
            // Example: a delta of (24, 6) scales to (12, 3).
            if (fastest > (Fix)12L) delta = delta / fastest * (Fix)12L;
            Velocity += delta;
            Fix speed = Vec2.Magnitude(Velocity);
            if (speed > (Fix)6L) Velocity = Velocity / speed * (Fix)6L;
        }

        public Vec2 Step(Fix dt)
        {
            if (dt <= Fix.Zero) return Vec2.zero;
            Vec2 result = Velocity * dt;
            // A dt of 0.1 keeps 78 percent of the velocity; a dt of about 0.455 or more stops it
            // outright.
            Velocity *= Fix.Clamp01(Fix.One - dt * (Fix)2.2);
            if (Vec2.SqrMagnitude(Velocity) < (Fix)0.0001) Velocity = Vec2.zero;
            return result;
        }
    }
}
