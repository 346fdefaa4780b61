// Stand-in for PlatformApi: spawns a plain sized platform (rounded rect, body, sprite) as the
// map loader's platforms are, registered with the physics world.
using BoplFixedMath;
using UnityEngine;

namespace PlatformApi
{
    public class PlatformApi
    {
        public enum PathType { None, Static, Vector, Ellipse }

        /// <summary>
        /// A platform at (X, Y) with core half extents Width and Height, corner Radius and rotation in
        /// radians, coloured by the first colour; the path and orbit arguments are kept on nothing, since
        /// the platforms these files make do not travel.
        /// </summary>
        public static GameObject SpawnPlatform(Fix X, Fix Y, Fix Width, Fix Height, Fix Radius, Fix rotatson, double MassPerArea, Vector4[] color,
            PlatformType platformType, bool UseSlimeCam, Sprite sprite, PathType pathType, double OrbitForce, Vec2[] OrbitPath,
            double DelaySeconds, double orbitSpeed, double expandSpeed, Vec2[] centerPoint, double normalSpeedFriction,
            double DeadZoneDist, double OrbitAccelerationMulitplier, double targetRadius, double ovalness01)
        {
            var platform = new GameObject("Platform");
            platform.SetActive(false);
            FixTransform fix = platform.AddComponent<FixTransform>();
            BoplBody body = platform.AddComponent<BoplBody>();
            DPhysicsRoundedRect shape = platform.AddComponent<DPhysicsRoundedRect>();
            SpriteRenderer renderer = platform.AddComponent<SpriteRenderer>();
            platform.AddComponent<ResizablePlatform>();
            StickyRoundedRectangle sticky = platform.AddComponent<StickyRoundedRectangle>();
            platform.AddComponent<AnimateVelocity>().HomePosition = new Vec2(X, Y);
            platform.SetActive(true);
            fix.position = new Vec2(X, Y);
            body.rotation = rotatson;
            body.gravityScale = Fix.Zero;
            shape.SetExtents(Width, Height, Radius);
            sticky.platformType = platformType;
            renderer.sprite = sprite;
            if (color != null && color.Length > 0) renderer.color = color[0];
            shape.Initialize();
            return platform;
        }
    }
}
