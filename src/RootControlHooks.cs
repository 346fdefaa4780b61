using BepInEx;
using BepInEx.Logging;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using System;
using Object = UnityEngine.Object;

namespace BelteVo
{
    // Root-kinematic controller input. The patched ControlPlatform method is
    // instance-bound and uses a thread-local scope only for unambiguous calls.
    public static class RootControlHooks
    {
        /// <summary>
        /// Root under the player and that player's scaled timestep for the current UpdateSim call.
        /// </summary>
        public sealed class Scope
        {
            public RootTerrain Root;
            public Fix Dt;
        }

        [ThreadStatic] static Scope active;

        public static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ControlPlatform), "UpdateSim"),
                prefix: new HarmonyMethod(typeof(RootControlHooks), "Prefix"),
                finalizer: new HarmonyMethod(typeof(RootControlHooks), "Finalizer"));
        }

        /// <summary>
        /// The previous scope is saved in __state and restored in the finalizer, so nested calls
        /// unwind correctly even when UpdateSim throws. A scope exists only for a grounded player
        /// with both components.
        /// </summary>
        public static void Prefix(ControlPlatform __instance, Fix simDeltaTime, out Scope __state)
        {
            __state = active;
            PlayerPhysics physics = __instance.GetComponent<PlayerPhysics>();
            Ability ability = __instance.GetComponent<Ability>();
            active = physics != null && ability != null && physics.IsGrounded()
                ? new Scope { Root = RootTerrain.From(physics.getAttachedGround()),
                    Dt = GameTime.FixedDeltaTime(ability.GetPlayerId(), simDeltaTime) }
                : null;
        }

        public static Exception Finalizer(Exception __exception, Scope __state)
        {
            active = __state;
            // Returning the exception unchanged lets it propagate after the scope is restored.
            return __exception;
        }

        public static void Drive(RootTerrain root, Vec2 force)
        {
            // A nested/out-of-order native call must drive only its own root,
            // not the most recently started Update scope.
            if (active != null && active.Root == root)
                root.Drive(force, active.Dt);
        }
    }
}
