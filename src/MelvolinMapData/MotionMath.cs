/*
 * Computes where a moving object is, and how far it has turned, as a pure function of time from a
 * MotionSpec, so the same time always gives the same pose. A spec either lists waypoints,
 * interpolated from an anchor by Position, or lists steps, replayed by Evaluate. Each method hands
 * off to the other when its own list is empty. The two conditions are opposite, so the handoff
 * cannot recurse endlessly.
 */
using System;
using System.Linq;

namespace MelvolinMapData
{
    // Deterministic motion evaluated purely from time.
    public static class MotionMath
    {
        public static Point Position(MotionSpec m, double time)
        {
            if (m.Steps.Count > 0) return Evaluate(m, time).Position;
            var origin = new Point(m.AnchorX, m.AnchorY);
            int count = m.Points.Count;
            if (count == 0 || time < m.Start) return origin;
            // Every segment takes TravelSeconds of movement followed by PauseSeconds of rest.
            double cycle = m.TravelSeconds + m.PauseSeconds;
            double elapsed = time - m.Start;
            // "once" has one segment per point, starting at the anchor. "loop" adds a return leg
            // to the anchor. "pingpong" walks out and back. With two points, pingpong has 4
            // segments: anchor to p1, p1 to p2, p2 to p1, and p1 to the anchor.
            int states = m.Mode == "pingpong" ? count * 2 : m.Mode == "loop" ? count + 1 : count;
            double total = states * cycle;
            // A finished "once" motion holds the last point instead of wrapping around.
            if (m.Mode == "once" && elapsed >= total) return m.Points[count - 1];
            elapsed %= total;
            // The clamp stops rounding at the end of a cycle from producing an index one past the
            // last segment.
            int index = Math.Min(states - 1, (int)(elapsed / cycle));
            // The fraction saturates at 1 during the pause, so the object rests on the segment's
            // end point.
            double raw = Math.Min(1, (elapsed - index * cycle) / m.TravelSeconds);
            // Smoothstep eases the fraction as 3r² - 2r³, keeping 0 and 1 fixed.
            if (m.Smooth) raw = raw * raw * (3 - 2 * raw);
            int from, to;
            // On the way back, the index counts down. With count 2, index 2 gives from 2 and to 1,
            // and index 3 gives from 1 and to 0, which is the anchor.
            if (m.Mode == "pingpong" && index >= count) { from = 2 * count - index; to = from - 1; }
            else { from = index; to = index + 1; }
            // Index 0 or past the last point is the anchor.
            Point a = from == 0 || from > count ? origin : m.Points[from - 1];
            // In "loop", the final segment has to equal count + 1, which lands on the anchor.
            Point b = to == 0 || to > count ? origin : m.Points[to - 1];
            return new Point(a.X + (b.X - a.X) * raw, a.Y + (b.Y - a.Y) * raw);
        }

        public static MotionState Evaluate(MotionSpec m, double time)
        {
            var origin = new Point(m.AnchorX, m.AnchorY);
            // Without steps, the rotation grows linearly: SpinDegrees per second since Start, and
            // 0 before Start.
            if (m.Steps.Count == 0) return new MotionState { Position = Position(m, time), Degrees = Math.Max(0, time - m.Start) * m.SpinDegrees };
            double total = 0;
            foreach (var s in m.Steps) total += s.Seconds;
            double elapsed = Math.Max(0, time - m.Start);
            if (time < m.Start) return new MotionState { Position = origin };
            // Pingpong reflects time across the sequence length. With total 4 and elapsed 5, 5 mod
            // 8 is 5, which reflects to 3.
            if (m.Mode == "pingpong") { elapsed %= total * 2; if (elapsed > total) elapsed = total * 2 - elapsed; }
            else elapsed = m.Mode == "loop" ? elapsed % (total + m.TravelSeconds) : Math.Min(elapsed, total);
            var state = new MotionState { Position = origin, Degrees = 0 };
            double begin = 0;
            // Steps build on each other: "move" sets an absolute target position, "rotate" adds
            // its degrees to the running angle, and any other kind holds the pose for its Seconds.
            foreach (var s in m.Steps)
            {
                var targetPos = s.Kind == "move" ? new Point(s.X, s.Y) : state.Position;
                double targetDeg = s.Kind == "rotate" ? state.Degrees + s.Degrees : state.Degrees;
                // The first step whose end time reaches elapsed is the one in progress, and it is
                // interpolated from the pose built by the earlier steps.
                if (elapsed <= begin + s.Seconds)
                {
                    double raw = Math.Max(0, Math.Min(1, (elapsed - begin) / s.Seconds));
                    if (m.Smooth) raw = raw * raw * (3 - 2 * raw);
                    return new MotionState { Position = new Point(state.Position.X + (targetPos.X - state.Position.X) * raw, state.Position.Y + (targetPos.Y - state.Position.Y) * raw), Degrees = state.Degrees + (targetDeg - state.Degrees) * raw };
                }
                // A completed step's target becomes the starting pose for the next step.
                state.Position = targetPos; state.Degrees = targetDeg; begin += s.Seconds;
            }
            // The return leg moves the object back to the anchor over TravelSeconds and unwinds
            // the angle to 0, so the next loop starts from the initial pose.
            if (m.Mode == "loop" && elapsed > total)
            {
                double raw = (elapsed - total) / m.TravelSeconds;
                if (m.Smooth) raw = raw * raw * (3 - 2 * raw);
                state.Position = new Point(state.Position.X + (origin.X - state.Position.X) * raw, state.Position.Y + (origin.Y - state.Position.Y) * raw);
                state.Degrees *= 1 - raw;
            }
            return state;
        }
    }
}
