/*
 * When a test key is pressed in an offline game that is not paused or finished, Poll takes the
 * first player that has a body and the first live platform that is neither wood nor cloud. It then
 * places three models around that player through SpawnFree. roundAnchor keeps the platform found
 * on the last successful press, so later presses do nothing until a different platform is found
 * first. SpawnFree raises each spawn point until it clears the bounds of every live platform, and
 * throws after 12 tries. Poll catches that throw and logs only the first error.
 */
using System;
using BoplFixedMath;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BelteVo
{
    public static class PlatformTestKit
    {
        static readonly OptionalTestInput Key = new OptionalTestInput(null);
        /// <summary>
        /// The ground platform found on the last successful spawn; a press that finds this same
        /// platform first returns without spawning.
        /// </summary>
        static StickyRoundedRectangle roundAnchor;
        /// <summary>
        /// Set after the first caught exception, so every later failure is swallowed without
        /// logging.
        /// </summary>
        static bool errorLogged;

        public static void Poll()
        {
            // Because || short-circuits, Key.Pressed is only evaluated when every session check
            // has already passed.
            if (!MelvolinPlugin.TestKeyEnabled || GameLobby.isOnlineGame || GameSessionHandler.GameIsPaused ||
                GameSessionHandler.HasGameEnded() || !Key.Pressed())
                return;
            try
            {
                PlayerPhysics player = null;
                foreach (PlayerPhysics physics in Object.FindObjectsOfType<PlayerPhysics>())
                    if (physics.GetPlayerBody() != null)
                    {
                        player = physics;
                        break;
                    }
                if (player == null) return;

                StickyRoundedRectangle ground = null;
                foreach (StickyRoundedRectangle candidate in Object.FindObjectsOfType<StickyRoundedRectangle>())
                    if (candidate != null && !candidate.IsDestroyed &&
                        candidate.GetComponent<WoodPlatform>() == null &&
                        candidate.GetComponent<CloudPlatform>() == null)
                    {
                        ground = candidate;
                        break;
                    }
                // With no qualifying platform, or the same one as last time, nothing is spawned.
                if (ground == null || ground == roundAnchor) return;

                // Offsets from the player body: one model 16 units left and 8 up, one 9 straight
                // up, one 16 right and 8 up.
                Vec2 origin = player.GetPlayerBody().position;
                SpawnFree("madeira_caixote", origin + new Vec2((Fix)(-16L), (Fix)8L));
                SpawnFree("nuvem", origin + new Vec2(Fix.Zero, (Fix)9L));
                SpawnFree("madeira_tabua", origin + new Vec2((Fix)16L, (Fix)8L));
                roundAnchor = ground;
                if (MelvolinPlugin.Log != null)
                    MelvolinPlugin.Log.LogInfo("MELVOLIN F8: caixote, tabua e nuvem criados para teste local.");
            }
            catch (Exception error)
            {
                if (!errorLogged && MelvolinPlugin.Log != null)
                    MelvolinPlugin.Log.LogError("MELVOLIN F8: " + error);
                // Set even when Log is null, so a later press still cannot log an error.
                errorLogged = true;
            }
        }

        static void SpawnFree(string name, Vec2 point)
        {
            SurfaceModel model = MelvolinMapPatch.FindModel(name);
            // Width plus Radius is used as the half-extent of the new model on each axis.
            Fix halfWidth = (Fix)(model.Width + model.Radius);
            Fix halfHeight = (Fix)(model.Height + model.Radius);
            for (int attempt = 0; attempt < 12; attempt++)
            {
                bool blocked = false;
                foreach (StickyRoundedRectangle platform in Object.FindObjectsOfType<StickyRoundedRectangle>())
                {
                    if (platform.IsDestroyed) continue;
                    DPhysicsRoundedRect shape = platform.DPhysicsShape();
                    Vec2 extents = shape.CalcExtents();
                    BoplBody body = platform.GetGroundBody();
                    // Projects the platform's rotated half-extents onto the world axes. Unrotated
                    // (right=(1,0), up=(0,1)) this gives reachX = extents.x+radius; at 90 degrees
                    // the x and y extents swap.
                    Fix reachX = Fix.Abs(body.right.x) * (extents.x + shape.radius) + Fix.Abs(body.up.x) * (extents.y + shape.radius);
                    Fix reachY = Fix.Abs(body.right.y) * (extents.x + shape.radius) + Fix.Abs(body.up.y) * (extents.y + shape.radius);
                    // The point is blocked when both axis gaps are below the summed half-extents
                    // plus a 1-unit margin.
                    if (Fix.Abs(point.x - body.position.x) < halfWidth + reachX + (Fix)1L &&
                        Fix.Abs(point.y - body.position.y) < halfHeight + reachY + (Fix)1L)
                    {
                        blocked = true;
                        break;
                    }
                }
                if (!blocked)
                {
                    MelvolinMapPatch.Spawn(name, point, default(Fix), null, false, default(Fix), default(Fix));
                    return;
                }
                // Each blocked try moves 5 units up, so the 12 tries test heights from the start
                // point up to 55 units above it.
                point.y += (Fix)5L;
            }
            // Models spawned earlier in the same Poll stay placed when a later one throws here.
            throw new InvalidOperationException("Sem espaco para " + name + " perto do jogador.");
        }
    }
}
