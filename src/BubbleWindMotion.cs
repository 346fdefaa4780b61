/*
 * Keeps a bubble's wind drift as a velocity and an offset. Push adds clamped impulses to the
 * velocity. Tick moves the offset by the velocity and damps it each step, and Reset clears both.
 */
namespace BelteVo
{
    // Wind push on a bubble: velocity and offset are capped and the velocity is damped over time.
    public sealed class BubbleWindMotion
    {
        public Vec2 Offset { get; private set; }
        public Vec2 Velocity { get; private set; }

        public void Push(Vec2 force)
        {
            // Each axis is clamped to plus or minus 200 before scaling by 0.03, so one push adds
            // at most 6 per axis. A force of (300, 0) adds (6, 0).
            force = new Vec2(BoplFixedMath.Fix.Clamp(force.x, (BoplFixedMath.Fix)(-200L), (BoplFixedMath.Fix)200L), BoplFixedMath.Fix.Clamp(force.y, (BoplFixedMath.Fix)(-200L), (BoplFixedMath.Fix)200L));
            Velocity += force * (BoplFixedMath.Fix)0.03;
            BoplFixedMath.Fix speed = Vec2.Magnitude(Velocity);
            if (speed > (BoplFixedMath.Fix)6L)
            {
                // Rescales to length 6 while keeping the direction.
                Velocity = Velocity / speed * (BoplFixedMath.Fix)6L;
            }
        }

        public void Tick(BoplFixedMath.Fix dt)
        {
            if (dt <= BoplFixedMath.Fix.Zero)
            {
                return;
            }
            Offset += Velocity * dt;
            BoplFixedMath.Fix distance = Vec2.Magnitude(Offset);
            // Drift is capped at 80 units from home.
            if (distance > (BoplFixedMath.Fix)80L)
            {
                Offset = Offset / distance * (BoplFixedMath.Fix)80L;
            }
            // The factor is 1 minus 1.4 times dt. dt 0.5 keeps 30% of the velocity, and any dt of
            // about 0.714 or more stops it.
            Velocity *= BoplFixedMath.Fix.Clamp(BoplFixedMath.Fix.One - dt * (BoplFixedMath.Fix)1.4, BoplFixedMath.Fix.Zero, BoplFixedMath.Fix.One);
            // Snaps tiny velocities to zero so the bubble settles exactly.
            if (Vec2.SqrMagnitude(Velocity) < (BoplFixedMath.Fix)0.0001)
            {
                Velocity = Vec2.zero;
            }
        }

        public void Reset()
        {
            Offset = Vec2.zero;
            Velocity = Vec2.zero;
        }
    }
}
