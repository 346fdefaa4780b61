/*
 * Schedules heat waves on a fixed-point clock. At each scheduled start, the next gap is drawn from
 * a seeded linear congruential generator, and a chance roll decides whether that wave happens.
 * Tick advances Elapsed and catches up every start it passes. Active and the age properties read
 * the latest start to report whether a wave is running and how far along it is. Configure turns
 * heat options into tick bounds, a chance threshold and durations, then calls Reset so the
 * schedule is rebuilt from them.
 */
using System;
using BoplFixedMath;
using MelvolinMapData;

namespace BelteVo
{
    public sealed class DesertCycle
    {
        public static readonly Fix Interval = (Fix)10L;
        public static readonly Fix Duration = (Fix)10L;

        Fix next;
        Fix start;
        bool selected;
        uint localSeed;
        Fix initialDelay;
        bool heatEnabled = true;
        int minimumTicks = 20;
        int maximumTicks = 40;
        /// <summary>
        /// Chance in hundredths of a percent: 0 never selects, 10000 always selects, and 5000 uses
        /// the caller's coin flip instead of this generator.
        /// </summary>
        uint chanceThreshold = 5000u;
        Fix waveDuration = (Fix)10L;

        public int Attempts { get; private set; }
        public Fix Elapsed { get; private set; }
        public bool Active
        {
            get
            {
                return
                    heatEnabled
                    && selected
                    && Elapsed >= start
                    && Elapsed - start < waveDuration;
            }
        }

        public Fix WaveAge
        {
            get { return Active ? Elapsed - start : Fix.Zero; }
        }

        public DesertCycle()
        {
            Reset();
        }

        public void Reset()
        {
            Reset(73471u);
        }

        uint NextRandom()
        {
            localSeed = localSeed * 1664525u + 1013904223u;
            return localSeed;
        }

        /// <summary>
        /// Gaps are counted in half-unit ticks. With the defaults, (NextRandom() &gt;&gt; 8) % 21
        /// gives 0..20, so the gap is 20..40 ticks, which is 10 to 20 time units in steps of 0.5.
        /// </summary>
        Fix NextInterval()
        {
            return (Fix)(
                minimumTicks + ((NextRandom() >> 8) % (uint)(maximumTicks - minimumTicks + 1))
            ) / (Fix)2L;
        }

        public void Reset(uint seed)
        {
            Elapsed = Fix.Zero;
            start = Fix.Zero;
            selected = false;
            Attempts = 0;
            localSeed = seed;
            next = initialDelay + NextInterval();
        }

        public Fix VisualAge
        {
            // Rescales the wave's age onto the fixed 10-unit Duration, so the visual ramp has the
            // same shape for any configured wave length. With waveDuration 20, an age of 5 becomes
            // 2.5.
            get { return Active ? WaveAge * Duration / waveDuration : Fix.Zero; }
        }

        public void Tick(Fix dt)
        {
            Tick(dt, LocalRoll);
        }

        bool LocalRoll()
        {
            return (NextRandom() & 0x80000000u) == 0u;
        }

        public void Tick(Fix dt, Func<bool> roll)
        {
            if (dt <= Fix.Zero || !heatEnabled)
            {
                return;
            }
            Fix remaining = Elapsed + dt;
            // One large dt can pass several scheduled starts. Each start rerolls selection and
            // advances next, so only the last one decides whether a wave runs. Example: next 15,
            // Elapsed 14.9, dt 0.2 gives start 15 and, if selected, a wave aged 0.1.
            while (remaining >= next)
            {
                start = next;
                selected = SelectWave(roll);
                Attempts++;
                next += NextInterval();
            }
            Elapsed = remaining;
        }

        bool SelectWave(Func<bool> nativeRoll)
        {
            if (chanceThreshold == 0u)
            {
                return false;
            }
            if (chanceThreshold == 10000u)
            {
                return true;
            }
            if (chanceThreshold == 5000u)
            {
                return nativeRoll();
            }
            // Uses the generator's bits above the low eight. A 25 percent chance is threshold
            // 2500, which passes when the value mod 10000 is below 2500.
            return (NextRandom() >> 8) % 10000u < chanceThreshold;
        }

        public void Configure(DesertHeatOptions settings)
        {
            if (settings == null)
            {
                return;
            }
            settings.Validate();
            heatEnabled = settings.Enabled;
            if (!heatEnabled)
            {
                selected = false;
                Elapsed = Fix.Zero;
                Attempts = 0;
                return;
            }
            minimumTicks = (int)Math.Round(settings.MinInterval * 2.0);
            maximumTicks = (int)Math.Round(settings.MaxInterval * 2.0);
            // ChancePercent 37.5 becomes threshold 3750. Likewise, MinInterval 12.3 gives 24.6,
            // which rounds to 25 ticks.
            chanceThreshold = (uint)Math.Round(settings.ChancePercent * 100.0);
            waveDuration = (Fix)settings.Duration;
            initialDelay = (Fix)settings.StartDelay;
            // Reseeds with the generator's current state, so the random sequence continues while
            // next is rebuilt from the new delay and bounds.
            Reset(localSeed);
        }
    }
}
