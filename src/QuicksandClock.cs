/*
 * Two small state machines for sinking. QuicksandClock counts contact time up to a 10-unit limit
 * and derives a speed factor and a sink depth from it. QuicksandContact decides each step whether
 * a foot is held, using separate capture and release margins so contact does not flicker.
 */
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BelteVo
{
    public sealed class QuicksandClock
    {
        public static readonly Fix Duration = (Fix)10L;
        public Fix Time { get; private set; }
        public bool Touching { get; private set; }
        public bool Dead { get { return Time >= Duration; } }

        public Fix Factor
        {
            get
            {
                // While touching, speed is limited to 0.25, falling linearly to 0 at the limit.
                // Time 5 gives 0.125.
                return Touching
                    ? Fix.Max(Fix.Zero, (Fix)(0.25) * (Fix.One - Time / Duration))
                    : Fix.One;
            }
        }

        public Fix Depth(Fix radius)
        {
            // Depth grows from 0.35 to 2.1 radii. With radius 1 at time 5, depth is 1.225.
            return radius * ((Fix)(0.35) + (Fix)(1.75) * Time / Duration);
        }

        public void Tick(bool touching, Fix dt)
        {
            Touching = touching;
            if (!touching)
            {
                Time = Fix.Zero;
            }
            else if (dt > Fix.Zero)
            {
                Time = Fix.Min(Duration, Time + dt);
            }
        }
    }

    public sealed class QuicksandContact
    {
        public bool Captured { get; private set; }

        public bool Update(
            Fix foot,
            Fix floor,
            Fix radius,
            Fix velocityY,
            Fix dt,
            bool onSupport,
            bool onOtherGround
        )
        {
            Fix touch = Fix.Max((Fix)(0.07), radius * (Fix)(0.1));
            Fix release = Fix.Max((Fix)(0.18), radius * (Fix)(0.24));
            // Adds the distance fallen this step, capped at 0.6, so a fast fall that crosses the
            // band within one step is still caught. Velocity -10 over 0.02 adds 0.2.
            Fix fall = velocityY < Fix.Zero
                ? Fix.Min((Fix)(0.6), -velocityY * Fix.Max(Fix.Zero, dt))
                : Fix.Zero;
            // Standing on other ground above the touch band frees the foot, even if it was
            // captured.
            if (onOtherGround && foot > floor + touch)
            {
                Captured = false;
            }
            else if (onSupport)
            {
                Captured = true;
            }
            else if (Captured)
            {
                // The release margin is wider than the touch margin. With radius 1, capture
                // happens within 0.1 of the floor, but release only above 0.24.
                if (foot > floor + release)
                {
                    Captured = false;
                }
            }
            else
            {
                // A rising foot is captured only if it is already more than 0.025 below the floor.
                Captured = foot <= floor + touch + fall
                    && (velocityY <= Fix.Zero || foot < floor - (Fix)(0.025));
            }
            return Captured;
        }
    }

}
