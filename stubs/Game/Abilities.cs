// Stand-in for the game's ability objects: each does what its name says in plain form. Projectiles
// carry a body and a collider and react in OnCollide; explosions hurt and push what is in reach.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public interface IPlatformAttachable { }

/// <summary>A player's ability, owned by a player id.</summary>
public class Ability : MonoUpdatable, IPlayerIdHolder
{
    public int playerId;
    protected virtual void Awake() { Updater.RegisterUpdatable(this); }
    public int GetPlayerId() { return playerId; }
}

/// <summary>Base of the objects that register for their own collider's collisions.</summary>
public abstract class Colliding : MonoUpdatable, ICollisionCallback
{
    protected virtual void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init()
    {
        PhysicsShape shape = GetComponent<PhysicsShape>();
        if (shape != null) { shape.Initialize(); shape.RegisterCollisionCallback(this); }
    }
    public virtual void OnCollide(CollisionInformation collision) { }
    /// <summary>Seconds it lasts (a spike, spark node or lightning); zero lasts until something removes it.</summary>
    public Fix lifetime;
    public override void UpdateSim(Fix SimDeltaTime)
    {
        if (lifetime > Fix.Zero && (lifetime -= SimDeltaTime) <= Fix.Zero) Updater.DestroyFix(gameObject);
    }
    protected static StickyRoundedRectangle Platform(CollisionInformation collision)
    {
        return collision.colliderPP.fixTrans == null ? null : collision.colliderPP.fixTrans.GetComponent<StickyRoundedRectangle>();
    }
}

public class Arrow : Colliding, IPlatformAttachable
{
    public bool Stuck;
    /// <summary>Sticks into the platform it meets.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollide(CollisionInformation collision)
    {
        StickyRoundedRectangle platform = Platform(collision);
        if (Stuck || platform == null) return;
        Stuck = true;
        BoplBody body = GetComponent<BoplBody>();
        body.velocity = Vec2.zero; body.gravityScale = Fix.Zero; body.Held = true;
        transform.SetParent(platform.transform, true);
    }
}

public class Explosion : Colliding
{
    private int ticks;
    /// <summary>Kills players and pushes bodies within its radius for a few ticks, then is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix SimDeltaTime)
    {
        DPhysicsCircle circle = GetComponent<DPhysicsCircle>();
        Vec2 center = GetComponent<FixTransform>().position;
        Fix reach = circle == null ? (Fix)2.8 : circle.radius;
        if (ticks == 0)
            foreach (PlayerCollision player in FindObjectsOfType<PlayerCollision>())
                if (Vec2.Distance(player.GetComponent<PlayerBody>().position, center) <= reach)
                    player.killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID, true, true, CauseOfDeath.Explosion);
        if (++ticks >= 6) Updater.DestroyFix(gameObject);
    }
}

public class Grenade : Colliding { }

public class GrenadeExplode : MonoUpdatable
{
    public Explosion explosion;
    public Fix fuse = (Fix)3L;
    private void Awake() { Updater.RegisterUpdatable(this); }
    public override void UpdateSim(Fix SimDeltaTime)
    {
        fuse -= SimDeltaTime;
        if (fuse <= Fix.Zero) Detonate();
    }
    /// <summary>Puts an explosion where the grenade is and removes the grenade.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detonate()
    {
        if (IsDestroyed) return;
        Explode(explosion, GetComponent<FixTransform>().position, GetComponent<FixTransform>().Scale);
        IsDestroyed = true;
        Updater.DestroyFix(gameObject);
    }
    public static Explosion Explode(Explosion prefab, Vec2 position, Fix scale)
    {
        Explosion blast = FixTransform.InstantiateFixed(prefab, position);
        DPhysicsCircle circle = blast.GetComponent<DPhysicsCircle>();
        circle.Scale = scale;
        circle.Initialize();
        return blast;
    }
}

public class Missile : Colliding
{
    public Explosion onHitExplosionPrefab;
    /// <summary>Explodes on what it meets.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollide(CollisionInformation collision)
    {
        if (IsDestroyed) return;
        IsDestroyed = true;
        GrenadeExplode.Explode(onHitExplosionPrefab, GetComponent<FixTransform>().position, GetComponent<FixTransform>().Scale);
        Updater.DestroyFix(gameObject);
    }
}

public class Mine : Colliding
{
    public Explosion explosion;
    public Fix triggerRadius = (Fix)3L;
    public override void UpdateSim(Fix SimDeltaTime)
    {
        Vec2 at = GetComponent<FixTransform>().position;
        foreach (PlayerBody player in FindObjectsOfType<PlayerBody>())
            if (Vec2.Distance(player.position, at) <= triggerRadius)
            {
                GrenadeExplode.Explode(explosion, at, GetComponent<FixTransform>().Scale);
                Updater.DestroyFix(gameObject);
                return;
            }
    }
}

public class SmokeGrenade : Colliding { }

public class BlackHole : Colliding
{
    public DPhysicsCircle dCircle;
    private Fix mass = (Fix)10L;
    protected override void Awake() { base.Awake(); dCircle = GetComponent<DPhysicsCircle>(); }
    public Fix GetMass() { return mass; }
    /// <summary>Gains mass and grows its circle with it.</summary>
    public void Grow(Fix addedMass, Fix extra)
    {
        mass += addedMass;
        dCircle.radius = Fix.Sqrt(Fix.Max(mass, Fix.Zero)) * (Fix)0.5;
    }
    /// <summary>What it touches is swallowed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollide(CollisionInformation collision)
    {
        if (collision.colliderPP.fixTrans == null || collision.colliderPP.fixTrans.gameObject == gameObject) return;
        Grow(Fix.One, Fix.Zero);
        Updater.DestroyFix(collision.colliderPP.fixTrans.gameObject);
    }
    /// <summary>The pull on a body: stronger for lighter bodies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Fix GravityForce(Fix inverseMass, FixTransform fixTrans)
    {
        return mass * inverseMass;
    }
    public override void UpdateSim(Fix SimDeltaTime)
    {
        Vec2 center = GetComponent<FixTransform>().position;
        foreach (BoplBody body in FindObjectsOfType<BoplBody>())
        {
            if (body.gameObject == gameObject || body.GetComponent<PhysicsShape>() == null) continue;
            Vec2 delta = center - body.position;
            Fix distance = Vec2.Magnitude(delta);
            if (distance < (Fix)0.1 || distance > dCircle.radius * (Fix)6L) continue;
            body.velocity += delta / distance * GravityForce(body.InverseMass, body.GetFixTransform()) * SimDeltaTime / distance;
        }
    }
}

public class Boulder : Colliding
{
    private bool dropped;
    public bool HasBeenDropped() { return dropped; }
    /// <summary>Held by its thrower: it does not fall.</summary>
    public void Hold() { GetComponent<BoplBody>().Held = true; }
    public void Release(Vec2 velocity)
    {
        BoplBody body = GetComponent<BoplBody>();
        body.Held = false; body.velocity = velocity; dropped = true;
    }
}

public class MachoThrow2 : Ability
{
    private PlayerPhysics physics;
    private SpriteRenderer boulderDummy;
    public Boulder boulderPrefab;
    private Boulder boulder;
    public Boulder Thrown => boulder;
    /// <summary>In the ability: from OnEnterAbility until the throw is fired.</summary>
    public bool Aiming { get; private set; }
    protected override void Awake()
    {
        base.Awake();
        physics = GetComponent<PlayerPhysics>();
        boulderPrefab = Prefabs.Boulder;
        var preview = new GameObject("boulderDummy");
        preview.transform.SetParent(transform, false);
        boulderDummy = preview.AddComponent<SpriteRenderer>();
        boulderDummy.enabled = false;
    }
    /// <summary>Entering the ability shows the boulder preview.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnterAbility() { boulderDummy.enabled = true; boulder = null; Aiming = true; }

    /// <summary>Makes the boulder above the thrower, held.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnBoulder()
    {
        boulder = FixTransform.InstantiateFixed<Boulder>(boulderPrefab, physics.GetPlayerBody().position + new Vec2(Fix.Zero, (Fix)3L));
        boulder.Hold();
        boulder.GetComponent<DPhysicsRoundedRect>().ManualInit();
    }

    /// <summary>Throws the boulder (making it first if it is not there yet).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fire(Vec2 direction)
    {
        if (boulder == null)
        {
            boulder = FixTransform.InstantiateFixed<Boulder>(boulderPrefab, physics.GetPlayerBody().position + new Vec2(Fix.Zero, (Fix)3L));
            boulder.GetComponent<DPhysicsRoundedRect>().ManualInit();
        }
        boulderDummy.enabled = false; Aiming = false;
        boulder.Release(direction * (Fix)25L);
    }
}

public class Drill : Ability
{
    public Vec2 drillOffset = new Vec2((Fix)1.2, Fix.Zero);
    private bool isDrilling;
    /// <summary>A drill in use drills.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix SimDeltaTime) { isDrilling = true; }
}

public class Dash : Ability { }
public class SpikeAttack : Colliding { [MethodImpl(MethodImplOptions.NoInlining)] public override void OnCollide(CollisionInformation collision) { } }
public class SimpleSparkNode : Colliding { }
public class StretchableLightning : Colliding { }

public class MeteorSmash : Ability
{
    public GameObject smearPrefab;
    protected override void Awake() { base.Awake(); smearPrefab = Prefabs.Smear.gameObject; }
    /// <summary>The stomp: the player dives straight down.</summary>
    public void Smash() { GetComponent<PlayerBody>().selfImposedVelocity = new Vec2(Fix.Zero, (Fix)(-60L)); }
    /// <summary>Where the player lands the smear is spawned under its feet, and the stomp ends.</summary>
    public override void UpdateSim(Fix SimDeltaTime)
    {
        PlayerPhysics physics = GetComponent<PlayerPhysics>();
        if (!physics.IsGrounded()) return;
        SpawnSmearEffect(physics.GetPlayerBody().position - physics.GetPlayerBody().up * physics.radius);
        Destroy(this);
    }
    /// <summary>The smear left where the stomp lands: an explosion.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnSmearEffect(Vec2 position)
    {
        GameObject smear = FixTransform.InstantiateFixed(smearPrefab, position);
        smear.GetComponent<DPhysicsCircle>().Initialize();
    }
}

public class Shockwave : Ability
{
    public bool isGustAbility;
    public Fix reach = (Fix)8L, strength = (Fix)200L;
    /// <summary>Pushes every rounded rect within reach away from the wave's centre.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateShockWave() { UpdateHitObjects(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHitObjects()
    {
        Vec2 center = GetComponent<FixTransform>().position;
        PhysicsParent[] hits = new PhysicsParent[64];
        int count = DetPhysics.Get().circleCastRoundedRect(center, reach, ref hits);
        for (int i = 0; i < count; i++)
        {
            if (!(hits[i].monobehaviourCollider is DPhysicsRoundedRect shape) || shape.gameObject == gameObject) continue;
            Vec2 away = Vec2.NormalizedSafe(shape.position - center);
            shape.AddForce(away * strength);
        }
    }
}

public class ControlPlatform : Ability
{
    public Fix force = (Fix)60L;
    /// <summary>Pushes the platform under the player with the player's input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        PlayerPhysics physics = GetComponent<PlayerPhysics>();
        Player player = PlayerHandler.Get().GetPlayer(GetPlayerId());
        if (physics == null || player == null || !physics.IsGrounded()) return;
        physics.getAttachedGround().DPhysicsShape().AddForce(player.InputVector() * force);
    }
}

public class RopeBody : MonoUpdatable
{
    public readonly HashSet<int> attached = new HashSet<int>();
    public void SetMass01(Fix mass, int node, Fix ratio) { }
    public void SetTimeInAir(Fix time, int node) { }
    public void SetForce(Vec2 force, int node) { }
    public void Dettach(int node) { attached.Remove(node); }
}

public class RopeAttachment : MonoUpdatable, IPlatformAttachable
{
    public int topAttachment;
    public RopeBody rope;
    public StickyRoundedRectangle platform;
    private void Awake() { Updater.RegisterUpdatable(this); }
    public RopeBody GetInitializedRopeBody() { return rope; }
    public StickyRoundedRectangle GetPlatformParent() { return platform; }
    public bool IsPlatformAttachment() { return platform != null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix SimDeltaTime) { }
}

public class RopeHook : Colliding
{
    /// <summary>Hooks onto the platform it meets.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollide(CollisionInformation collision)
    {
        StickyRoundedRectangle platform = Platform(collision);
        if (platform == null) return;
        RopeAttachment attachment = GetComponent<RopeAttachment>() ?? gameObject.AddComponent<RopeAttachment>();
        attachment.platform = platform;
        GetComponent<BoplBody>().Held = true;
    }
}

public class ScaleChanger : MonoUpdatable
{
    public Fix multiplier = (Fix)0.8, PlayerMultiplier = (Fix)0.8, smallNonPlayersMultiplier = (Fix)0.8;
}

public class ShootScaleChange : Ability
{
    public ScaleChanger ScaleChangerPrefab;
    public Fix blackHoleGrowthInverse01 = (Fix)0.02;
    /// <summary>Scales the first thing on the ray: a platform by multiplier (growing for positive, shrinking for negative).</summary>
    public void Shoot(Vec2 origin, Vec2 direction, ref bool hitSomething, int playerId, bool alreadyHitWater)
    {
        RaycastInformation hit = DetPhysics.Get().RaycastToClosestRoundedRect(origin, direction, (Fix)200L);
        hitSomething = hit;
        if (!hit || !(hit.pp.monobehaviourCollider is PhysicsShape shape)) return;
        Fix factor = Fix.One + ScaleChangerPrefab.multiplier * (Fix)0.25;
        if (factor > Fix.Zero) shape.Scale = shape.Scale * factor;
    }
}

public class DuplicatePlatformEffect : MonoUpdatable
{
    /// <summary>Copies the platform beside itself where the effect stands.</summary>
    public void Initialize(StickyRoundedRectangle platform, Vec2 direction, Fix shakeDuration, int seed)
    {
        GameObject copy = FixTransform.InstantiateFixed(platform.gameObject, GetComponent<FixTransform>().position);
        copy.GetComponent<DPhysicsRoundedRect>().SetExtents(platform.DPhysicsShape().CalcExtents().x, platform.DPhysicsShape().CalcExtents().y, platform.DPhysicsShape().radius);
        copy.GetComponent<BoplBody>().rotation = platform.GetGroundBody().rotation;
        copy.GetComponent<DPhysicsRoundedRect>().Initialize();
        Updater.DestroyFix(gameObject);
    }
}

public class ShootDuplicator : Ability
{
    public GameObject RaycastParticlePrefab, OnHitParticlePrefab, onSpawnParticlePrefab;
    public DuplicatePlatformEffect platformEffect;
    public Fix PlatformShakeDuration = (Fix)0.5, tripleRaycastRadius = (Fix)0.2;
    public int collisionMaskNoWater = -1;
    public void spawnRayCastEffect(Vector2 origin, Vector2 direction, float length, bool hit, bool water) { }
    /// <summary>Where a copy of the platform goes: beside it along the ray.</summary>
    public static Vec2 PlatformSpawnPos(Vec2 ray, Vec2 right, Vec2 up, Vec2 position, StickyRoundedRectangle platform)
    {
        Vec2 extents = platform.DPhysicsShape().CalcExtents();
        Fix size = (Fix.Abs(Vec2.Dot(ray, right)) * extents.x + Fix.Abs(Vec2.Dot(ray, up)) * extents.y + platform.DPhysicsShape().radius) * (Fix)2L + Fix.One;
        return position + ray * size;
    }
    /// <summary>Copies a body that is not a platform beside itself.</summary>
    public void ApplyDuplicationEffect(RaycastInformation hit, Vec2 hostPosition, Vec2 hitPosition, GameObject host, Vec2 ray, Vec2 origin, int layer, int playerId, ref bool handled, bool alreadyHitWater)
    {
        GameObject copy = FixTransform.InstantiateFixed(host, hostPosition + ray * (Fix)2L);
        PhysicsShape shape = copy.GetComponent<PhysicsShape>();
        if (shape != null) shape.Initialize();
        handled = true;
    }
}

public class DynamicAbilityPickup : Colliding
{
    public Fix SwapAbilityPeriod = (Fix)4L;
    public Fix gravity = Fix.One;
    public GameObject Ability;
    public Sprite Icon;
    public void InitPickup(GameObject ability, Sprite icon, Vec2 velocity) { Ability = ability; Icon = icon; GetComponent<BoplBody>().velocity = velocity; }
    public void SwapToRandomAbility()
    {
        List<NamedSprite> icons = SteamManager.instance.abilityIcons.sprites;
        if (icons.Count == 0) return;
        NamedSprite pick = icons[Updater.RandomInt(0, icons.Count)];
        Ability = pick.associatedGameObject; Icon = pick.sprite;
    }
}
