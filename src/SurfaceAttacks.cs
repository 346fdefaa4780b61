/*
 * Static hook methods, shaped as HarmonyLib prefixes, postfixes and a finalizer, that route
 * attacks and forces onto the custom surfaces. Bubbles are hit or pushed by wind, clouds are
 * destroyed, wood is damaged at a point, and root terrain receives wind or black holes. Hit is the
 * shared dispatch that the attack hooks funnel into with a contact point and radius. Wind handling
 * uses thread-static state: WindPrefix opens a gust scope, PushRootWind and ForcePrefix read it
 * during the gust, and WindPostfix or WindFinalizer restore the earlier depth.
 */
using BoplFixedMath;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BelteVo
{
    public static class SurfaceAttacks
    {
        private static readonly FieldInfo BeamHits = typeof(DetPhysics)
            .GetField("beamRaycastHitRRs", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo RRPairs = typeof(DetPhysics)
            .GetField("potentialColliderIds_RR_RR", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Counts nested gust shockwave calls on this thread. windRoots collects the roots already
        /// pushed during the outermost gust.
        /// </summary>
        [ThreadStatic] private static int windDepth;
        [ThreadStatic] private static HashSet<RootTerrain> windRoots;

        /// <summary>
        /// The depth is saved before any increment so the postfix or finalizer restores it exactly.
        /// Non-gust shockwaves leave it unchanged, and only the outermost gust clears the root set.
        /// </summary>
        public static void WindPrefix(Shockwave __instance, out int __state)
        {
            __state = windDepth;
            if (!__instance.isGustAbility) return;
            if (windDepth == 0)
            {
                if (windRoots == null) windRoots = new HashSet<RootTerrain>();
                else windRoots.Clear();
            }
            windDepth++;
        }

        /// <summary>
        /// Outside a gust it returns false so the caller handles the root itself. Inside one, each
        /// root is pushed at most once, and true is returned even for repeats.
        /// </summary>
        public static bool PushRootWind(RootTerrain root, Vec2 impulse)
        {
            if (windDepth <= 0) return false;
            if (windRoots == null) windRoots = new HashSet<RootTerrain>();
            if (windRoots.Add(root)) root.PushWind(impulse);
            return true;
        }

        public static void WindPostfix(int __state)
        {
            windDepth = __state;
            if (windDepth == 0) windRoots?.Clear();
        }

        /// <summary>
        /// Restores the depth when the patched method throws, then returns the exception unchanged.
        /// </summary>
        public static Exception WindFinalizer(Exception __exception, int __state)
        {
            windDepth = __state;
            if (windDepth == 0) windRoots?.Clear();
            return __exception;
        }

        public static void Verify()
        {
            if (BeamHits == null || RRPairs == null)
                throw new MissingFieldException("DetPhysics: campos de ataque/colisao ausentes.");
        }

        /// <summary>
        /// One target can carry several surface components, and each one present reacts. Only wood
        /// uses the point and radius.
        /// </summary>
        public static void Hit(StickyRoundedRectangle target, Vec2 point, Fix radius)
        {
            if (target == null || target.IsDestroyed) return;
            BubblePlatform bubble = target.GetComponent<BubblePlatform>();
            if (bubble != null) bubble.Hit();
            CloudPlatform cloud = target.GetComponent<CloudPlatform>();
            if (cloud != null) cloud.DestroyCloud();
            WoodPlatform wood = target.GetComponent<WoodPlatform>();
            if (wood != null) wood.Hit(point, radius);
        }

        /// <summary>
        /// False while the object has an active, enabled Dash. Otherwise true for objects with
        /// PlayerPhysics or SlimeController.
        /// </summary>
        public static bool NormalPlayer(GameObject other)
        {
            Dash dash = other.GetComponent<Dash>();
            if (dash != null && dash.isActiveAndEnabled) return false;
            return other.GetComponent<PlayerPhysics>() != null
                || other.GetComponent<SlimeController>() != null;
        }

        public static bool Hook(GameObject other)
        {
            return other.GetComponent<RopeHook>() != null;
        }

        /// <summary>
        /// Any sticky rounded rectangle counts, except a boulder that has been dropped.
        /// </summary>
        public static bool PassivePlatform(GameObject other)
        {
            Boulder boulder = other.GetComponent<Boulder>();
            return other.GetComponent<StickyRoundedRectangle>() != null
                && (boulder == null || !boulder.HasBeenDropped());
        }

        public static void BeamPostfix(DetPhysics __instance, int ind)
        {
            FixTransform[] hits = (FixTransform[])BeamHits.GetValue(__instance);
            if (hits == null || ind < 0 || ind >= hits.Length
                || hits[ind] == null || GameTime.IsTimeStoppedFor(__instance.beamBodies[ind].ownerId))
                return;
            DetPhysics.BeamBody beam = __instance.beamBodies[ind];
            // The beam's end point is snapped to the closest point on the hit platform and used
            // with radius 0.4. Hits without a sticky platform reach Hit as null and are ignored
            // there.
            Vec2 point = beam.position + beam.direction * beam.distance;
            StickyRoundedRectangle target = hits[ind].GetComponent<StickyRoundedRectangle>();
            if (target != null) point = target.DPhysicsShape().GetRoundedRect()
                .GetClosestPoint(point);
            Hit(target, point, (Fix)0.4);
        }

        public static void ArrowPrefix(CollisionInformation collision)
        {
            if (collision.colliderPP.fixTrans == null) return;
            Hit(collision.colliderPP.fixTrans.GetComponent<StickyRoundedRectangle>(),
                collision.contactPoint, (Fix)0.35);
        }

        public static void ExplosionPostfix(Explosion __instance)
        {
            // The stamp component makes each explosion dispatch only once, even if the postfix
            // runs again for it.
            SurfaceExplosionStamp stamp = __instance.GetComponent<SurfaceExplosionStamp>()
                ?? __instance.gameObject.AddComponent<SurfaceExplosionStamp>();
            if (stamp.Dispatched) return;
            stamp.Dispatched = true;
            FixTransform origin = __instance.GetComponent<FixTransform>();
            if (origin == null) return;
            Fix radius = TerrainHooks.ExplosionRadius(__instance);
            DetPhysics physics = DetPhysics.Get();
            Circle area = new Circle { center = origin.position, radius = radius };
            // Scans every active rounded rectangle overlapping the blast circle. Each one is hit
            // at the explosion center with 0.7 of the radius, so a radius of 5 gives 3.5.
            for (int index = 0; index < physics.roundedRects.Length; index++)
            {
                PhysicsParent parent = physics.roundedRects.physicsParents[index];
                if (parent.monobehaviourCollider == null
                    || parent.monobehaviourCollider.IsDestroyed
                    || !DetPhysics.IsActive(parent)
                    || !PhysTools.CollisionTest(area,
                        physics.roundedRects.colliders[index])) continue;
                Hit(parent.fixTrans.GetComponent<StickyRoundedRectangle>(), origin.position,
                    radius * (Fix)0.7);
            }
        }

        /// <summary>
        /// Other surfaces return true and keep normal hook behaviour. A cloud or bubble is damaged,
        /// then the rope is detached or the bare hook destroyed, and false skips the original
        /// collision handling.
        /// </summary>
        public static bool HookPrefix(RopeHook __instance, CollisionInformation collision)
        {
            if (collision.colliderPP.fixTrans == null) return true;
            Component touched = collision.colliderPP.fixTrans;
            CloudPlatform cloud = touched.GetComponent<CloudPlatform>();
            BubblePlatform bubble = touched.GetComponent<BubblePlatform>();
            if (cloud == null && bubble == null) return true;
            if (cloud != null) cloud.DestroyCloud();
            if (bubble != null) bubble.Hit();
            RopeAttachment attachment = __instance.GetComponent<RopeAttachment>();
            if (attachment != null) DetachRope(attachment);
            else Updater.DestroyFix(__instance.gameObject);
            return false;
        }

        /// <summary>
        /// Gives the rope's top attachment half mass, time in air 100 and zero force, detaches it,
        /// then destroys the attachment object. Null or destroyed attachments are ignored.
        /// </summary>
        public static void DetachRope(RopeAttachment attachment)
        {
            if (attachment == null || attachment.IsDestroyed) return;
            RopeBody body = attachment.GetInitializedRopeBody();
            if (body != null)
            {
                body.SetMass01(Fix.Fraction(1, 2), attachment.topAttachment, Fix.One);
                body.SetTimeInAir((Fix)100, attachment.topAttachment);
                body.SetForce(Vec2.zero, attachment.topAttachment);
                body.Dettach(attachment.topAttachment);
            }
            Updater.DestroyFix(attachment.gameObject);
        }

        /// <summary>
        /// A platform-attached rope is cut, and its normal update skipped, once its bubble stops
        /// being collidable or its cloud is dead.
        /// </summary>
        public static bool RopeUpdatePrefix(RopeAttachment __instance)
        {
            StickyRoundedRectangle parent = __instance.GetPlatformParent();
            if (parent == null || !__instance.IsPlatformAttachment()) return true;
            BubblePlatform bubble = parent.GetComponent<BubblePlatform>();
            CloudPlatform cloud = parent.GetComponent<CloudPlatform>();
            if ((bubble != null && !bubble.Clock.Collidable)
                || (cloud != null && cloud.Dead))
            { DetachRope(__instance); return false; }
            return true;
        }

        /// <summary>
        /// Spikes do nothing while time is stopped, and hit with radius 0.6.
        /// </summary>
        public static void SpikePrefix(CollisionInformation collision)
        {
            if (GameTime.IsTimeStopped() || collision.colliderPP.fixTrans == null) return;
            Hit(collision.colliderPP.fixTrans.GetComponent<StickyRoundedRectangle>(),
                collision.contactPoint, (Fix)0.6);
        }

        /// <summary>
        /// Thrown bubbles with a MaterialBall take forces normally. A cloud is destroyed and a
        /// bubble is pushed during a gust but hit otherwise, and both block the force. Wood is made
        /// lightweight and then still takes it.
        /// </summary>
        public static bool ForcePrefix(DPhysicsRoundedRect __instance, Vec2 __0 = default)
        {
            if (__instance.GetComponent<MaterialBall>() != null) return true;
            CloudPlatform cloud = __instance.GetComponent<CloudPlatform>();
            if (cloud != null && cloud.Initialized)
            { cloud.DestroyCloud(); return false; }
            BubblePlatform bubble = __instance.GetComponent<BubblePlatform>();
            if (bubble != null && bubble.Initialized)
            {
                if (windDepth > 0) bubble.PushWind(__0);
                else bubble.Hit();
                return false;
            }
            WoodPlatform wood = __instance.GetComponent<WoodPlatform>();
            if (wood != null && wood.Initialized)
                PlatformPhysics.Lightweight(wood.Platform);
            return true;
        }

        /// <summary>
        /// Checks run in order: bubble, cloud, root terrain, then wood on a controlled moving
        /// platform. Any of these blocks the original handling, and everything else keeps it.
        /// </summary>
        public static bool BlackHolePrefix(CollisionInformation collision, BlackHole __instance)
        {
            FixTransform touched = collision.colliderPP.fixTrans;
            if (touched == null) return true;
            BubblePlatform bubble = touched.GetComponent<BubblePlatform>();
            if (bubble != null) { bubble.Hit(); return false; }
            CloudPlatform cloud = touched.GetComponent<CloudPlatform>();
            if (cloud != null) { cloud.DestroyCloud(); return false; }
            MapBodyOverride movingPlatform = touched.GetComponent<MapBodyOverride>();
            RootTerrain root = RootTerrain.From(
                touched.GetComponent<StickyRoundedRectangle>());
            if (root != null)
            {
                // A root queues the black hole only if the hole has positive mass and its center
                // lies inside the touched collider.
                if (__instance != null && __instance.GetMass() > Fix.Zero
                    && __instance.dCircle != null && collision.collider != null
                    && collision.collider.OverlapPoint(__instance.dCircle.position))
                    root.QueueBlackHole(__instance);
                return false;
            }
            WoodPlatform wood = touched.GetComponent<WoodPlatform>();
            if (movingPlatform != null && movingPlatform.Controlled && wood != null)
            {
                wood.Hit(collision.contactPoint, (Fix)0.6);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gravity is zero for immovable bodies with zero inverse mass, for roots, bubbles and
        /// clouds, and for controlled moving platforms. Other bodies use the original calculation.
        /// </summary>
        public static bool BlackHoleGravityPrefix(Fix inverseMass, FixTransform fixTrans,
            ref Fix __result)
        {
            if (inverseMass == Fix.Zero) { __result = Fix.Zero; return false; }
            if (fixTrans == null) return true;
            MapBodyOverride movingPlatform = fixTrans.GetComponent<MapBodyOverride>();
            if (RootTerrain.From(fixTrans
                .GetComponent<StickyRoundedRectangle>()) != null)
            { __result = Fix.Zero; return false; }
            if (fixTrans.GetComponent<BubblePlatform>() != null
                || fixTrans.GetComponent<CloudPlatform>() != null
                || (movingPlatform != null && movingPlatform.Controlled))
            { __result = Fix.Zero; return false; }
            return true;
        }

        /// <summary>
        /// Any real scale change on an initialized cloud destroys it and blocks the change. Setting
        /// the same value passes through.
        /// </summary>
        public static bool ScalePrefix(DPhysicsRoundedRect __instance, Fix value)
        {
            CloudPlatform cloud = __instance.GetComponent<CloudPlatform>();
            if (cloud != null && cloud.Initialized && value != __instance.Scale)
            { cloud.DestroyCloud(); return false; }
            return true;
        }

        public static void CloudPairPostfix(DetPhysics __instance)
        {
            List<IdPair> pairs = (List<IdPair>)RRPairs.GetValue(__instance);
            // Walks backwards so RemoveAt does not shift entries that are still to be checked.
            for (int index = pairs.Count - 1; index >= 0; index--)
            {
                IdPair pair = pairs[index];
                FixTransform first = __instance.roundedRects.physicsParents[pair.id1].fixTrans;
                FixTransform second = __instance.roundedRects.physicsParents[pair.id2].fixTrans;
                if (first == null || second == null) continue;
                bool firstIsCloud = first.GetComponent<CloudPlatform>() != null;
                bool secondIsCloud = second.GetComponent<CloudPlatform>() != null;
                // Drops candidate pairs between a cloud and a passive platform from the list.
                if ((firstIsCloud && PassivePlatform(second.gameObject))
                    || (secondIsCloud && PassivePlatform(first.gameObject)))
                    pairs.RemoveAt(index);
            }
        }
    }
}
