// Stand-in for the game's prefabs: the ability objects (spike, spark node, lightning, gust and
// push waves, meteor smear, grappling hook among them), the thrown boulder, the scale and duplicator
// rays, and the ability icons the Steam manager lists. Built once by the host, kept out of the scene.
using BoplFixedMath;
using UnityEngine;

public static class Prefabs
{
    public static Arrow Arrow;
    public static Grenade Grenade;
    public static Explosion Explosion;
    public static Missile Missile;
    public static Mine Mine;
    public static SmokeGrenade Smoke;
    public static BlackHole BlackHole;
    public static Boulder Boulder;
    public static DynamicAbilityPickup AbilityPickup;
    public static GameObject GrowRay, ShrinkRay;
    public static ShootDuplicator Duplicator;
    public static SpikeAttack Spike;
    public static SimpleSparkNode SparkNode;
    public static StretchableLightning Lightning;
    public static Shockwave Gust, Push;
    public static Explosion Smear;
    public static RopeHook Hook;

    private static GameObject Body(string name, Fix gravity)
    {
        var o = new GameObject(name);
        o.SetActive(false);
        StandIn.Prefab(o);
        o.AddComponent<FixTransform>();
        o.AddComponent<BoplBody>().gravityScale = gravity;
        o.AddComponent<SpriteRenderer>();
        return o;
    }
    private static T Circle<T>(string name, Fix radius, Fix gravity) where T : Component
    {
        GameObject o = Body(name, gravity);
        o.AddComponent<DPhysicsCircle>().radius = radius;
        T c = o.AddComponent<T>();
        o.SetActive(true);
        return c;
    }

    /// <summary>Builds every prefab and the Steam manager's ability list.</summary>
    public static void Build(SteamManager steam)
    {
        Explosion = Circle<Explosion>("Explosion", (Fix)2.8, Fix.Zero);
        Arrow = Circle<Arrow>("Arrow", (Fix)0.2, (Fix)0.5);
        Grenade = Circle<Grenade>("Grenade", (Fix)0.4, Fix.One);
        Grenade.gameObject.AddComponent<GrenadeExplode>().explosion = Explosion;
        Missile = Circle<Missile>("Missile", (Fix)0.4, Fix.Zero);
        Missile.onHitExplosionPrefab = Explosion;
        Mine = Circle<Mine>("Mine", (Fix)0.5, Fix.One);
        Mine.explosion = Explosion;
        Smoke = Circle<SmokeGrenade>("Smoke", (Fix)0.4, Fix.One);
        BlackHole = Circle<BlackHole>("BlackHole", (Fix)1.5, Fix.Zero);
        AbilityPickup = Circle<DynamicAbilityPickup>("AbilityPickup", (Fix)0.8, Fix.One);
        Spike = Circle<SpikeAttack>("Spike", Fix.One, Fix.Zero);
        Spike.lifetime = (Fix)0.3;
        SparkNode = Circle<SimpleSparkNode>("SparkNode", (Fix)1.5, Fix.Zero);
        SparkNode.lifetime = Fix.One;
        GameObject lightning = Body("Lightning", Fix.Zero);
        lightning.AddComponent<DPhysicsBox>().extents = new Vec2((Fix)2L, (Fix)0.25);
        Lightning = lightning.AddComponent<StretchableLightning>();
        Lightning.lifetime = Fix.One;
        lightning.SetActive(true);
        Gust = Wave("Gust", true);
        Push = Wave("Push", false);
        Smear = Circle<Explosion>("MeteorSmear", (Fix)0.5, Fix.Zero);
        Hook = Circle<RopeHook>("RopeHook", (Fix)0.3, Fix.Zero);

        GameObject boulder = Body("Boulder", Fix.One);
        DPhysicsRoundedRect shape = boulder.AddComponent<DPhysicsRoundedRect>();
        shape.SetExtents((Fix)0.3, (Fix)0.3, (Fix)1.2);
        boulder.AddComponent<StickyRoundedRectangle>();
        boulder.AddComponent<ResizablePlatform>();
        Boulder = boulder.AddComponent<Boulder>();
        boulder.SetActive(true);

        GrowRay = Ray("Grow ray", (Fix)0.8);
        ShrinkRay = Ray("Shrink ray", (Fix)(-0.8));
        GameObject duplicator = Body("Duplicator", Fix.Zero);
        Duplicator = duplicator.AddComponent<ShootDuplicator>();
        Duplicator.RaycastParticlePrefab = StandIn.Prefab(new GameObject("RaycastParticle"));
        Duplicator.OnHitParticlePrefab = StandIn.Prefab(new GameObject("OnHitParticle"));
        Duplicator.onSpawnParticlePrefab = StandIn.Prefab(new GameObject("onSpawnParticle"));
        GameObject effect = Body("DuplicatePlatformEffect", Fix.Zero);
        Duplicator.platformEffect = effect.AddComponent<DuplicatePlatformEffect>();
        effect.SetActive(true);
        duplicator.SetActive(true);

        string[] abilities = { "Drill", "Beam", "Teleport", "Grenade", "Magnet gun", "Time stop", "Roll", "Black hole", "Push", "Gust", "Revival", "Random", "Missile", "Mine", "Bow", "Dash", "Grappling hook", "Invisibility", "Spike", "Growth ray", "Engine", "Blink gun", "Rock", "Platform", "Meteor", "Shrink ray", "Throw", "Tesla coil", "Duplicator", "Smoke" };
        foreach (string ability in abilities)
        {
            var o = StandIn.Prefab(new GameObject(ability));
            var texture = new Texture2D(4, 4);
            steam.abilityIcons.sprites.Add(new NamedSprite { name = ability, associatedGameObject = o, sprite = Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(.5f, .5f)) });
        }
    }

    private static Shockwave Wave(string name, bool gust)
    {
        GameObject o = Body(name, Fix.Zero);
        Shockwave wave = o.AddComponent<Shockwave>();
        wave.isGustAbility = gust;
        o.SetActive(true);
        return wave;
    }

    private static GameObject Ray(string name, Fix multiplier)
    {
        GameObject o = Body(name, Fix.Zero);
        ShootScaleChange gun = o.AddComponent<ShootScaleChange>();
        GameObject changer = Body(name + " changer", Fix.Zero);
        gun.ScaleChangerPrefab = changer.AddComponent<ScaleChanger>();
        gun.ScaleChangerPrefab.multiplier = multiplier;
        o.SetActive(true);
        return o;
    }
}
