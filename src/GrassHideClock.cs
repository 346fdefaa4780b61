using BoplFixedMath;

namespace BelteVo {
    /// The game hides vegetation it judges to be still and covered.  Rooty tile
    /// visibility is state rather than native tile distance, so the effect must
    /// carry that hidden state itself.
    public sealed class GrassHideClock {
        public Fix Time { get; private set; }
        /// <summary>
        /// Hidden fully at 4.1 seconds; Tick caps Time there.
        /// </summary>
        public bool Hidden { get { return Time >= (Fix)4.1; } }
        /// <summary>
        /// Fades linearly from 3.2 to 4.1 seconds. For example, Time 3.65 gives (3.65 - 3.2) / 0.9
        /// = 0.5.
        /// </summary>
        public Fix Fade { get { return Fix.Clamp01((Time - (Fix)3.2) / (Fix)0.9); } }
        public void Tick(bool covered, bool still, Fix dt) {
            // Any uncovered or moving frame restarts the whole countdown, not just pauses it.
            if (!covered || !still) { Time = Fix.Zero; return; }
            // A zero or negative dt leaves the clock unchanged.
            if (dt > Fix.Zero) Time = Fix.Min((Fix)4.1, Time + dt);
        }
    }
}
