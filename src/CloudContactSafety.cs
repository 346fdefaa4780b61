using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BelteVo
{
    /// <summary>
    /// Keeps players and their sunken sprites consistent with clouds that move, dip and break.
    /// </summary>
    public static class CloudContactSafety
    {
        /// <summary>
        /// A player left grounded on a cloud that has broken is released after its step.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(PlayerPhysics), "LateUpdateSim"),
                postfix: new HarmonyMethod(typeof(CloudContactSafety), nameof(ReleasePostfix)));
        }

        public static void ReleasePostfix(PlayerPhysics __instance)
        {
            if (!__instance.IsGrounded()) return;
            CloudPlatform cloud = __instance.getAttachedGround().GetComponent<CloudPlatform>();
            if (cloud != null && cloud.Dead) PlatformPhysics.Release(__instance);
        }

        /// <summary>
        /// An editor motion places the cloud's anchor; the contact dip stays on top of it.
        /// </summary>
        public static void Move(CloudPlatform cloud, Vec2 position)
        {
            if (cloud == null || cloud.Dead) return;
            StickyRoundedRectangle platform = cloud.GetComponent<StickyRoundedRectangle>();
            if (platform == null || platform.GetGroundBody() == null) return;
            platform.GetGroundBody().position = position + Vec2.up * cloud.ContactOffset;
        }

        /// <summary>
        /// Grounded on the platform, with the body no farther from its outline than its radius
        /// and a small margin.
        /// </summary>
        public static bool HasPhysicalContact(PlayerPhysics physics, StickyRoundedRectangle platform)
        {
            if (physics == null || platform == null || platform.IsDestroyed || !physics.IsGrounded() || physics.getAttachedGround() != platform) return false;
            Vec2 body = physics.GetPlayerBody().position;
            return Vec2.Distance(platform.DPhysicsShape().GetRoundedRect().GetClosestPoint(body), body) <= physics.radius + (Fix)0.5;
        }

        /// <summary>
        /// The sprite never sinks deeper than the player's radius.
        /// </summary>
        public static float LimitDepth(float depth, PlayerPhysics physics)
        {
            return physics == null ? 0f : Mathf.Clamp(depth, 0f, (float)physics.radius);
        }

        public static bool CanRender(PlayerPhysics physics, StickyRoundedRectangle platform)
        {
            if (physics == null || platform == null || platform.IsDestroyed) return false;
            CloudPlatform cloud = platform.GetComponent<CloudPlatform>();
            return cloud == null || !cloud.Dead;
        }

        public static bool AllowAttach(PlayerPhysics physics, StickyRoundedRectangle wall, Vec2 location)
        {
            if (wall == null || wall.IsDestroyed) return true;
            CloudPlatform cloud = wall.GetComponent<CloudPlatform>();
            return cloud == null || !cloud.Dead;
        }
    }
}
