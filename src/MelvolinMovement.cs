/*
 * Harmony hooks around player movement, jumping, speed stepping and surface attachment that change
 * player tuning for the duration of one call on quicksand and special surfaces. Prefixes save the
 * original fields in a MoveScope or JumpScope, change them, and the matching postfix or finalizer
 * puts them back. The Restored flag makes that undo happen only once. Two private slipperiness
 * fields and the player id holder are reached through reflection, and VerifyFields fails fast when
 * this PlayerPhysics lacks them. Attachment hooks can veto contact with bubbles and clouds, and
 * they carry momentum onto Melvolin and sand.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BelteVo
{
    public static class MelvolinMovement
    {
        /// <summary>
        /// Instance fields are looked up whether public or not, so private fields are found too.
        /// </summary>
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly FieldInfo IceField = typeof(PlayerPhysics).GetField("IcePlatformSlipperyness01", Fields);
        static readonly FieldInfo OrdinaryField = typeof(PlayerPhysics).GetField("PlatformSlipperyness01", Fields);
        static readonly FieldInfo IdField = typeof(PlayerPhysics).GetField("playerIdHolder", Fields);

        public static void VerifyFields()
        {
            // All three fields must resolve, because the prefixes call GetValue and SetValue on
            // them without null checks.
            if (IceField == null || OrdinaryField == null || IdField == null)
                throw new MissingFieldException("Esta versao de PlayerPhysics nao possui os campos de movimento esperados.");
        }

        static MelvolinSurface Surface(StickyRoundedRectangle platform)
        {
            // Destroyed or missing platforms count as having no special surface.
            return platform != null && !platform.IsDestroyed ? platform.GetComponent<MelvolinSurface>() : null;
        }

        public static void MovePrefix(PlayerPhysics __instance, Vec2 inputVector, BoplFixedMath.Fix simDeltaTime, bool moveAlongSurface, out MoveScope __state)
        {
            __state = null;
            BoplFixedMath.Fix factor = QuicksandSystem.Factor(__instance);
            // Quicksand takes priority over any surface. Speed and both accelerations are scaled
            // by the factor, so 0.5 halves each of them for this call.
            if (factor < BoplFixedMath.Fix.One)
            {
                __state = new MoveScope { Acceleration = __instance.accel, AirAcceleration = __instance.airAccel, Speed = __instance.Speed, IceRetention = (BoplFixedMath.Fix)IceField.GetValue(__instance), OrdinaryRetention = (BoplFixedMath.Fix)OrdinaryField.GetValue(__instance) };
                __instance.Speed *= factor; __instance.airAccel *= factor; __instance.accel *= factor;
                // Grounded speed is clamped to the reduced speed. It is not restored afterwards,
                // so the clamp persists.
                __instance.groundedSpeed = BoplFixedMath.Fix.Clamp(__instance.groundedSpeed, -__instance.Speed, __instance.Speed);
                return;
            }
            if (!moveAlongSurface || !__instance.IsGrounded()) return;
            StickyRoundedRectangle platform = __instance.getAttachedGround(); MelvolinSurface surface = Surface(platform);
            if (surface == null || (surface.Kind != SurfaceKind.Melvolin && surface.Kind != SurfaceKind.Sand)) return;
            BoplFixedMath.Fix dt = GameTime.FixedDeltaTime((IPlayerIdHolder)IdField.GetValue(__instance), simDeltaTime);
            // A non-positive timestep exits before any state is saved, so nothing is modified or
            // restored.
            if (dt <= BoplFixedMath.Fix.Zero) return;
            __state = new MoveScope { Acceleration=__instance.accel, AirAcceleration=__instance.airAccel, IceRetention=(BoplFixedMath.Fix)IceField.GetValue(__instance), OrdinaryRetention=(BoplFixedMath.Fix)OrdinaryField.GetValue(__instance), Speed=__instance.Speed };
            PlayerBody body = __instance.GetPlayerBody(); Vec2 normal = platform.currentNormal(body);
            BoplFixedMath.Fix retention;
            if (surface.Kind == SurfaceKind.Sand)
            {
                // A areia reduz a velocidade final, sem depender de drag/slipperyness.
                BoplFixedMath.Fix limit = __instance.Speed = SlipMath.SandSpeed(__state.Speed, SurfaceActor.SandFactor(__instance));
                __instance.groundedSpeed = BoplFixedMath.Fix.Clamp(__instance.groundedSpeed, -limit, limit);
                retention = __state.OrdinaryRetention;
            }
            else
            {
                MelvolinMapData.SurfaceOptions options = SurfaceTuning.Get(platform);
                // Per-platform options override the plugin defaults for drag and slope. Retention
                // is derived from drag over this timestep.
                retention = SlipMath.Retention(options == null ? MelvolinPlugin.Drag : (BoplFixedMath.Fix)options.IceDrag, dt);
                // The slope pull depends on the horizontal part of the surface normal and on
                // gravity, and it is added directly to grounded speed, which is not undone on
                // restore.
                __instance.groundedSpeed += SlipMath.SlopeDelta(options == null ? MelvolinPlugin.SlopeAcceleration : (BoplFixedMath.Fix)options.IceSlope, normal.x, __instance.gravity_modifier, dt);
            }
            // Both slipperiness fields get the same value. On sand, this sets the ice field to the
            // ordinary retention for this call.
            IceField.SetValue(__instance, retention); OrdinaryField.SetValue(__instance, retention);
        }

        public static void Restore(PlayerPhysics instance, MoveScope state)
        {
            // The Restored flag stops a second restore, since both the postfix and the finalizer
            // call this.
            if (state == null || state.Restored) return;
            instance.accel = state.Acceleration; instance.airAccel = state.AirAcceleration; instance.Speed = state.Speed;
            IceField.SetValue(instance, state.IceRetention); OrdinaryField.SetValue(instance, state.OrdinaryRetention);
            state.Restored = true;
        }

        public static void MovePostfix(PlayerPhysics __instance, MoveScope __state)
        {
            Restore(__instance, __state);
        }

        /// <summary>
        /// Only quicksand or grounded sand change this path, and both reuse MovePrefix with surface
        /// movement forced on. Melvolin leaves this path untouched.
        /// </summary>
        public static void MachoPrefix(PlayerPhysics __instance, Vec2 inputVector, BoplFixedMath.Fix simDeltaTime, out MoveScope __state)
        {
            __state = null;
            if (QuicksandSystem.Factor(__instance) < BoplFixedMath.Fix.One)
            {
                MovePrefix(__instance, inputVector, simDeltaTime, true, out __state);
                return;
            }
            MelvolinSurface surface = __instance.IsGrounded() ? Surface(__instance.getAttachedGround()) : null;
            if (surface != null && surface.Kind == SurfaceKind.Sand)
                MovePrefix(__instance, inputVector, simDeltaTime, true, out __state);
        }

        public static void JumpPrefix(PlayerPhysics __instance, out JumpScope __state)
        {
            __state = null;
            BoplFixedMath.Fix factor = QuicksandSystem.Factor(__instance);
            // A quicksand factor of 0.5 halves jump strength for this call, for example from 10 to
            // 5, and the postfix or finalizer restores 10.
            if (factor < BoplFixedMath.Fix.One)
            {
                __state = new JumpScope { Strength = __instance.jumpStrength };
                __instance.jumpStrength *= factor; return;
            }
            MelvolinSurface surface = __instance.IsGrounded() ? Surface(__instance.getAttachedGround()) : null;
            if (surface != null && surface.Kind == SurfaceKind.Sand)
            {
                __state = new JumpScope { Strength = __instance.jumpStrength };
                __instance.jumpStrength *= SurfaceActor.SandFactor(__instance);
            }
        }

        public static void JumpPostfix(PlayerPhysics __instance, JumpScope __state)
        {
            RestoreJump(__instance, __state);
        }

        public static void RestoreJump(PlayerPhysics player, JumpScope state)
        {
            if (state != null && !state.Restored)
            {
                player.jumpStrength = state.Strength;
                state.Restored = true;
            }
        }

        public static Exception JumpFinalizer(Exception __exception, PlayerPhysics __instance, JumpScope __state)
        {
            RestoreJump(__instance, __state); return __exception;
        }

        public static bool IncrementPrefix(PlayerPhysics __instance, BoplFixedMath.Fix currentSpeedx, BoplFixedMath.Fix targetSpeed, BoplFixedMath.Fix acc, BoplFixedMath.Fix fixedDeltaTime, ref BoplFixedMath.Fix __result)
        {
            // Only reversals on grounded Melvolin are replaced. Returning true lets the original
            // increment run in every other case.
            if (!SlipMath.IsReversing(currentSpeedx, targetSpeed) || !__instance.IsGrounded()) return true;
            MelvolinSurface surface = Surface(__instance.getAttachedGround());
            if (surface == null || surface.Kind != SurfaceKind.Melvolin) return true;
            MelvolinMapData.SurfaceOptions options = SurfaceTuning.Get(__instance.getAttachedGround());
            // The original increment is skipped by returning false. The result steps from the
            // current speed toward the target with an acceleration adjusted by traction, which
            // comes from the platform options or the plugin default.
            __result = SlipMath.StepTowards(currentSpeedx, targetSpeed, SlipMath.Acceleration(acc, currentSpeedx, targetSpeed, options == null ? MelvolinPlugin.Traction : (BoplFixedMath.Fix)options.IceTraction), fixedDeltaTime);
            return false;
        }

        public static Exception MoveFinalizer(Exception __exception, PlayerPhysics __instance, MoveScope __state)
        {
            Restore(__instance, __state); return __exception;
        }

        public static bool AttachPrefix(PlayerPhysics __instance, StickyRoundedRectangle wall, Vec2 location, out AttachScope __state)
        {
            __state = null;
            // Cloud safety runs before every other check and can block the attach on its own.
            if (!CloudContactSafety.AllowAttach(__instance, wall, location))
                return false;
            MelvolinSurface surface = Surface(wall);
            if (surface != null && surface.Kind == SurfaceKind.Bubble)
            {
                bool allowed = BubblePlatform.CanAttach(wall, location);
                // A refused bubble contact also ungrounds a player who is already grounded.
                if (!allowed && __instance.IsGrounded()) __instance.UnGround(true, false);
                return allowed;
            }
            if (surface != null && surface.Kind == SurfaceKind.Cloud)
            {
                CloudPlatform cloud = wall.GetComponent<CloudPlatform>();
                if (cloud != null) cloud.Touch(location);
                // A cloud is touched on every contact, and the attach is refused once the cloud is
                // dead. A surface tagged cloud without the component is allowed.
                return cloud == null || !cloud.Dead;
            }
            if (surface == null || (surface.Kind != SurfaceKind.Melvolin && surface.Kind != SurfaceKind.Sand))
                return true;
            PlayerBody body = __instance.GetPlayerBody();
            // For Melvolin and sand, the combined incoming velocity is saved so the postfix can
            // turn it into surface speed.
            __state = new AttachScope { IncomingVelocity = body.selfImposedVelocity + body.externalVelocity };
            return true;
        }

        public static void AttachPostfix(PlayerPhysics __instance, StickyRoundedRectangle wall, AttachScope __state)
        {
            // Post-contact effects apply only when the player actually ended up grounded on this
            // wall.
            MelvolinSurface contacted = wall == null || !__instance.IsGrounded() || __instance.getAttachedGround() != wall ? null : Surface(wall);
            if (contacted != null) SurfaceActor.Ensure(__instance.GetComponent<SlimeController>());
            if (contacted != null && contacted.Kind == SurfaceKind.Bubble)
            {
                BubblePlatform bubble = wall.GetComponent<BubblePlatform>();
                if (bubble != null) bubble.Touch();
            }
            if (__state == null || !__instance.IsGrounded()) return;
            MelvolinSurface surface = Surface(wall); if (surface == null) return;
            // Grounded speed becomes the cross product of the incoming velocity with the surface
            // normal, which keeps the player's momentum along the surface instead of starting from
            // the stock value.
            __instance.groundedSpeed = Vec2.Cross(__state.IncomingVelocity, wall.currentNormal(__instance.GetPlayerBody()));
            if (surface.Kind == SurfaceKind.Sand)
            {
                // On sand, the carried momentum is clamped to the reduced sand speed.
                BoplFixedMath.Fix limit = SlipMath.SandSpeed(__instance.Speed, SurfaceActor.SandFactor(__instance));
                __instance.groundedSpeed = BoplFixedMath.Fix.Clamp(__instance.groundedSpeed, -limit, limit);
            }
        }
    }
}
