/*
 * Maps an attack type to the hit radius and health loss used when it damages terrain cells.
 */
using BoplFixedMath;

namespace BelteVo {
    public static class TerrainDamage {
        public static Fix Radius(TerrainAttack attack, Fix radius) {
            // Stomp reach is the radius divided by the square root of two.
            return attack == TerrainAttack.Stomp ? radius * (Fix)0.7071067811865476 : radius;
        }
        public static Fix Strength(TerrainAttack attack, Fix dt) {
            // Arrows and stomps deal a fixed amount per hit, while laser and tesla scale with dt.
            switch (attack) {
                case TerrainAttack.Arrow: return (Fix)0.55;
                case TerrainAttack.Laser: return dt * (Fix)3;
                case TerrainAttack.Tesla: return dt * (Fix)4.5;
                case TerrainAttack.Stomp: return Fix.One;
                default: return (Fix)2;
            }
        }
    }
}
