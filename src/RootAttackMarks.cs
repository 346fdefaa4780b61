using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BelteVo
{
    // Marca uma explosao ja aplicada ao terreno e o tipo de ataque que ela representa.
    public sealed class RootExplosionStamp : MonoBehaviour
    {
        /// <summary>
        /// Set on the first UpdateSim so the explosion is applied only once.
        /// </summary>
        public bool Done;
        public TerrainAttack Attack = TerrainAttack.Explosion;
    }

    /// <summary>
    /// Last drill tip position, carried between frames.
    /// </summary>
    public sealed class RootDrillTrack : MonoBehaviour
    {
        public Vec2 Previous;
        public bool HasPrevious;
    }
}
