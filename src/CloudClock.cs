/*
 * Two fixed-point helpers for clouds. CloudClock counts occupied time up to a lifetime and reports
 * a shake amount. CloudContactMotion produces a tilt offset that leans toward a limit when a
 * player touches or stands on the cloud, then eases back to level.
 */
using UnityEngine;

namespace BelteVo
{
    // State of one cloud: twelve seconds of occupied use, after which it is destroyed.
    public sealed class CloudClock
    {
        /// <summary>
        /// Public and settable, so the twelve-second lifetime and six-second shake window are only
        /// defaults.
        /// </summary>
        public BoplFixedMath.Fix Lifetime = (BoplFixedMath.Fix)12L;
        public BoplFixedMath.Fix ShakeSeconds = (BoplFixedMath.Fix)6L;
        public BoplFixedMath.Fix Used { get; private set; }
        public bool Destroyed { get; private set; }
        public BoplFixedMath.Fix Remaining => BoplFixedMath.Fix.Max(BoplFixedMath.Fix.Zero, Lifetime - Used);

        /// <summary>
        /// Time accrues only while occupied, and Used is clamped so it never exceeds Lifetime.
        /// </summary>
        public void Tick(bool occupied, BoplFixedMath.Fix dt)
        {
            if (!Destroyed && occupied && dt > BoplFixedMath.Fix.Zero)
            {
                Used = BoplFixedMath.Fix.Min(Lifetime, Used + dt);
                if (Used >= Lifetime)
                {
                    Destroyed = true;
                }
            }
        }

        // Shake grows over the last seconds of the reserve and reaches one at the end.
        public BoplFixedMath.Fix Shake(bool occupied)
        {
            if (!occupied || Destroyed)
            {
                return BoplFixedMath.Fix.Zero;
            }
            if (ShakeSeconds <= BoplFixedMath.Fix.Zero)
            {
                return BoplFixedMath.Fix.Zero;
            }
            // With Lifetime 12 and ShakeSeconds 6, Used 9 gives (9 - 6) / 6 = 0.5. Anything under
            // 6 gives zero.
            return BoplFixedMath.Fix.Clamp((Used - (Lifetime - ShakeSeconds)) / ShakeSeconds, BoplFixedMath.Fix.Zero, BoplFixedMath.Fix.One);
        }

        /// <summary>
        /// Marks the cloud destroyed without changing Used or Remaining.
        /// </summary>
        public void Destroy()
        {
            Destroyed = true;
        }
    }

    // Brief tilt of a cloud when a player touches it, easing back to level afterwards.
    public sealed class CloudContactMotion
    {
        private BoplFixedMath.Fix target;
        private BoplFixedMath.Fix remaining;

        public static BoplFixedMath.Fix Limit => (BoplFixedMath.Fix)0.38;
        public BoplFixedMath.Fix Offset { get; private set; }

        /// <summary>
        /// Mostly sideways contacts, with an absolute normalY under 0.55, are ignored. A positive
        /// normalY tilts toward minus Limit, otherwise toward Limit, and the tilt is held for 0.55
        /// units of time.
        /// </summary>
        public void Touch(BoplFixedMath.Fix normalY)
        {
            if (BoplFixedMath.Fix.Abs(normalY) < (BoplFixedMath.Fix)0.55)
            {
                return;
            }
            target = normalY > BoplFixedMath.Fix.Zero ? -Limit : Limit;
            remaining = (BoplFixedMath.Fix)0.55;
        }

        public void Tick(bool occupied, BoplFixedMath.Fix dt)
        {
            if (dt <= BoplFixedMath.Fix.Zero)
            {
                return;
            }
            // While occupied the tilt keeps heading to minus Limit at 1.2 per unit of time, and
            // the hold time is re-armed.
            if (occupied)
            {
                target = -Limit;
                remaining = (BoplFixedMath.Fix)0.55;
                Offset = Towards(Offset, target, dt * (BoplFixedMath.Fix)1.2);
                return;
            }
            // The hold time is spent first and the leftover dt then eases back to level. With dt
            // 0.2 and 0.1 left, the offset moves 0.12 toward the target, then 0.045 toward zero.
            BoplFixedMath.Fix step = BoplFixedMath.Fix.Min(dt, remaining);
            Offset = Towards(Offset, target, step * (BoplFixedMath.Fix)1.2);
            remaining -= step;
            dt -= step;
            if (remaining <= BoplFixedMath.Fix.Zero)
            {
                Offset = Towards(Offset, BoplFixedMath.Fix.Zero, dt * (BoplFixedMath.Fix)0.45);
            }
        }

        /// <summary>
        /// Moves value toward destination by at most step without overshooting it.
        /// </summary>
        private static BoplFixedMath.Fix Towards(BoplFixedMath.Fix value, BoplFixedMath.Fix destination, BoplFixedMath.Fix step)
        {
            if (destination < value)
            {
                return BoplFixedMath.Fix.Max(destination, value - step);
            }
            return BoplFixedMath.Fix.Min(destination, value + step);
        }
    }
}
