/*
 * Holds the incoming velocity of a body as a public field.
 */
namespace BelteVo
{
    public sealed class AttachScope
    {
        public Vec2 IncomingVelocity;
    }
}
