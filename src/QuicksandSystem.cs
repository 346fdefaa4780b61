/*
 * Applies quicksand to spawned players while the desert runs. Each Tick scans slime controllers
 * and keeps per-player state in a dictionary. It feeds foot height and velocity into
 * QuicksandContact and QuicksandClock, and kills the player once the clock reaches its limit.
 * Until then, it holds the player on an invisible kinematic platform at the current sink depth and
 * limits speed by the clock's factor. Sound and sand particles repeat on timers while sinking, and
 * Reset destroys every support platform and clears all state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BelteVo
{
    public static class QuicksandSystem
    {
        /// <summary>
        /// Per-player state, kept across ticks until Reset clears the dictionary.
        /// </summary>
        sealed class State
        {
            public StickyRoundedRectangle Support;
            public Fix ParticleTime;
            public Fix SoundTime;
            /// <summary>
            /// Set once the kill is issued, so killPlayer is not called again while the clock stays
            /// at its limit.
            /// </summary>
            public bool Killed;
            public readonly QuicksandClock Clock = new QuicksandClock();
            public readonly QuicksandContact Contact = new QuicksandContact();
        }

        /// <summary>
        /// Resolved when the class is first used. If the method is missing, the throw surfaces as a
        /// type initialization failure.
        /// </summary>
        static readonly MethodInfo collide =
            typeof(PlayerPhysics).GetMethod("CollideWithGround", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new MissingMethodException("PlayerPhysics.CollideWithGround");

        static readonly Dictionary<SlimeController, State> actors = new Dictionary<SlimeController, State>();

        public static void Land(PlayerPhysics physics, StickyRoundedRectangle support, Vec2 landing)
        {
            // Levels the support so the player does not slide; CollideWithGround is private, so it is
            // invoked by reflection to attach the player exactly at the landing point.
            support.GetGroundBody().rotation = Fix.Zero;
            physics.GetPlayerBody().position = landing;
            RaycastInformation hit = new RaycastInformation
            {
                pp = support.DPhysicsShape().GetPhysicsParent(),
                nearPos = landing
            };
            // The hit names the support's physics parent, with the landing point as its contact
            // point.
            collide.Invoke(physics, new object[] { hit, landing });
        }

        public static void UprightPostfix(PlayerPhysics __instance)
        {
            // Acts only when the player is grounded on a platform carrying QuicksandSupport. It
            // levels that platform and resets the body's up vector and rotation so the player
            // stays upright.
            if (!DesertRuntime.Enabled || !__instance.IsGrounded()) return;
            StickyRoundedRectangle ground = __instance.getAttachedGround();
            if (ground == null || ground.GetComponent<QuicksandSupport>() == null) return;
            ground.GetGroundBody().rotation = Fix.Zero;
            PlayerBody body = __instance.GetPlayerBody();
            body.up = Vec2.up;
            body.transform.rotation = Quaternion.identity;
        }

        public static Fix Factor(PlayerPhysics physics)
        {
            if (!DesertRuntime.Enabled || physics == null) return Fix.One;
            SlimeController slime = physics.GetComponent<SlimeController>();
            State state;
            // First looks up the controller on the physics object. Failing that, it matches each
            // tracked controller's active collision object.
            if (slime != null && actors.TryGetValue(slime, out state))
                return state.Clock.Factor;
            foreach (KeyValuePair<SlimeController, State> entry in actors)
            {
                if (entry.Key == null || entry.Key.IsDestroyed) continue;
                PlayerCollision collision = entry.Key.GetActivePlayerCollision();
                if (collision != null && collision.gameObject == physics.gameObject)
                    return entry.Value.Clock.Factor;
            }
            return Fix.One;
        }

        public static void Reset()
        {
            foreach (State state in actors.Values)
            {
                // Already destroyed supports are skipped. The rest are dropped from platform
                // physics, have their shape disabled, and are destroyed before the state is
                // cleared.
                if (state.Support == null || state.Support.IsDestroyed) continue;
                PlatformPhysics.Drop(state.Support);
                state.Support.DPhysicsShape().enabled = false;
                Updater.DestroyFix(state.Support.gameObject);
            }
            actors.Clear();
        }

        public static void Tick(Fix dt)
        {
            if (!DesertRuntime.Enabled || GameSessionHandler.GameIsPaused || GameSessionHandler.HasGameEnded() || dt <= Fix.Zero)
                return;
            UpdateActors(dt);
        }

        static void UpdateActors(Fix dt)
        {
            foreach (SlimeController slime in Object.FindObjectsOfType<SlimeController>(true))
            {
                if (slime == null || slime.IsDestroyed || !slime.HasSpawned) continue;
                PlayerCollision collision = slime.GetActivePlayerCollision();
                if (collision == null || collision.IsDestroyed || !collision.gameObject.activeInHierarchy) continue;
                PlayerBody body = collision.GetComponent<PlayerBody>();
                if (body == null) continue;
                PlayerPhysics physics = collision.GetComponent<PlayerPhysics>();
                // Without PlayerPhysics, the radius is taken as 0.76 times the body scale.
                Fix radius = physics != null ? physics.radius : (Fix)0.76 * body.fixtrans.Scale;

                State state;
                if (!actors.TryGetValue(slime, out state))
                {
                    state = new State();
                    actors.Add(slime, state);
                }

                // Per-player time step. A non-positive step skips this player for the tick and
                // leaves its state untouched.
                Fix step = GameTime.FixedDeltaTime(slime.GetPlayerId(), dt);
                if (step <= Fix.Zero) continue;

                // The player counts as on the support only when grounded on this state's own
                // platform. Grounded on anything else counts as other ground.
                bool onSupport = physics != null && physics.IsGrounded() && physics.getAttachedGround() == state.Support;
                bool onOtherGround = physics != null && physics.IsGrounded() && !onSupport;
                bool sinking = state.Contact.Update(body.position.y - radius, DesertRuntime.FloorHeight, radius,
                    body.Velocity.y, step, onSupport, onOtherGround);
                state.Clock.Tick(sinking, step);

                // Leaving the sand clears the kill flag and both effect timers, so sound and
                // particles fire on the first step of the next capture.
                if (!sinking)
                {
                    state.Killed = false;
                    state.ParticleTime = state.SoundTime = Fix.Zero;
                    continue;
                }
                if (state.Clock.Dead)
                {
                    if (!state.Killed)
                    {
                        state.Killed = true;
                        // Environmental kill recorded as drowning. The support and effect steps
                        // are then skipped for this player.
                        collision.killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID, false, true, CauseOfDeath.Drowned);
                    }
                    continue;
                }

                // The support top sinks with the clock's depth. Radius 1 at time 5 puts it 1.225
                // below the floor.
                Fix top = DesertRuntime.FloorHeight - state.Clock.Depth(radius);
                if (physics != null)
                {
                    if (state.Support == null || state.Support.IsDestroyed)
                        state.Support = CreateSupport(top);
                    BoplBody ground = state.Support.GetGroundBody();
                    ground.rotation = Fix.Zero;
                    ground.position = new Vec2(Fix.Zero, top - (Fix)0.05);
                    PlatformPhysics.Kinematic(state.Support);
                    PlatformPhysics.SynchronizePose(state.Support);
                    // Only a player that is not rising and not yet attached is snapped so its foot
                    // rests on the support top, then attached through Land.
                    if (!onSupport && body.Velocity.y <= Fix.Zero)
                    {
                        Vec2 landing = new Vec2(body.position.x, top + radius);
                        body.position = landing;
                        Land(physics, state.Support, landing);
                    }
                    if (physics.IsGrounded() && physics.getAttachedGround() == state.Support)
                    {
                        // Grounded speed is clamped by the clock factor. At time 5 that is one
                        // eighth of Speed.
                        physics.groundedSpeed = Fix.Clamp(physics.groundedSpeed,
                            -physics.Speed * state.Clock.Factor, physics.Speed * state.Clock.Factor);
                        physics.AlignToGround();
                        body.up = Vec2.up;
                        body.transform.rotation = Quaternion.identity;
                        // Self-imposed and external velocity are zeroed, so only grounded movement
                        // moves the player.
                        body.selfImposedVelocity = body.externalVelocity = Vec2.zero;
                    }
                }
                else
                {
                    // Without PlayerPhysics, the body is only snapped down while not rising. Its
                    // horizontal self-imposed speed is capped at 19 times the factor, which is
                    // 4.75 at factor 0.25.
                    if (body.Velocity.y <= Fix.Zero)
                        body.position = new Vec2(body.position.x, top + radius);
                    Fix maxSpeed = (Fix)19L * state.Clock.Factor;
                    body.selfImposedVelocity = new Vec2(
                        Fix.Clamp(body.selfImposedVelocity.x, -maxSpeed, maxSpeed), body.selfImposedVelocity.y);
                }

                state.SoundTime -= step;
                if (state.SoundTime <= Fix.Zero)
                {
                    SurfaceAudio.PlayQuicksand(collision.gameObject);
                    // Quicksand sound repeats every 1.05 time units and particles every 0.22.
                    state.SoundTime = (Fix)1.05;
                }
                state.ParticleTime -= step;
                if (state.ParticleTime <= Fix.Zero)
                {
                    SpriteRenderer renderer = collision.GetComponentInChildren<SpriteRenderer>();
                    // Particles spawn at the player's x on the sand floor, not at the sunken body.
                    SurfaceEffects.Sand(new Vector3((float)body.position.x, (float)DesertRuntime.FloorHeight,
                        collision.transform.position.z), Vector3.up, renderer);
                    state.ParticleTime = (Fix)0.22;
                }
            }
        }

        static StickyRoundedRectangle CreateSupport(Fix top)
        {
            GameObject platform = PlatformApi.PlatformApi.SpawnPlatform(Fix.Zero, top - (Fix)0.05, (Fix)250L, (Fix)0.01,
                (Fix)0.04, Fix.Zero, 0.01, new Vector4[] { new Vector4(1f, 1f, 1f, 1f) }, PlatformType.slime, false,
                MelvolinSprites.Get("areia_rectangle"), PlatformApi.PlatformApi.PathType.None, 1d, null, 1d, 100d, 100d,
                null, 1d, 1d, 1d, 5d, 1d);
            platform.name = "_MelvolinPlayerOnlyQuicksandSupport";
            platform.AddComponent<QuicksandSupport>();
            StickyRoundedRectangle support = platform.GetComponent<StickyRoundedRectangle>();
            support.GetGroundBody().rotation = Fix.Zero;
            // The physics shape, sprite and child renderers are disabled, so the platform neither
            // collides generally nor shows. Players are attached to it through Land.
            support.DPhysicsShape().enabled = false;
            support.GetSpriteRenderer().enabled = false;
            GrowOnStart grow = platform.GetComponent<GrowOnStart>();
            if (grow != null) Updater.DestroyFix(grow);
            foreach (Renderer renderer in platform.GetComponentsInChildren<Renderer>())
                renderer.enabled = false;
            WaterWaves waves = platform.GetComponent<WaterWaves>();
            if (waves != null) waves.enabled = false;
            PlatformPhysics.Kinematic(support);
            return support;
        }
    }

    /// <summary>
    /// Marker component: UprightPostfix checks for it to recognise quicksand support platforms.
    /// </summary>
    public sealed class QuicksandSupport : MonoBehaviour
    {
    }
}
