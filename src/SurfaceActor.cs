/*
 * Attaches one SurfaceActor to each spawned slime and, once per simulation step, tracks how long
 * it has stood on sand and how long it has been exposed to heat. These timers drive sand sinking
 * visuals, dust, sound, smoke, and a lava death once heat time reaches a cook threshold.
 * UpdatePostfix registers players through Ensure, and SimulatePostfix walks the shared static
 * Actors list to tick each one. SandFactor lets physics code read the current sand multiplier from
 * the same state. VerifyFields should run before any tick, because the sand branch of Tick reads
 * inputVector through InputField.
 */
using BoplFixedMath;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BelteVo
{
    public sealed class SurfaceActor : MonoBehaviour
    {
        /// <summary>
        /// Reflection handle for the controller's private input vector, read in Tick while the
        /// slime object is active.
        /// </summary>
        private static readonly FieldInfo InputField = typeof(SlimeController)
            .GetField("inputVector", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly List<SurfaceActor> Actors = new List<SurfaceActor>();
        /// <summary>
        /// Only decides whether a dust puff also plays sound, so it stays outside the fixed-point
        /// simulation values.
        /// </summary>
        private static readonly System.Random CosmeticRandom = new System.Random();
        private static bool ambientErrorLogged;
        private readonly ContactClock sand = new ContactClock();
        private readonly ContactClock heat = new ContactClock();
        private SlimeController slime;
        private Fix dustTimer;
        private Fix smokeTimer;
        private bool cooked;
        private bool tickErrorLogged;
        private StickyRoundedRectangle lastHot;
        /// <summary>
        /// Options of the last sand or volcanic surface touched; they stay set after contact ends,
        /// so recovery keeps using that surface's tuning.
        /// </summary>
        private MelvolinMapData.SurfaceOptions lastSandOptions;
        private MelvolinMapData.SurfaceOptions lastHotOptions;
        private SandSinkingVisual sinking;

        public static void VerifyFields()
        {
            if (InputField == null) throw new MissingFieldException("SlimeController.inputVector ausente.");
        }

        /// <summary>
        /// Returns null for a missing or destroyed player, reuses an existing component, rebinds it
        /// to the player, and adds it to Actors at most once.
        /// </summary>
        public static SurfaceActor Ensure(SlimeController player)
        {
            if (player == null || player.IsDestroyed) return null;
            SurfaceActor actor = player.GetComponent<SurfaceActor>();
            if (actor == null) actor = player.gameObject.AddComponent<SurfaceActor>();
            actor.slime = player;
            if (!Actors.Contains(actor)) Actors.Add(actor);
            return actor;
        }

        /// <summary>
        /// If the physics object carries no SlimeController, Ensure returns null and the registered
        /// actor whose active physics matches is used instead.
        /// </summary>
        public static Fix SandFactor(PlayerPhysics physics)
        {
            SurfaceActor actor = Ensure(physics.GetComponent<SlimeController>());
            if (actor == null)
                foreach (SurfaceActor candidate in Actors)
                    if (candidate != null && candidate.slime != null && !candidate.slime.IsDestroyed
                        && candidate.ActivePhysics() == physics) { actor = candidate; break; }
            // Ramps linearly from SandInitial to SandFinal between SandRampStart and
            // SandFullSeconds of contact. Example: ramp start 1 and full 5 give a range of 4, so 3
            // seconds elapsed gives progress 0.5, halfway between the two values.
            if (actor != null && actor.lastSandOptions != null)
            {
                Fix range = (Fix)(actor.lastSandOptions.SandFullSeconds
                    - actor.lastSandOptions.SandRampStart);
                Fix progress = Fix.Clamp01((actor.sand.Elapsed
                    - (Fix)actor.lastSandOptions.SandRampStart) / range);
                return Fix.Lerp(
                    (Fix)actor.lastSandOptions.SandInitial,
                    (Fix)actor.lastSandOptions.SandFinal, progress);
            }
            // With no actor the factor is 0.8. With no sand options recorded yet, SurfaceRules
            // supplies it from elapsed time.
            return actor == null ? (Fix)0.8
                : SurfaceRules.SandMultiplier(actor.sand.Elapsed);
        }

        public static void UpdatePostfix(SlimeController __instance, Fix simDeltaTime)
        {
            if (__instance == null || __instance.IsDestroyed || !__instance.HasSpawned) return;
            Ensure(__instance);
        }

        public static void SimulatePostfix(Fix deltaTime)
        {
            if (GameSessionHandler.GameIsPaused) return;
            // Iterates backwards so RemoveAt on dead or destroyed actors does not skip the next
            // entry.
            for (int index = Actors.Count - 1; index >= 0; index--)
            {
                SurfaceActor actor = Actors[index];
                if (actor == null || actor.slime == null || actor.slime.IsDestroyed)
                {
                    Actors.RemoveAt(index);
                    continue;
                }
                // A failing actor logs once and stays silent until it completes a tick, which
                // clears the flag. The other actors still run.
                try { actor.Tick(deltaTime); actor.tickErrorLogged = false; }
                catch (Exception exception)
                {
                    if (!actor.tickErrorLogged && MelvolinPlugin.Log != null)
                        MelvolinPlugin.Log.LogError("MELVOLIN: efeito do slime interrompido " +
                            "neste tick: " + exception);
                    actor.tickErrorLogged = true;
                }
            }
            // Ambient sparks use the same log-once pattern, tracked by a static flag.
            try { LavaAmbient.Tick(deltaTime); ambientErrorLogged = false; }
            catch (Exception exception)
            {
                if (!ambientErrorLogged && MelvolinPlugin.Log != null)
                    MelvolinPlugin.Log.LogError("MELVOLIN: faiscas ambientais interrompidas " +
                        "neste tick: " + exception);
                ambientErrorLogged = true;
            }
        }

        private void Tick(Fix simDeltaTime)
        {
            // After the game ends or before spawn, both clocks, the cooked flag and any sinking
            // visual are cleared, so the next round starts fresh.
            if (GameSessionHandler.HasGameEnded() || !slime.HasSpawned)
            {
                sand.Reset(); heat.Reset(); cooked = false;
                if (sinking != null) sinking.Clear();
                return;
            }
            Fix delta = GameTime.FixedDeltaTime(slime.GetPlayerId(), simDeltaTime);
            if (delta <= Fix.Zero) return;
            PlayerPhysics physics = ActivePhysics();
            PlayerCollision collision = slime.GetActivePlayerCollision();
            PlayerBody body = collision == null ? null : collision.GetComponent<PlayerBody>();
            bool active = physics != null && physics.gameObject.activeInHierarchy;
            // A ground surface is taken only while the active physics object is in the hierarchy
            // and grounded. Sand and lava contact therefore require standing on them.
            StickyRoundedRectangle surface = active && physics.IsGrounded()
                ? physics.getAttachedGround() : null;
            MelvolinSurface role = surface != null && !surface.IsDestroyed
                ? surface.GetComponent<MelvolinSurface>() : null;
            bool sandContact = role != null && role.Kind == SurfaceKind.Sand;
            bool lavaContact = role != null && role.Kind == SurfaceKind.Volcanic;
            // Desert heat counts as contact unless the body's position is sheltered.
            bool desertHeat = DesertRuntime.HeatActive && body != null
                && !DesertRuntime.Sheltered(body.position);
            if (!sandContact && sinking != null) sinking.Clear();
            if (lavaContact) { lastHot = surface; lastHotOptions = SurfaceTuning.Get(surface); }
            if (sandContact) lastSandOptions = SurfaceTuning.Get(surface);
            // Heat keeps rising when the player is near the last lava surface, not only on it, but
            // the direct-contact flag passed to heat.Tick excludes that proximity.
            bool heatSource = lavaContact || desertHeat || (active && IsNearHot(physics));
            // Desert heat uses the plugin cook time and a recovery of 4 rather than the last lava
            // surface's tuning.
            MelvolinMapData.SurfaceOptions hotOptions = desertHeat ? null : lastHotOptions;
            // Without recorded sand options, the defaults are 5 seconds to full and a recovery
            // value of 3.7.
            sand.Tick(sandContact, sandContact, delta,
                lastSandOptions == null ? (Fix)5 : (Fix)lastSandOptions.SandFullSeconds,
                lastSandOptions == null ? (Fix)3.7 : (Fix)lastSandOptions.SandRecovery);
            heat.Tick(lavaContact || desertHeat, heatSource, delta,
                hotOptions == null ? MelvolinPlugin.CookSeconds
                    : (Fix)hotOptions.LavaCookSeconds,
                hotOptions == null ? (Fix)4
                    : (Fix)hotOptions.LavaRecovery);
            // Clearing cooked only once heat is back to zero lets a fully cooled player be cooked
            // again later.
            if (heat.Elapsed == Fix.Zero) cooked = false;

            if (heat.Elapsed > Fix.Zero && (active || body != null))
            {
                smokeTimer -= delta;
                int stage = SurfaceRules.SmokeStage(heat.Elapsed);
                if (smokeTimer <= Fix.Zero)
                {
                    // Higher smoke stages puff faster. Example: stage 2 gives 0.27 - 0.05 = 0.22
                    // seconds between puffs.
                    smokeTimer = (Fix)(0.27 - stage * 0.025);
                    Vector3 point = body != null ? (Vector3)body.position : physics.transform.position;
                    SpriteRenderer smokeRenderer = slime.gameObject.activeInHierarchy
                        ? slime.GetPlayerSprite() : collision.GetComponentInChildren<SpriteRenderer>();
                    SurfaceEffects.Smoke(point, smokeRenderer, false, stage);
                }
            }
            if (lavaContact || desertHeat) TryCook(hotOptions == null
                ? MelvolinPlugin.CookSeconds
                : (Fix)hotOptions.LavaCookSeconds);

            // A non-null role implies a grounded surface on an active physics object, so surface
            // and physics are usable below.
            if (role == null) return;
            Vec2 normal = surface.currentNormal(physics.GetPlayerBody());
            // The contact point is the body centre moved one radius against the surface normal.
            Vec2 bodyPoint = physics.GetPlayerBody().position - normal * physics.radius;
            Vector3 position = new Vector3((float)bodyPoint.x, (float)bodyPoint.y,
                slime.transform.position.z);
            Vector3 unityNormal = new Vector3((float)normal.x, (float)normal.y, 0f);
            SpriteRenderer renderer = ActiveSprite(physics);
            if (sandContact)
            {
                // The sinking visual is moved when the active physics object changes, clearing the
                // old one first.
                if (sinking != null && sinking.gameObject != physics.gameObject)
                { sinking.Clear(); sinking = null; }
                if (sinking == null)
                    sinking = physics.GetComponent<SandSinkingVisual>()
                        ?? physics.gameObject.AddComponent<SandSinkingVisual>();
                float fullDepth = lastSandOptions == null ? MelvolinPlugin.SandSinkDepth
                    : (float)lastSandOptions.SandDepth;
                // Uses the same ramp as SandFactor, so sinking depth and the sand multiplier
                // progress together.
                float fraction = lastSandOptions == null
                ? SurfaceRules.SinkFraction(sand.Elapsed)
                : (float)Fix.Clamp01((sand.Elapsed - (Fix)lastSandOptions.SandRampStart)
            / (Fix)(lastSandOptions.SandFullSeconds - lastSandOptions.SandRampStart));
                sinking.Set(renderer, surface, unityNormal, fullDepth * fraction);
                // Input comes from the reflected private field while the slime object is active,
                // otherwise from the player record.
                Vec2 input = slime.gameObject.activeInHierarchy
                    ? (Vec2)InputField.GetValue(slime)
                    : PlayerHandler.Get().GetPlayer(slime.GetPlayerId()).InputVector();
                dustTimer -= delta;
                // Dust appears at most every 0.3 seconds while the player steers or slides. It
                // plays a sound on about half of those puffs.
                if ((Vec2.SqrMagnitude(input) > (Fix)0.01
                    || Fix.Abs(physics.groundedSpeed) > (Fix)0.01) && dustTimer <= Fix.Zero)
                {
                    dustTimer = (Fix)0.3;
                    SurfaceEffects.Sand(position, unityNormal, renderer);
                    if (CosmeticRandom.Next(2) == 0)
                        SurfaceAudio.PlaySand(physics.gameObject);
                }
                return;
            }
            // Sand returns above, so only non-sand surfaces reach the bubble check.
            if (role.Kind == SurfaceKind.Bubble)
            {
                BubblePlatform bubble = surface.GetComponent<BubblePlatform>();
                if (bubble != null) bubble.Touch();
            }
        }

        /// <summary>
        /// Kills once heat time reaches cookSeconds. cooked is set before killPlayer so later ticks
        /// cannot trigger a second kill.
        /// </summary>
        private void TryCook(Fix cookSeconds)
        {
            if (cooked || heat.Elapsed < cookSeconds) return;
            PlayerCollision collision = slime.GetActivePlayerCollision();
            if (collision == null || collision.IsDestroyed) return;
            PlayerBody body = collision.GetComponent<PlayerBody>();
            Vector3 point = body != null ? (Vector3)body.position : slime.transform.position;
            SpriteRenderer renderer = slime.gameObject.activeInHierarchy
                ? slime.GetPlayerSprite() : collision.GetComponentInChildren<SpriteRenderer>();
            cooked = true;
            SurfaceEffects.Smoke(point, renderer, true, 5);
            collision.killPlayer(-1, true, true, CauseOfDeath.Lava);
        }

        /// <summary>
        /// Maps the body position to the surface's local frame and back to get the nearest point on
        /// it. The player counts as near within radius + 1.5 of that point.
        /// </summary>
        private bool IsNearHot(PlayerPhysics physics)
        {
            if (lastHot == null || lastHot.IsDestroyed) return false;
            Vec2 local = lastHot.LocalPlayerPosFromPos(physics.GetPlayerBody().position, Fix.Zero);
            Vec2 nearest = lastHot.PositionFromLocalPlayerPos(local, Fix.Zero);
            return Vec2.Distance(nearest, physics.GetPlayerBody().position) <= physics.radius + (Fix)1.5;
        }

        /// <summary>
        /// While the slime object is inactive, the physics of the active collision object is used,
        /// falling back to the slime's own.
        /// </summary>
        private PlayerPhysics ActivePhysics()
        {
            if (slime.gameObject.activeInHierarchy) return slime.playerPhysics;
            PlayerCollision collision = slime.GetActivePlayerCollision();
            return collision == null ? slime.playerPhysics
                : collision.GetComponent<PlayerPhysics>() ?? slime.playerPhysics;
        }

        /// <summary>
        /// Mirrors ActivePhysics: the slime sprite when active, otherwise a renderer on or under
        /// the given physics object.
        /// </summary>
        private SpriteRenderer ActiveSprite(PlayerPhysics physics)
        {
            if (slime.gameObject.activeInHierarchy) return slime.GetPlayerSprite();
            return physics.GetComponent<SpriteRenderer>()
                ?? physics.GetComponentInChildren<SpriteRenderer>();
        }

        /// <summary>
        /// Removes the actor from the shared list as soon as the component is destroyed.
        /// </summary>
        private void OnDestroy() { Actors.Remove(this); }
    }
}
