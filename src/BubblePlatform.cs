/*
 * Turns a sticky platform into a floating bubble. A BubbleClock runs its life and a
 * BubbleWindMotion adds its drift. Each UpdateSim step initializes it lazily and, while it is
 * collidable, bobs it around its stored home pose. The step also starts the clock when players
 * stand on it, ticks the clock with per-surface tuning, then acts on the clock's one-step flags.
 * On return it restores size and pose; when it stops being collidable it disables the collider and
 * drops players; on burst it clears attachments and plays effects; once hidden it destroys a
 * thrown bubble or stuck arrows. Touch and Hit are reached from OnCollide and from static hook
 * methods for beams, arrows, explosions and wall raycasts.
 */
using System;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BelteVo
{
    // A temporary floating bubble: touching it makes it tremble and then burst; a hit
    // (projectile, explosion, bolt, dash, ...) makes it burst at once. When it bursts it pushes
    // nearby bodies away, destroys objects attached to it and drops the players standing on it.
    // Once hidden it reappears at its home position after the configured delay.
    public sealed class BubblePlatform : MonoUpdatable, ICollisionCallback
    {
        /// <summary>
        /// Reflects a non-public DetPhysics field that BeamPostfix reads. VerifyFields throws if it
        /// is null.
        /// </summary>
        private static readonly FieldInfo BeamHits = typeof(DetPhysics).GetField("beamRaycastHitRRs", BindingFlags.Instance | BindingFlags.NonPublic);
        private readonly BubbleClock clock = new BubbleClock();
        private readonly BubbleWindMotion wind = new BubbleWindMotion();
        private StickyRoundedRectangle platform;
        private DPhysicsRoundedRect collider;
        private bool registered;
        private bool errorLogged;
        private bool returnedLogged;
        /// <summary>
        /// Snapshot of the collider size and body rotation taken at initialization, reapplied when
        /// the bubble returns.
        /// </summary>
        private BoplFixedMath.Fix originalWidth;
        private BoplFixedMath.Fix originalHeight;
        private BoplFixedMath.Fix originalRadius;
        private BoplFixedMath.Fix originalScale;
        private BoplFixedMath.Fix originalRotation;
        /// <summary>
        /// Rest position recorded at initialization. The bob and wind offsets are added to it each
        /// step, and the bubble snaps back to it on return.
        /// </summary>
        private Vec2 home;
        /// <summary>
        /// Phase of the sine bob. It advances only while collidable and restarts at zero on return.
        /// </summary>
        private BoplFixedMath.Fix bobTime;
        /// <summary>
        /// A MaterialBall on the same object marks a thrown bubble. It stays still while held and
        /// is destroyed once hidden.
        /// </summary>
        private MaterialBall projectile;

        // Set while the level editor moves the body itself.
        public bool EditorMotion;

        public BubbleClock Clock => clock;
        public bool Initialized => registered;
        public Vec2 WindOffset => wind.Offset;
        public Vec2 Home => home;

        public override bool IsEnabled() => base.IsEnabled();

        /// <summary>
        /// Components are looked up again on every call. The guard makes the call a no-op once
        /// registered, or while any required piece is missing, so UpdateSim can retry it.
        /// </summary>
        public void Initialize()
        {
            projectile = GetComponent<MaterialBall>();
            platform = GetComponent<StickyRoundedRectangle>();
            collider = GetComponent<DPhysicsRoundedRect>();
            if (registered || platform == null || collider == null || platform.GetGroundBody() == null)
            {
                return;
            }

            Vec2 extents = collider.CalcExtents();
            originalWidth = extents.x;
            originalHeight = extents.y;
            originalRadius = collider.radius;
            originalScale = collider.Scale;
            home = platform.GetGroundBody().position;
            originalRotation = platform.GetGroundBody().rotation;
            PlatformPhysics.Kinematic(platform);

            HierarchyNumber = platform.HierarchyNumber;
            // registered turns true only after the callback is registered, so OnDestroy
            // unregisters only what was registered.
            collider.RegisterCollisionCallback(this);
            registered = true;
            if (MelvolinPlugin.Log != null)
            {
                MelvolinPlugin.Log.LogInfo("MELVOLIN bolha inicializada: " + gameObject.name + " em " + home);
            }
        }

        /// <summary>
        /// Joins the Updater as soon as the component wakes, before Init is called.
        /// </summary>
        private void Awake()
        {
            Updater.RegisterUpdatable(this);
        }

        /// <summary>
        /// A failure inside Initialize is logged instead of thrown. UpdateSim tries again later
        /// because registered is still false.
        /// </summary>
        public override void Init()
        {
            try
            {
                Initialize();
            }
            catch (Exception exception)
            {
                ReportError(exception);
            }
        }

        // The bubble delay: first touch only starts the trembling phase.
        public void Touch()
        {
            // A thrown bubble held by a player ignores touches and hits.
            if (projectile != null && projectile.Held)
            {
                return;
            }
            // The phase is read before Touch so the message is logged only on the step that leaves
            // Ready.
            bool wasReady = clock.Phase == BubblePhase.Ready;
            clock.Touch();
            if (wasReady && MelvolinPlugin.Log != null)
            {
                MelvolinPlugin.Log.LogInfo("MELVOLIN bolha tocada: estouro em 2.2 s, em qualquer ponto da superficie.");
            }
        }

        // Projectiles, explosions, bolts and dashes shatter the bubble at once.
        public void Hit()
        {
            if (projectile != null && projectile.Held)
            {
                return;
            }
            // Read before Hit, so the message appears only when this call actually starts the
            // burst.
            bool wasCollidable = clock.Collidable;
            clock.Hit();
            if (wasCollidable && MelvolinPlugin.Log != null)
            {
                MelvolinPlugin.Log.LogInfo("MELVOLIN bolha atingida: iniciando estouro.");
            }
        }

        /// <summary>
        /// Wind only affects a registered, collidable bubble while the game runs and time is not
        /// stopped.
        /// </summary>
        public void PushWind(Vec2 force)
        {
            if (!registered || !clock.Collidable || GameSessionHandler.GameIsPaused || GameTime.IsTimeStopped())
            {
                return;
            }
            wind.Push(force);
        }

        /// <summary>
        /// Places the body at the given position plus the current wind drift without changing home.
        /// A later return therefore still snaps back to the original home unless EditorMotion is
        /// set.
        /// </summary>
        public void ApplyEditorPosition(Vec2 position)
        {
            if (!registered || platform.IsDestroyed)
            {
                return;
            }
            platform.GetGroundBody().position = position + wind.Offset;
            PlatformPhysics.SynchronizePose(platform);
        }

        /// <summary>
        /// Checks run in order. Weapons and effects hit first. A Dash counts only when NormalPlayer
        /// is false, such as while the dash is active. A dropped boulder hits only if its squared
        /// impact speed exceeds one; (0.8, 0.5) gives 0.89 and does not. Any other player contact
        /// just starts the tremble.
        /// </summary>
        public void OnCollide(CollisionInformation collision)
        {
            if (!registered || !clock.Collidable || collision.colliderPP.fixTrans == null)
            {
                return;
            }
            GameObject other = collision.colliderPP.fixTrans.gameObject;
            if (other.GetComponent<Arrow>() != null || other.GetComponent<Grenade>() != null || other.GetComponent<Explosion>() != null || other.GetComponent<BlackHole>() != null)
            {
                Hit();
                return;
            }
            if (other.GetComponent<SpikeAttack>() != null || other.GetComponent<SimpleSparkNode>() != null || other.GetComponent<StretchableLightning>() != null || (!SurfaceAttacks.NormalPlayer(other) && other.GetComponent<Dash>() != null))
            {
                Hit();
                return;
            }
            Boulder boulder = other.GetComponent<Boulder>();
            if (boulder != null && boulder.HasBeenDropped() && Vec2.SqrMagnitude(collision.colliderImpactVelocity) > BoplFixedMath.Fix.One)
            {
                Hit();
                return;
            }
            if (other.GetComponent<PlayerPhysics>() != null)
            {
                Touch(); // The delay starts with any touch on the surface.
            }
        }

        // Players may attach to a bubble while it is still collidable.
        public static bool CanAttach(StickyRoundedRectangle ground, Vec2 location)
        {
            // Grounds without a BubblePlatform return false, and bubbles allow attaching only
            // while Ready or Trembling.
            BubblePlatform bubble = ground == null ? null : ground.GetComponent<BubblePlatform>();
            return bubble != null && bubble.clock.Collidable;
        }

        public static void RestrictToTop(PlayerPhysics physics)
        {
        }

        public static bool HopPrefix(PlayerPhysics __instance)
        {
            return __instance.IsGrounded();
        }

        /// <summary>
        /// Rotates the surface normal a quarter turn to get a tangent. A normal of (0, 1) becomes
        /// (1, 0), so the player leaves along the surface at groundedSpeed before being ungrounded.
        /// </summary>
        private static void Release(PlayerPhysics physics, StickyRoundedRectangle ground)
        {
            PlayerBody body = physics.GetPlayerBody();
            Vec2 normal = ground.currentNormal(body);
            body.selfImposedVelocity = new Vec2(normal.y, -normal.x) * physics.groundedSpeed;
            physics.UnGround(keepInputInRelativeMode: true);
        }

        // Wall raycasts pass through bubbles unless they reach the front of a bubble that can
        // still be attached to.
        public static void CheckWallPostfix(Vec2 pos, Vec2 dir, BoplFixedMath.Fix speed, ref RaycastInformation __result)
        {
            if (!__result.HitSomething() || __result.pp.fixTrans == null || __result.pp.fixTrans.GetComponent<BubblePlatform>() == null)
            {
                return;
            }
            // Every bubble collider disabled during the search is listed here, so the finally
            // block re-enables each one even if a recast throws.
            System.Collections.Generic.List<DPhysicsRoundedRect> ignored = new System.Collections.Generic.List<DPhysicsRoundedRect>();
            try
            {
                // At most 24 bubbles are skipped before the last result is kept.
                for (int removed = 0; removed < 24; removed++)
                {
                    if (!__result.HitSomething())
                    {
                        return;
                    }
                    if (__result.pp.fixTrans == null)
                    {
                        return;
                    }
                    StickyRoundedRectangle hitPlatform = __result.pp.fixTrans.GetComponent<StickyRoundedRectangle>();
                    BubblePlatform hitBubble = hitPlatform == null ? null : hitPlatform.GetComponent<BubblePlatform>();
                    // The loop stops on a non-bubble hit, or on an attachable bubble whose normal
                    // faces against the ray (dot at most zero), so that hit is kept.
                    if (hitBubble == null || (CanAttach(hitPlatform, __result.nearPos) && Vec2.Dot(dir, hitPlatform.currentNormal(__result.nearPos)) <= BoplFixedMath.Fix.Zero))
                    {
                        break;
                    }
                    // Returning here still runs the finally block, which restores the colliders
                    // disabled so far.
                    if (hitBubble.collider == null)
                    {
                        return;
                    }
                    ignored.Add(hitBubble.collider);
                    hitBubble.collider.enabled = false;
                    // Recasts with the same arguments while every bubble passed so far has its
                    // collider disabled.
                    __result = DetPhysics.Get().RaycastToClosestRoundedRect(pos, dir, speed);
                }
            }
            finally
            {
                foreach (DPhysicsRoundedRect bubble in ignored)
                {
                    if (bubble != null)
                    {
                        bubble.enabled = true;
                    }
                }
            }
        }

        public static void BeamPostfix(DetPhysics __instance, int ind)
        {
            // Bounds-checks the index against the reflected hit array. Beams whose owner has time
            // stopped are skipped.
            FixTransform[] hits = (FixTransform[])BeamHits.GetValue(__instance);
            if (hits == null || ind < 0 || ind >= hits.Length || hits[ind] == null || GameTime.IsTimeStoppedFor(__instance.beamBodies[ind].ownerId))
            {
                return;
            }
            BubblePlatform bubble = hits[ind].GetComponent<BubblePlatform>();
            if (bubble != null)
            {
                bubble.Hit();
            }
        }

        public static void ArrowPrefix(CollisionInformation collision)
        {
            if (collision.colliderPP.fixTrans == null)
            {
                return;
            }
            BubblePlatform bubble = collision.colliderPP.fixTrans.GetComponent<BubblePlatform>();
            if (bubble != null)
            {
                bubble.Hit();
            }
        }

        // Explosions also hit the bubbles inside their blast radius.
        public static void ExplosionPostfix(Explosion __instance)
        {
            DPhysicsCircle blast = __instance.GetComponent<DPhysicsCircle>();
            FixTransform transform = __instance.GetComponent<FixTransform>();
            if (blast == null || transform == null)
            {
                return;
            }
            // A fresh 128-entry buffer is filled by the cast, and only the first found entries are
            // read.
            PhysicsParent[] direct = new PhysicsParent[128];
            int found = DetPhysics.Get().circleCastRoundedRect(transform.position, blast.radius, ref direct);
            for (int i = 0; i < found; i++)
            {
                BubblePlatform bubble = direct[i].fixTrans == null ? null : direct[i].fixTrans.GetComponent<BubblePlatform>();
                if (bubble != null)
                {
                    bubble.Hit();
                }
            }
        }

        public override void UpdateSim(BoplFixedMath.Fix deltaTime)
        {
            if (GameSessionHandler.GameIsPaused || GameSessionHandler.HasGameEnded())
            {
                return;
            }
            // Player time scale multiplies the step. With deltaTime 1/60 and scale 0.5, delta is
            // 1/120. A zero or negative product freezes everything, including the clock.
            BoplFixedMath.Fix delta = deltaTime * GameTime.PlayerTimeScale;
            if (delta <= BoplFixedMath.Fix.Zero)
            {
                return;
            }
            try
            {
                if (!registered)
                {
                    Initialize();
                }
                if (!registered || platform.IsDestroyed)
                {
                    return;
                }
                if (projectile != null && projectile.Held)
                {
                    return;
                }

                // Position is home plus wind plus sin(bobTime times bob speed) times bob height,
                // with defaults of 0.9 and 0.3. At a sine peak the bubble sits 0.3 above home plus
                // drift. Editor motion and thrown bubbles skip the write but still sync the pose.
                if (clock.Collidable)
                {
                    bobTime += delta;
                    wind.Tick(delta);
                    if (!EditorMotion && projectile == null)
                    {
                        MelvolinMapData.SurfaceOptions motion = SurfaceTuning.Get(platform);
                        platform.GetGroundBody().position = home + wind.Offset + Vec2.up * (BoplFixedMath.Fix.Sin(bobTime * (BoplFixedMath.Fix)(motion == null ? 0.9 : motion.BubbleBobSpeed)) * (BoplFixedMath.Fix)(motion == null ? 0.3 : motion.BubbleBob));
                    }
                    PlatformPhysics.SynchronizePose(platform);
                }
                // Any player grounded on this floating platform starts the countdown.
                foreach (PlayerPhysics player in Object.FindObjectsOfType<PlayerPhysics>())
                {
                    // Called every step for each standing player. Touch only acts on a Ready
                    // bubble, so this does not reset the countdown.
                    if (player.IsGrounded() && player.getAttachedGround() == platform)
                    {
                        Touch();
                    }
                }

                // The collider state from the last step tells whether the bubble was collidable
                // before this tick.
                bool wasCollidable = collider.enabled;
                MelvolinMapData.SurfaceOptions values = SurfaceTuning.Get(platform);
                // Defaults are a 2.2 touch delay and a 10 return delay. Turning respawn off passes
                // -1, which BubbleClock treats as never returning.
                clock.Tick(delta, (BoplFixedMath.Fix)(values == null ? 2.2 : values.BubbleDelay), values != null && !values.BubbleRespawn ? (BoplFixedMath.Fix)(-1L) : (BoplFixedMath.Fix)(values == null ? 10.0 : values.BubbleRespawnSeconds));
                // Restores the bubble to its recorded shape and pose: wind and bob are cleared,
                // then scale, size, position, rotation and velocities are reset, and the pose is
                // synced last.
                if (clock.JustReturned)
                {
                    wind.Reset();
                    bobTime = BoplFixedMath.Fix.Zero;
                    collider.Scale = originalScale;
                    GetComponent<ResizablePlatform>().ResizePlatform(originalHeight, originalWidth, originalRadius, true);
                    if (!EditorMotion)
                    {
                        platform.GetGroundBody().position = home;
                    }
                    platform.GetGroundBody().rotation = originalRotation;
                    collider.velocity = Vec2.zero;
                    collider.angularVelocity = BoplFixedMath.Fix.Zero;
                    PlatformPhysics.SynchronizePose(platform);
                    if (!returnedLogged && MelvolinPlugin.Log != null)
                    {
                        MelvolinPlugin.Log.LogInfo("MELVOLIN bolha reapareceu apos 10 s.");
                    }
                    returnedLogged = true;
                }
                // The collider follows the clock every step, so it is off while Bursting or
                // Hidden.
                collider.enabled = clock.Collidable;
                // True only on the step when the bubble stops being collidable, so players are
                // dropped once.
                if (wasCollidable && !clock.Collidable)
                {
                    DropPlayers();
                }
                // Set both by a direct Hit and by the tremble timing out.
                if (clock.JustBurst)
                {
                    RemoveAttachments();
                    PopEffects();
                }
                if (clock.JustHidden)
                {
                    if (projectile != null)
                    {
                        // Returning here skips resetting errorLogged, since the object is being
                        // destroyed.
                        Updater.DestroyFix(gameObject); // thrown bubbles are consumed when they pop.
                        return;
                    }
                    else
                    {
                        // Arrows stuck in the hidden bubble are destroyed with it.
                        Arrow[] arrows = GetComponentsInChildren<Arrow>();
                        for (int i = 0; i < arrows.Length; i++)
                        {
                            Updater.DestroyFix(arrows[i].gameObject);
                        }
                    }
                }
                // Reached only after a step with no exception, so the next error is logged again.
                errorLogged = false;
            }
            catch (Exception exception)
            {
                ReportError(exception);
            }
        }

        private void PopEffects()
        {
            Vec2 extents = collider.CalcExtents();
            // Reach is the larger extent plus the radius plus 4, times 1.5. Extents (3, 1) with
            // radius 0.5 give (3 + 0.5 + 4) times 1.5 = 11.25.
            BoplFixedMath.Fix reach = (BoplFixedMath.Fix.Max(extents.x, extents.y) + collider.radius + (BoplFixedMath.Fix)4L) * (BoplFixedMath.Fix)1.5;
            MelvolinMapData.SurfaceOptions popSettings = SurfaceTuning.Get(platform);
            PlatformPhysics.RadialBurst(platform.GetGroundBody().position, reach, (BoplFixedMath.Fix)(popSettings == null ? 1.0 : popSettings.BubblePush));
            Vec2 center = collider.GetRoundedRect().Pos();
            Vector3 visualCenter = new Vector3((float)center.x, (float)center.y, 0f);
            // Each effect has its own try block, so a failing flash does not stop the water effect
            // or the sound.
            try
            {
                SurfaceEffects.BubbleFlash(visualCenter, platform.GetSpriteRenderer(), (float)reach);
            }
            catch (Exception exception)
            {
                ReportError(exception);
            }
            try
            {
                SurfaceEffects.Water(visualCenter, platform.GetSpriteRenderer());
            }
            catch (Exception exception)
            {
                ReportError(exception);
            }
            try
            {
                SurfaceAudio.PlayBubble(gameObject);
            }
            catch (Exception exception)
            {
                ReportError(exception);
            }
        }

        private void RemoveAttachments()
        {
            // Destroys child objects that implement IPlatformAttachable, leaving the bubble's own
            // object alone. It then detaches every rope whose parent platform is this one.
            MonoUpdatable[] updatables = GetComponentsInChildren<MonoUpdatable>();
            for (int i = 0; i < updatables.Length; i++)
            {
                if (updatables[i].gameObject != gameObject && updatables[i] is IPlatformAttachable)
                {
                    Updater.DestroyFix(updatables[i].gameObject);
                }
            }
            RopeAttachment[] ropes = Object.FindObjectsOfType<RopeAttachment>();
            for (int i = 0; i < ropes.Length; i++)
            {
                if (ropes[i].GetPlatformParent() == platform)
                {
                    SurfaceAttacks.DetachRope(ropes[i]);
                }
            }
        }

        /// <summary>
        /// Logs the first error only, until a successful UpdateSim step clears errorLogged.
        /// </summary>
        private void ReportError(Exception error)
        {
            if (!errorLogged && MelvolinPlugin.Log != null)
            {
                MelvolinPlugin.Log.LogError("MELVOLIN bolha: " + error);
            }
            errorLogged = true;
        }

        private void DropPlayers()
        {
            foreach (PlayerPhysics player in Object.FindObjectsOfType<PlayerPhysics>())
            {
                if (player.IsGrounded() && player.getAttachedGround() == platform)
                {
                    Release(player, platform);
                }
            }
        }

        /// <summary>
        /// The callback is removed only when Initialize registered it.
        /// </summary>
        private void OnDestroy()
        {
            IsDestroyed = true;
            if (collider != null && registered)
            {
                collider.UnRegisterCollisionCallback(this);
            }
        }

        /// <summary>
        /// Throws MissingFieldException when the reflected field was not found, since BeamPostfix
        /// would otherwise fail on BeamHits.GetValue.
        /// </summary>
        public static void VerifyFields()
        {
            if (BeamHits == null)
            {
                throw new MissingFieldException("DetPhysics.beamRaycastHitRRs ausente.");
            }
        }
    }
}
