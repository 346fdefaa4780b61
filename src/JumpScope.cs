/*
 * Holds a jump strength and whether it was restored.
 */
namespace BelteVo
{
    public sealed class JumpScope
    {
        public BoplFixedMath.Fix Strength;
        public bool Restored;
    }
}
