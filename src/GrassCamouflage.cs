/*
 * Fades a player out while it stands still on covered root grass, and hides it fully once that has
 * lasted long enough. EnsurePostfix attaches one component per spawned slime and registers it in a
 * static list. TickPostfix advances each registered component every simulation tick and drops
 * those whose slime is gone. Each tick feeds a GrassHideClock with whether the ground covers the
 * player and whether it is still, then rustles leaves while fading. AlphaPostfix scales sprite
 * alpha by the clock's fade, and Hidden reports the fully hidden state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelteVo
{
    public sealed class GrassCamouflage : MonoBehaviour
    {
        private SlimeController slime;
        private readonly GrassHideClock clock = new GrassHideClock();
        /// <summary>
        /// Only the first exception from any component's tick is logged. This flag is shared by all
        /// components.
        /// </summary>
        private static bool logged;
        private BoplFixedMath.Fix rustleTimer;

        public static void EnsurePostfix(SlimeController __instance)
        {
            // Nothing is attached until the slime has spawned, so this can run many times before a
            // component is added.
            if (__instance == null || __instance.IsDestroyed || !__instance.HasSpawned)
            {
                return;
            }
            if (__instance.GetComponent<GrassCamouflage>() == null)
            {
                GrassCamouflage component = __instance.gameObject.AddComponent<GrassCamouflage>();
                component.slime = __instance;
                actors.Add(component);
            }
        }

        private static readonly List<GrassCamouflage> actors = new List<GrassCamouflage>();

        public static void TickPostfix(BoplFixedMath.Fix deltaTime)
        {
            if (GameSessionHandler.GameIsPaused)
            {
                return;
            }
            // The loop runs backwards so that RemoveAt does not skip the next entry.
            for (int index = actors.Count - 1; index >= 0; index--)
            {
                GrassCamouflage component = actors[index];
                if (component == null || component.slime == null || component.slime.IsDestroyed)
                {
                    actors.RemoveAt(index);
                    continue;
                }
                try
                {
                    component.Tick(deltaTime);
                }
                catch (Exception e)
                {
                    if (!logged && BelteVo.MelvolinPlugin.Log != null) { BelteVo.MelvolinPlugin.Log.LogError("MELVOLIN camuflagem: " + e); }
                    logged = true;
                }
            }
        }

        private void Tick(BoplFixedMath.Fix dt)
        {
            // After the game ends, or while the slime is inactive, the clock is reset to zero.
            if (GameSessionHandler.HasGameEnded() || !slime.HasSpawned || !slime.gameObject.activeInHierarchy)
            {
                clock.Tick(false, false, BoplFixedMath.Fix.Zero);
                return;
            }
            PlayerPhysics physics = slime.GetComponent<PlayerPhysics>();
            Player player = PlayerHandler.Get().GetPlayer(slime.GetPlayerId());
            // The delta is converted per player, so a player with no time passing returns here
            // with the clock and rustle frozen.
            dt = GameTime.FixedDeltaTime(slime.GetPlayerId(), dt);
            if (dt <= BoplFixedMath.Fix.Zero) { return; }
            RootTerrain ground = physics != null && physics.IsGrounded() ? RootTerrain.From(physics.getAttachedGround()) : null;
            // Still means input shorter than 0.05, ground speed under 0.08, and neither punching
            // nor hooking.
            bool still = player != null && Vec2.SqrMagnitude(player.InputVector()) < 0.05M * 0.05M && physics != null && BoplFixedMath.Fix.Abs(physics.groundedSpeed) < 0.08M &&
                slime.getCurrentState() != SlimeController.State.punching && slime.getCurrentState() != SlimeController.State.hook;
            MelvolinMapData.SurfaceOptions effects = ground == null ? null : SurfaceTuning.Get(ground.GetComponent<StickyRoundedRectangle>());
            // A surface whose options turn RootCamouflage off counts as uncovered. Ground with no
            // options allows camouflage.
            clock.Tick(ground != null && (effects == null || effects.RootCamouflage) && ground.Covered(physics), still, dt);
            // Leaves rustle every 0.6 s while fading, but not once fully hidden. The first rustle
            // plays on the first fading tick, because the timer rests at zero.
            if (clock.Fade > 0 && !clock.Hidden)
            {
                rustleTimer -= dt;
                if (rustleTimer <= 0)
                {
                    SurfaceAudio.PlayLeaves(slime.gameObject);
                    rustleTimer = 0.6M;
                }
            }
            else
            {
                rustleTimer = BoplFixedMath.Fix.Zero;
            }
            PlayerCollision body = slime.GetActivePlayerCollision();
            // While the slime is inactive, the sprite comes from the active collision body's
            // children.
            SpriteRenderer renderer = slime.gameObject.activeInHierarchy ? slime.GetPlayerSprite() : body == null ? null : body.GetComponentInChildren<SpriteRenderer>();
            if (renderer != null && player != null) { Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, renderer); }
        }

        public static bool Hidden(int playerId)
        {
            foreach (GrassCamouflage actor in actors)
            {
                if (actor != null && actor.slime != null && !actor.slime.IsDestroyed && actor.slime.gameObject.activeInHierarchy && actor.slime.GetPlayerId() == playerId && actor.clock.Hidden)
                {
                    return true;
                }
            }
            return false;
        }

        public static void AlphaPostfix(Player player, SpriteRenderer spriteRen)
        {
            if (player == null || spriteRen == null) { return; }
            foreach (GrassCamouflage actor in actors)
            {
                if (actor != null && actor.slime != null && !actor.slime.IsDestroyed && actor.slime.GetPlayerId() == player.Id)
                {
                    Color colour = spriteRen.color;
                    // A fade of 0.5 halves the alpha. The first actor matching the player id
                    // decides it.
                    colour.a *= 1f - (float)actor.clock.Fade;
                    spriteRen.color = colour;
                    return;
                }
            }
        }

        private void OnDestroy() { actors.Remove(this); }
    }
}
