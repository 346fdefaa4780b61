/*
 * Emits a spark at the top of each registered lava platform every 0.4 s of player time. The first
 * spark comes on the first tick after registering, because timers start at zero. Register ignores
 * duplicates. Tick drops destroyed platforms and skips inactive ones without running their timers.
 * It does nothing after the game ends or when scaled time is not positive.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelteVo
{
    public static class LavaAmbient
    {
        private sealed class Entry
        {
            public StickyRoundedRectangle Platform;
            public BoplFixedMath.Fix Timer;
        }

        private static readonly List<Entry> Platforms = new List<Entry>();

        public static void Register(StickyRoundedRectangle p)
        {
            foreach (Entry item in Platforms) { if (item.Platform == p) { return; } }
            Platforms.Add(new Entry { Platform = p, Timer = BoplFixedMath.Fix.Zero });
        }

        public static void Tick(BoplFixedMath.Fix dt)
        {
            if (GameSessionHandler.HasGameEnded()) { return; }
            dt *= GameTime.PlayerTimeScale; if (dt <= BoplFixedMath.Fix.Zero) { return; }
            for (int index = Platforms.Count - 1; index >= 0; index--)
            {
                Entry item = Platforms[index]; StickyRoundedRectangle p = item.Platform;
                if (p == null || p.IsDestroyed) { Platforms.RemoveAt(index); continue; }
                if (!p.gameObject.activeInHierarchy) { continue; }
                item.Timer -= dt; if (item.Timer > BoplFixedMath.Fix.Zero) { continue; }
                item.Timer = 0.4M;
                DPhysicsRoundedRect rounded = p.DPhysicsShape();
                Vec2 extents = rounded.CalcExtents();
                // The top is the centre plus up times half-height plus radius, so it follows the
                // platform's rotation.
                Vec2 top = p.GetGroundBody().position + p.GetGroundBody().up * (extents.y + rounded.radius);
                SurfaceEffects.Spark(new Vector3((float)top.x, (float)top.y, p.transform.position.z), p.GetSpriteRenderer(), (float)extents.x);
            }
        }
    }
}
