namespace BelteVo
{
    /// <summary>
    /// The kind of attack that damages root terrain.
    /// </summary>
    public enum TerrainAttack { Arrow, Laser, Tesla, Stomp, Explosion, Drill }
}
