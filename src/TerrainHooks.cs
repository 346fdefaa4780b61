/*
 * Connects attacks in the game to terrain destruction through Harmony patches. Install checks two
 * private fields, then patches arrows, beams, explosions, the stomp, grenades, missiles, the drill
 * and rounded-rect forces, and also attaches grass camouflage postfixes. Arrows and beams hit one
 * RootTerrain at a contact point; explosions, grenades, missiles and the drill destroy an area. A
 * RootExplosionStamp component on an explosion's object carries its attack type, which MarkStomp
 * sets and ExplosionPostfix reads. Forces on root terrain are taken over here: the original
 * AddForce is skipped and the force goes to wind or root control instead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BelteVo
{
    // Hooks no codigo do jogo. Cada ataque le o elemento que a propria colisao
    // atingiu e aplica a destruicao no terreno correspondente.
    public static class TerrainHooks
    {
        /// <summary>
        /// Private array of the rounded rects hit by each beam, read by reflection. BeamPostfix
        /// indexes it with the same index it uses for beamBodies.
        /// </summary>
        private static readonly FieldInfo beamHits =
            AccessTools.Field(typeof(DetPhysics), "beamRaycastHitRRs");
        /// <summary>
        /// Private drilling flag on Drill, read by reflection on every drill tick.
        /// </summary>
        private static readonly FieldInfo drilling =
            AccessTools.Field(typeof(Drill), "isDrilling");

        public static void Install(Harmony harmony)
        {
            // Both fields are checked before anything is patched, so a missing field stops
            // installation without leaving a partial set of patches.
            if (beamHits == null || drilling == null)
            {
                throw new MissingFieldException("Campos de destruicao nao encontrados.");
            }

            // Each hook names its handler by string, so renaming a handler method breaks Install
            // at runtime.
            harmony.Patch(AccessTools.Method(typeof(Arrow), "OnCollide"),
                prefix: new HarmonyMethod(typeof(TerrainHooks), "ArrowPrefix"));
            harmony.Patch(AccessTools.Method(typeof(DetPhysics), "RaycastBeam", new Type[] { typeof(int) }),
                postfix: new HarmonyMethod(typeof(TerrainHooks), "BeamPostfix"));
            harmony.Patch(AccessTools.Method(typeof(Explosion), "UpdateSim"),
                postfix: new HarmonyMethod(typeof(TerrainHooks), "ExplosionPostfix"));
            harmony.Patch(AccessTools.Method(typeof(MeteorSmash), "SpawnSmearEffect"),
                transpiler: new HarmonyMethod(typeof(TerrainHooks), "StompCreationTranspiler"));
            harmony.Patch(AccessTools.Method(typeof(GrenadeExplode), "Detonate"),
                prefix: new HarmonyMethod(typeof(TerrainHooks), "GrenadePrefix"));
            harmony.Patch(AccessTools.Method(typeof(Missile), "OnCollide"),
                prefix: new HarmonyMethod(typeof(TerrainHooks), "MissilePrefix"));
            harmony.Patch(AccessTools.Method(typeof(Drill), "UpdateSim"),
                postfix: new HarmonyMethod(typeof(TerrainHooks), "DrillPostfix"));
            harmony.Patch(AccessTools.Method(typeof(DPhysicsRoundedRect), "AddForce"),
                prefix: new HarmonyMethod(typeof(TerrainHooks), "ForcePrefix"));
            harmony.Patch(AccessTools.Method(typeof(DPhysicsRoundedRect), "AddForceAtPosition"),
                prefix: new HarmonyMethod(typeof(TerrainHooks), "ForcePrefix"));

            // These three patches send their calls to GrassCamouflage, not to this class.
            harmony.Patch(AccessTools.Method(typeof(SlimeController), "UpdateSim"),
                postfix: new HarmonyMethod(typeof(GrassCamouflage), "EnsurePostfix"));

            harmony.Patch(AccessTools.Method(typeof(DetPhysics), "Simulate"),
                postfix: new HarmonyMethod(typeof(GrassCamouflage), "TickPostfix"));

            harmony.Patch(AccessTools.Method(typeof(Invisibility), "SetAlphaBasedOnPlayerInvisibiltyTime"),
                postfix: new HarmonyMethod(typeof(GrassCamouflage), "AlphaPostfix"));
        }

        public static void ArrowPrefix(Arrow __instance, CollisionInformation collision)
        {
            // Collisions with no FixTransform, such as some non-terrain contacts, are skipped
            // before any component lookup.
            if (collision.colliderPP.fixTrans == null)
            {
                return;
            }

            RootTerrain surface = RootTerrain.From(collision.colliderPP.fixTrans.GetComponent<StickyRoundedRectangle>());
            if (surface != null)
            {
                // The arrow's instance id is the source value, and the fixed time step is the time
                // passed to Hit.
                surface.Hit(collision.contactPoint, (Fix)0.28, TerrainAttack.Arrow,
                    __instance.GetInstanceID(), GameTime.FixedTimeStep);
            }
        }

        public static void BeamPostfix(DetPhysics __instance, int ind)
        {
            FixTransform[] hits = (FixTransform[])beamHits.GetValue(__instance);
            // The index comes from the original RaycastBeam call, so it is checked against the
            // array and the slot must hold a hit.
            if (hits == null || ind < 0 || ind >= hits.Length || hits[ind] == null)
            {
                return;
            }
            DetPhysics.BeamBody beam = __instance.beamBodies[ind];
            // A beam whose owner is in stopped time does no damage to the terrain.
            if (GameTime.IsTimeStoppedFor(beam.ownerId))
            {
                return;
            }
            StickyRoundedRectangle rectangle = hits[ind].GetComponent<StickyRoundedRectangle>();
            RootTerrain root = RootTerrain.From(rectangle);
            if (root == null)
            {
                return;
            }
            // The beam end is position + direction × distance. For example, position (0,0),
            // direction (1,0) and distance 5 give (5,0), and the hit lands on the point of the
            // rect closest to it.
            Vec2 point = rectangle.DPhysicsShape().GetRoundedRect()
                .GetClosestPoint(beam.position + beam.direction * beam.distance);
            // The source is -1000000 − ind, so beam 0 gives -1000000 and beam 3 gives -1000003.
            // Each beam index gets its own negative value.
            root.Hit(point, (Fix)0.28, TerrainAttack.Laser, -1000000 - ind,
                GameTime.FixedDeltaTime(beam.ownerId, GameTime.FixedTimeStep));
        }

        public static void ExplosionPostfix(Explosion __instance)
        {
            // The stamp may already exist, placed by MarkStomp; otherwise a plain Explosion stamp
            // is added here.
            RootExplosionStamp stamp = __instance.GetComponent<RootExplosionStamp>()
                ?? __instance.gameObject.AddComponent<RootExplosionStamp>();
            // UpdateSim runs every tick, but Done lets the area destruction happen only on the
            // first tick for each object.
            if (stamp.Done)
            {
                return;
            }
            stamp.Done = true;

            FixTransform transform = __instance.GetComponent<FixTransform>();
            if (transform != null)
            {
                // The attack comes from the stamp, so an explosion on a stomp-marked object
                // destroys terrain as Stomp.
                RootTerrain.Area(transform.position, ExplosionRadius(__instance), stamp.Attack, __instance.GetInstanceID(), GameTime.FixedTimeStep);
            }
        }

        public static TerrainAttack ExplosionAttack(Explosion explosion)
        {
            RootExplosionStamp stamp = explosion.GetComponent<RootExplosionStamp>();
            return stamp == null ? TerrainAttack.Explosion : stamp.Attack;
        }

        // Marca o objeto de impacto criado pelo stomp, para que a explosao dele
        // destrua o terreno como ataque de stomp.
        public static void MarkStomp(GameObject smear)
        {
            if (smear == null)
            {
                return;
            }
            RootExplosionStamp stamp = smear.GetComponent<RootExplosionStamp>()
                ?? smear.AddComponent<RootExplosionStamp>();
            stamp.Attack = TerrainAttack.Stomp;
        }

        public static IEnumerable<CodeInstruction> StompCreationTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // The original instruction is always passed on first, so the returned GameObject
                // is on the stack when the extra instructions run.
                yield return instruction;
                MethodInfo info = instruction.operand as MethodInfo;
                if (info != null && info.DeclaringType == typeof(FixTransform)
                    && info.Name == "InstantiateFixed" && info.ReturnType == typeof(GameObject))
                {
                    count++;
                    // A cópia é apenas roteada; o jogo recebe o mesmo objeto.
                    yield return new CodeInstruction(OpCodes.Dup);
                    // MarkStomp takes the duplicate off the stack and returns void. The stack is
                    // then the same as it was before the duplicate was added.
                    yield return new CodeInstruction(OpCodes.Call, typeof(TerrainHooks).GetMethod("MarkStomp"));
                }
            }
            // The check runs after the whole enumeration, so the exception appears while Harmony
            // reads the instructions and Install fails. It fires on zero matching calls as well as
            // on two or more.
            if (count != 1)
            {
                throw new InvalidOperationException("MeteorSmash: esperado um objeto de impacto, recebido " + count);
            }
        }

        public static Fix ExplosionRadius(Explosion explosion)
        {
            if (explosion == null)
            {
                // With no explosion given, the default radius is 2.8.
                return (Fix)2.8;
            }
            DPhysicsCircle circle = explosion.GetComponent<DPhysicsCircle>();
            if (circle != null)
            {
                // Every shape branch has a floor of 2.4. A circle of radius 1.5 gives 2.4, and one
                // of radius 3 gives 3.
                return Fix.Max((Fix)2.4, circle.radius);
            }
            DPhysicsBox box = explosion.GetComponent<DPhysicsBox>();
            if (box != null)
            {
                Vec2 extents = box.CalcExtents();
                return Fix.Max((Fix)2.4, Fix.Max(extents.x, extents.y));
            }
            DPhysicsRoundedRect roundedRect = explosion.GetComponent<DPhysicsRoundedRect>();
            if (roundedRect != null)
            {
                Vec2 extents = roundedRect.CalcExtents();
                // The larger extent plus the corner radius is used. Extents (1, 0.5) with radius
                // 0.5 give 1.5, which the floor raises to 2.4.
                return Fix.Max((Fix)2.4, Fix.Max(extents.x, extents.y) + roundedRect.radius);
            }
            return (Fix)2.8;
        }

        public static void GrenadePrefix(GrenadeExplode __instance)
        {
            FixTransform transform = __instance.GetComponent<FixTransform>();
            IPhysicsCollider collider = __instance.GetComponent<IPhysicsCollider>();
            if (transform == null)
            {
                return;
            }
            Fix radius = ExplosionRadius(__instance.explosion);
            // The prefab's radius is scaled by the grenade collider's Scale, or by one when there
            // is no collider. Radius 2.8 with scale 2 gives 5.6.
            ExplosionArea(transform.position, radius * (collider == null ? Fix.One : collider.Scale), __instance.GetInstanceID());
        }

        public static void MissilePrefix(Missile __instance, CollisionInformation collision)
        {
            int layer = collision.layer;
            // Hits on these two layers don't trigger terrain destruction.
            if (layer == LayerMask.NameToLayer("RigidBodyAffector") || layer == LayerMask.NameToLayer("Rope"))
            {
                return;
            }
            BoplBody body = __instance.GetComponent<BoplBody>();
            FixTransform transform = __instance.GetComponent<FixTransform>();
            // A missile being held does not destroy terrain.
            if (body == null || transform == null || body.IsBeingHeld())
            {
                return;
            }
            // The radius is taken from the hit explosion prefab, scaled by the missile's transform
            // scale, and centred on the body position.
            ExplosionArea(body.position, ExplosionRadius(__instance.onHitExplosionPrefab) * transform.Scale, __instance.GetInstanceID());
        }

        private static void ExplosionArea(Vec2 position, Fix radius, int source)
        {
            RootTerrain.Area(position, radius, TerrainAttack.Explosion, source, GameTime.FixedTimeStep);
            // Wood platforms use 70% of the radius. A radius of 3 destroys wood within 2.1.
            WoodPlatform.Area(position, radius * (Fix)0.7);
        }

        // A broca avanca em passos: mantem-se a posicao anterior e destroi ao
        // longo do intervalo percorrido.
        public static void DrillPostfix(Drill __instance, Fix SimDeltaTime)
        {
            // The drill must be enabled and its private drilling flag set; the flag is unboxed
            // from the reflected value.
            if (!__instance.isActiveAndEnabled || !(bool)drilling.GetValue(__instance))
            {
                return;
            }
            Ability ability = __instance.GetComponent<Ability>();
            PlayerBody body = __instance.GetComponent<PlayerBody>();
            if (ability == null || body == null
                || GameTime.FixedDeltaTime(ability.GetPlayerId(), SimDeltaTime) <= Fix.Zero)
            {
                return;
            }
            Player owner = PlayerHandler.Get().GetPlayer(ability.GetPlayerId());
            if (owner == null)
            {
                return;
            }
            // The offset is scaled by the owner's size, then rotated into the body's facing by a
            // complex multiply with body.right, which gives the tip position in world space.
            Vec2 position = body.position + Vec2.ComplexMul(__instance.drillOffset * owner.Scale, body.right);
            RootDrillTrack track = __instance.GetComponent<RootDrillTrack>() ?? __instance.gameObject.AddComponent<RootDrillTrack>();
            // On the first tick, or after a jump of more than 10 units (squared distance over
            // 100), the previous point is reset. This makes delta zero, so there is no sweep
            // across the gap.
            if (!track.HasPrevious || Vec2.SqrMagnitude(position - track.Previous) > (Fix)100L)
            {
                track.Previous = position;
            }
            Vec2 delta = position - track.Previous;
            // There is one step per 0.3 units travelled, clamped to between 1 and 16. A distance
            // of 1.0 gives ceil(3.33) = 4 steps, 6.0 gives 20 and is capped at 16, and 0 gives 1.
            int steps = Math.Max(1, Math.Min(16, (int)Math.Ceiling((double)Vec2.Magnitude(delta) / 0.3)));
            for (int step = 1; step <= steps; step++)
            {
                // The points run from 1/steps up to steps/steps of delta, so the start point is
                // skipped and the last point is the current tip.
                Vec2 location = track.Previous + delta * (Fix)(long)step / (Fix)(long)steps;
                RootTerrain.Area(location, (Fix)0.88 * owner.Scale, TerrainAttack.Drill,
                    __instance.GetInstanceID() + step * 100003, SimDeltaTime);
                WoodPlatform.Area(location, (Fix)0.7 * owner.Scale);
            }
            // The tip is stored at the end, so the next tick sweeps from here.
            track.Previous = position;
            track.HasPrevious = true;
        }

        public static bool ForcePrefix(DPhysicsRoundedRect __instance, Vec2 __0 = default(Vec2))
        {
            // Material balls keep the game's normal force handling.
            if (__instance.GetComponent<MaterialBall>() != null)
            {
                return true;
            }
            RootTerrain root = RootTerrain.From(__instance.GetComponent<StickyRoundedRectangle>());
            if (root == null)
            {
                return true;
            }
            // Returning false skips the original AddForce or AddForceAtPosition. __0 is the first
            // argument of either method.
            if (SurfaceAttacks.PushRootWind(root, __0))
            {
                return false;
            }
            // A force that is not taken as wind goes to root control, and the original force is
            // skipped in this case too.
            RootControlHooks.Drive(root, __0);
            return false;
        }
    }
}
