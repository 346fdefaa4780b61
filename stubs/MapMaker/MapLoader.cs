// Stand-in for the map-loader mod: builds a map's platforms through PlatformApi, gives a map's Lua
// a MoonSharp script, and spawns the game's objects for it (LuaSpawner, LuaMain.SpawnBoulderDouble).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BoplFixedMath;
using MoonSharp.Interpreter;
using UnityEngine;

namespace MapMaker
{
    [BepInPlugin("com.MLT.MapLoader", "MapLoader", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            ShootRay.GrowGameObjectPrefab = Prefabs.GrowRay;
            ShootRay.StrinkGameObjectPrefab = Prefabs.ShrinkRay;
            Lua_stuff.LuaSpawner.Bind();
            // MoonSharp, seeing Unity, reads its script assets through the assembly named UnityEngine,
            // which forwards to the engine's core module in Unity; here the core module answers it.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => new AssemblyName(e.Name).Name == "UnityEngine" ? typeof(GameObject).Assembly : null;
            Logger.LogInfo("Map loader ready.");
        }

        private static double Number(IDictionary<string, object> map, string key, double fallback)
        {
            return map != null && map.TryGetValue(key, out object value) && value != null ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : fallback;
        }

        /// <summary>Builds each entry of the map's "platforms" list as a plain sized platform.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnPlatformsFromMap(Dictionary<string, object> Dict)
        {
            if (!Dict.TryGetValue("platforms", out object raw) || !(raw is List<object> platforms)) return;
            foreach (object entry in platforms)
            {
                var platform = (Dictionary<string, object>)entry;
                var transform = (IDictionary<string, object>)platform["transform"];
                var size = platform.TryGetValue("size", out object s) ? (IDictionary<string, object>)s : null;
                var colour = new Vector4((float)Number(platform, "Red", 1), (float)Number(platform, "Green", 1), (float)Number(platform, "Blue", 1), (float)Number(platform, "Opacity", 1));
                PlatformApi.PlatformApi.SpawnPlatform((Fix)Number(transform, "x", 0), (Fix)Number(transform, "y", 0),
                    (Fix)Number(size, "width", 2), (Fix)Number(size, "height", 1), (Fix)Number(platform, "radius", 0.5),
                    (Fix)(Number(platform, "rotation", 0) * Math.PI / 180), 0.05, new[] { colour }, PlatformType.slime, false, null,
                    PlatformApi.PlatformApi.PathType.None, 1, null, 1, 100, 100, null, 1, 1, 1, 5, 1);
            }
        }
    }

    public static class ShootRay
    {
        public static GameObject GrowGameObjectPrefab;
        public static GameObject StrinkGameObjectPrefab;
    }
}

namespace MapMaker.Lua_stuff
{
    public static class LuaMain
    {
        /// <summary>The script a map's Lua runs in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Script SetUpScriptFuncsons()
        {
            return new Script(CoreModules.Preset_SoftSandbox);
        }

        public static Boulder SpawnBoulderDouble(double posX, double posY, double scale, double velocityX, double velocityY, double angularVelocity, string type, float r, float g, float b, float a)
        {
            Boulder boulder = FixTransform.InstantiateFixed(Prefabs.Boulder, new Vec2((Fix)posX, (Fix)posY));
            BoplBody body = boulder.GetComponent<BoplBody>();
            body.Scale = (Fix)scale;
            DPhysicsRoundedRect shape = boulder.GetComponent<DPhysicsRoundedRect>();
            shape.Scale = (Fix)scale;
            shape.ManualInit();
            boulder.Release(new Vec2((Fix)velocityX, (Fix)velocityY));
            body.angularVelocity = (Fix)angularVelocity;
            boulder.GetComponent<SpriteRenderer>().color = new Color(r, g, b, a);
            return boulder;
        }
    }

    public static class LuaSpawner
    {
        private static DynamicAbilityPickup AbilityPickup;
        internal static void Bind() { AbilityPickup = Prefabs.AbilityPickup; }

        private static T Spawn<T>(T prefab, Vec2 pos, Fix scale, Vec2 velocity) where T : Component
        {
            T spawned = FixTransform.InstantiateFixed(prefab, pos);
            spawned.GetComponent<FixTransform>().Scale = scale;
            PhysicsShape shape = spawned.GetComponent<PhysicsShape>();
            shape.Scale = scale;
            shape.Initialize();
            spawned.GetComponent<BoplBody>().velocity = velocity;
            return spawned;
        }

        public static Arrow SpawnArrow(Vec2 pos, Fix scale, Vec2 startVel, Color color) { return Spawn(Prefabs.Arrow, pos, scale, startVel); }

        public static Grenade SpawnGrenade(Vec2 pos, Fix angle, Fix scale, Vec2 startVel, Fix angularVelocity, Fix fuse)
        {
            Grenade grenade = Spawn(Prefabs.Grenade, pos, scale, startVel);
            grenade.GetComponent<BoplBody>().angularVelocity = angularVelocity;
            grenade.GetComponent<GrenadeExplode>().fuse = fuse;
            return grenade;
        }

        public static BlackHole SpawnBlackHole(Vec2 pos, Fix size)
        {
            BlackHole hole = Spawn(Prefabs.BlackHole, pos, Fix.Abs(size), Vec2.zero);
            if (size < Fix.Zero) hole.Grow(-hole.GetMass() * (Fix)2L, Fix.Zero);
            return hole;
        }

        public static Mine SpawnMine(Vec2 pos, Fix scale, Vec2 startVel, Fix chaseRadius, bool isActive)
        {
            Mine mine = Spawn(Prefabs.Mine, pos, scale, startVel);
            mine.triggerRadius = chaseRadius;
            mine.enabled = isActive;
            return mine;
        }

        public static Missile SpawnMissile(Vec2 pos, Fix scale, Vec2 startVel, Color color) { return Spawn(Prefabs.Missile, pos, scale, startVel); }

        public static SmokeGrenade SpawnSmokeGrenade(Vec2 pos, Fix angle, Fix scale, Vec2 startVel, Fix angularVelocity)
        {
            SmokeGrenade smoke = Spawn(Prefabs.Smoke, pos, scale, startVel);
            smoke.GetComponent<BoplBody>().angularVelocity = angularVelocity;
            return smoke;
        }

        public static Explosion SpawnNormalExplosion(Vec2 pos, Fix scale) { return GrenadeExplode.Explode(Prefabs.Explosion, pos, scale); }
    }
}
