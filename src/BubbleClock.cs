/*
 * Runs a bubble's life as a small state machine on fixed-point time. Touch and Hit change the
 * phase at once. Tick advances the age and makes at most one timed transition per call. Tick also
 * raises one-step flags that the caller reads after each Tick, until the next call clears them.
 */
namespace BelteVo
{
    // Deterministic lifecycle: first touch starts trembling until the touch delay, whereas
    // a hit bursts immediately; the hidden bubble reappears after the return delay.
    public enum BubblePhase { Ready, Trembling, Bursting, Hidden }

    public sealed class BubbleClock
    {
        public BubblePhase Phase { get; private set; }
        public BoplFixedMath.Fix Age { get; private set; }
        public bool JustHidden { get; private set; }
        public bool JustReturned { get; private set; }
        public bool JustBurst { get; private set; }
        public bool Visible => Phase != BubblePhase.Hidden;
        public bool Collidable => Phase == BubblePhase.Ready || Phase == BubblePhase.Trembling;

        /// <summary>
        /// Only a Ready bubble reacts, so touching it again while Trembling never restarts the
        /// countdown.
        /// </summary>
        public void Touch()
        {
            if (Phase == BubblePhase.Ready)
            {
                Phase = BubblePhase.Trembling;
                Age = BoplFixedMath.Fix.Zero;
            }
        }

        /// <summary>
        /// A Ready or Trembling bubble goes straight to Bursting. Hits on a Bursting or Hidden
        /// bubble are ignored.
        /// </summary>
        public void Hit()
        {
            if (Collidable)
            {
                Phase = BubblePhase.Bursting;
                Age = BoplFixedMath.Fix.Zero;
                // Hit can run between ticks, and Tick clears JustBurst first. This pending flag
                // carries the burst into the next Tick so the caller still sees it.
                burstPending = true;
            }
        }

        public void Tick(BoplFixedMath.Fix dt, BoplFixedMath.Fix touchDelay, BoplFixedMath.Fix returnDelay)
        {
            JustHidden = false;
            JustReturned = false;
            JustBurst = false;
            if (burstPending)
            {
                JustBurst = true;
                burstPending = false;
            }
            // A Ready bubble does not age, so its countdown only starts once it has been touched.
            if (dt <= BoplFixedMath.Fix.Zero || Phase == BubblePhase.Ready)
            {
                return;
            }
            Age += dt;
            // Age resets to zero, so any overshoot is dropped. With touchDelay 2.2 and dt 0.5, the
            // fifth tick reaches 2.5 and bursts.
            if (Phase == BubblePhase.Trembling && Age >= touchDelay)
            {
                Phase = BubblePhase.Bursting;
                Age = BoplFixedMath.Fix.Zero;
                JustBurst = true;
            }
            else if (Phase == BubblePhase.Bursting && Age >= (BoplFixedMath.Fix)0.18)
            {
                Phase = BubblePhase.Hidden;
                Age = BoplFixedMath.Fix.Zero;
                JustHidden = true;
            }
            else if (Phase == BubblePhase.Hidden && returnDelay >= BoplFixedMath.Fix.Zero && Age >= returnDelay)
            {
                Phase = BubblePhase.Ready;
                Age = BoplFixedMath.Fix.Zero;
                JustReturned = true;
            }
        }

        private bool burstPending;
    }
}
