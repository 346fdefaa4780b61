/*
 * Holds five fixed-point movement values and a Restored flag; it has no behaviour.
 */
using BoplFixedMath;

namespace BelteVo
{
    public sealed class MoveScope
    {public Fix Acceleration,AirAcceleration,IceRetention,OrdinaryRetention,Speed;public bool Restored;}
}
