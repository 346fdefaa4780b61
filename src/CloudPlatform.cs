/*
 * Runs a cloud platform that drifts sideways, dips when stood on and expires after a set lifetime.
 * Initialize must succeed before anything else runs, and UpdateSim retries it every step until it
 * does. Each step, UpdateSim finds the players resting on the top of the cloud and hands each a
 * CloudSinkingVisual with the depth to draw it at. It then applies per-map tuning and ticks the
 * lifetime clock, the sideways travel and the contact dip. Finally it writes the ground body
 * position as origin plus the travel offset plus the dip offset. Any non-passive, non-player
 * collider destroys the cloud.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace BelteVo {
public sealed class CloudPlatform : MonoUpdatable, ICollisionCallback {
    private readonly CloudClock clock = new CloudClock();
    private readonly CloudTravel travel = new CloudTravel();
    private readonly CloudContactMotion contact = new CloudContactMotion();
    /// <summary>
    /// origin is the ground position captured in Initialize; every step's position is rebuilt from
    /// it, so offsets never accumulate drift.
    /// </summary>
    private StickyRoundedRectangle platform;    private DPhysicsRoundedRect shape;    private Vec2 origin;
    private BoplFixedMath.Fix age;    private bool initialized,removed,occupied,errorLogged;
    private MaterialBall projectile;
    public bool EditorMotion;
    public bool Initialized { get { return initialized; } }
    public bool Dead { get { return removed || clock.Destroyed; } }
    public BoplFixedMath.Fix Used { get { return clock.Used; } }
    /// <summary>
    /// Fixed at 0.2 while occupied; otherwise it scales with how far the dip has sprung, e.g. an
    /// offset of half the Limit gives 0.1.
    /// </summary>
    public float Compression { get { return occupied ? 0.2f : 0.2f * (float)(BoplFixedMath.Fix.Abs(contact.Offset) / CloudContactMotion.Limit); } }
    public BoplFixedMath.Fix ContactOffset { get { return contact.Offset; } }
    public float Shake { get { return (float)clock.Shake(occupied); } }
    public float VisualTime { get { return (float)age; } }
    public bool Occupied { get { return occupied; } }
    public int ForegroundOrder { get; private set; }
    public int ForegroundLayer { get; private set; }
    /// <summary>
    /// Registers with Updater so this component takes part in the simulation updates.
    /// </summary>
    private void Awake() { Updater.RegisterUpdatable(this); }
    /// <summary>
    /// Returns without setting initialized when the sticky platform, shape or ground body is
    /// missing, so UpdateSim calls it again next step; the starting travel direction is +1 on a
    /// nonzero roll and -1 on zero.
    /// </summary>
    public void Initialize() {
        if (initialized) return;
        platform = GetComponent<StickyRoundedRectangle>();
        shape = GetComponent<DPhysicsRoundedRect>();
        projectile = GetComponent<MaterialBall>();
        if (platform == null || shape == null || platform.GetGroundBody() == null) return;
        origin = platform.GetGroundBody().position;
        if (projectile == null) platform.GetGroundBody().rotation = BoplFixedMath.Fix.Zero;
        PlatformPhysics.Kinematic(platform); HierarchyNumber = platform.HierarchyNumber; shape.RegisterCollisionCallback(this);
        travel.Begin(Updater.RandomInt(0, 2) != 0 ? 1 : -1); initialized = true;
    }
    public override void Init() { try { Initialize(); } catch (Exception error) { Report(error); } }
    public override bool IsEnabled() { return base.IsEnabled() && !removed; }
    /// <summary>
    /// The contact dip is driven by the vertical part of the surface normal at the contact point.
    /// </summary>
    public void Touch(Vec2 point) { if (!Dead && initialized) contact.Touch(platform.currentNormal(point).y); }
    public void ApplyEditorPosition(Vec2 position) { CloudContactSafety.Move(this, position); }
    /// <summary>
    /// Passive platforms are checked first and ignored; a normal player only dips the cloud, and
    /// anything else destroys it.
    /// </summary>
    public void OnCollide(CollisionInformation collision) {
        if (Dead || collision.colliderPP.fixTrans == null) return; GameObject other = collision.colliderPP.fixTrans.gameObject;
        if (SurfaceAttacks.PassivePlatform(other)) return;
        if (SurfaceAttacks.NormalPlayer(other)) Touch(collision.contactPoint); else DestroyCloud();
    }
    public override void UpdateSim(BoplFixedMath.Fix deltaTime) {
        if (GameSessionHandler.GameIsPaused || GameSessionHandler.HasGameEnded()) return;
        // Time is scaled by the player time scale, and a zero or negative step returns early so no
        // clock advances.
        BoplFixedMath.Fix dt = deltaTime * GameTime.PlayerTimeScale; if (dt <= BoplFixedMath.Fix.Zero) return;
        try {
            if (!initialized) Initialize(); if (!initialized || removed) return;
            // While a projectile cloud is held, nothing ticks and its position is left alone.
            if (projectile != null && projectile.Held) return;
            // occupied is recomputed from scratch each step, and the draw order starts from the
            // cloud's own sprite.
            occupied = false; ForegroundOrder = platform.GetSpriteRenderer().sortingOrder; ForegroundLayer = platform.GetSpriteRenderer().sortingLayerID;
            foreach (PlayerPhysics physics in FindObjectsOfType<PlayerPhysics>()) {
                if (!physics.gameObject.activeInHierarchy || !CloudContactSafety.HasPhysicalContact(physics, platform) || physics.getAttachedGround() != platform) continue;
                PlayerBody body = physics.GetPlayerBody(); Vec2 outward = platform.currentNormal(body);
                // Only players on the top face count: an outward normal with y below 0.3 (a side
                // or the underside) is skipped.
                if (outward.y < (BoplFixedMath.Fix)0.3) continue; occupied = true;
                SlimeController controller = physics.GetComponent<SlimeController>();
                SpriteRenderer sprite = controller != null && controller.gameObject.activeInHierarchy ? controller.GetPlayerSprite() : physics.GetComponent<SpriteRenderer>() ?? physics.GetComponentInChildren<SpriteRenderer>();if (sprite == null) continue;
                // Keeps the draw order one above the highest standing player sprite, so the cloud
                // draws in front of them.
                ForegroundOrder = Math.Max(ForegroundOrder, sprite.sortingOrder + 1); ForegroundLayer = sprite.sortingLayerID;
                CloudSinkingVisual visual=physics.GetComponent<CloudSinkingVisual>()??physics.gameObject.AddComponent<CloudSinkingVisual>();
                BoplBody ground = platform.GetGroundBody(); Vec2 e = shape.CalcExtents();
                // Full size is twice the extent plus the corner radius on each axis.
                float width = 2f*(float)(e.x+shape.radius), height = 2f*(float)(e.y+shape.radius);
                // Lowest point of the player's circle, relative to the cloud centre.
                Vec2 contactPoint = body.position - outward * physics.radius - ground.position;
                // Maps the horizontal contact position to 0 at the left edge, 0.5 at the centre
                // and 1 at the right edge. It reads the art's top there and rescales it to local
                // height, shrunk by up to 2.4% at full Compression. For example, 1 unit right of
                // centre on a 4-wide cloud gives 0.75.
                float localTop = (MelvolinSprites.CloudTopAt(0.5f + (float)Vec2.Dot(contactPoint, ground.right) / Math.Max(0.001f, width))-0.5f) * height * (1 - 0.12f*Compression);
                // Depth is any height above the drawn top plus a base sink, e.g. for radius 1 and
                // Compression 0.2 that is max(0.16, 1×0.284) = 0.284.
                float localDepth = Math.Max(0, (float)Vec2.Dot(contactPoint, ground.up) - localTop) + Math.Max(0.16f, (float)physics.radius*(0.26f+0.12f*Compression));
                visual.Set(physics,sprite,platform,new Vector3((float)outward.x,(float)outward.y),localDepth);
            }
            // Tuning is re-read every step, so map edits to lifetime, shake, speed and turn time
            // apply on the next step.
            MelvolinMapData.SurfaceOptions tuning=SurfaceTuning.Get(platform); if(tuning!=null){clock.Lifetime=(BoplFixedMath.Fix)tuning.CloudLifetime;clock.ShakeSeconds=(BoplFixedMath.Fix)tuning.CloudShakeSeconds;travel.Speed=(BoplFixedMath.Fix)tuning.CloudSpeed;travel.LegSeconds=(BoplFixedMath.Fix)tuning.CloudTurnSeconds;}
            // The lifetime clock runs before any motion; once it reports destroyed, the cloud is
            // removed and this step ends.
            clock.Tick(occupied, dt); if (clock.Destroyed) { DestroyCloud(); return; }
            // Travel asks for a new random direction after it finishes its home pause.
            if (travel.NeedsDirection) travel.Begin(Updater.RandomInt(0, 2) != 0 ? 1 : -1);
            // The dip still ticks under EditorMotion or for projectiles; only the position write
            // is skipped.
            contact.Tick(occupied, dt); if (!EditorMotion && projectile == null) { travel.Tick(dt); platform.GetGroundBody().position = origin + Vec2.right * travel.Offset + Vec2.up * contact.Offset; }
            PlatformPhysics.SynchronizePose(platform); age += dt;
        } catch (Exception error) { Report(error); }
    }
    /// <summary>
    /// The removed flag makes repeat calls do nothing. The effect call has its own try, so a
    /// failure there still reaches DestroyFix.
    /// </summary>
    public void DestroyCloud() {
        if (removed) return; removed = true; clock.Destroy();
        if (shape == null) shape = GetComponent<DPhysicsRoundedRect>(); if (shape != null) shape.enabled = false;
        if (platform == null) platform = GetComponent<StickyRoundedRectangle>(); if (platform != null) PlatformPhysics.Drop(platform);
        try { SurfaceEffects.Cloud(transform.position, platform == null ? null : platform.GetSpriteRenderer()); } catch (Exception error) { Report(error); }
        Updater.DestroyFix(gameObject);
    }
    /// <summary>
    /// errorLogged limits logging to the first error of each cloud.
    /// </summary>
    private void Report(Exception error) { if (!errorLogged && MelvolinPlugin.Log != null) MelvolinPlugin.Log.LogError("MELVOLIN nuvem: " + error); errorLogged = true; }
    /// <summary>
    /// Unregisters only when Initialize got far enough to register the callback.
    /// </summary>
    private void OnDestroy() { IsDestroyed = true; if (initialized && shape != null) shape.UnRegisterCollisionCallback(this); }
    /// <summary>
    /// An initialized cloud reports its rest origin, without the travel or dip offsets, so the
    /// editor binds to a stable point.
    /// </summary>
    internal static Vec2 EditorBindingPosition(StickyRoundedRectangle candidate) {
        CloudPlatform cloud = candidate.GetComponent<CloudPlatform>(); return cloud != null && cloud.initialized ? cloud.origin : candidate.GetGroundBody().position;
    }
}
/// <summary>
/// Hides a player's sprite and draws a child copy shifted inward along the surface normal, so the
/// player appears sunk into the cloud.
/// </summary>
public sealed class CloudSinkingVisual : MonoBehaviour {
    private PlayerPhysics physics;    private SpriteRenderer original,picture;    private StickyRoundedRectangle platform;
    private Vector3 normal; private float depth; private bool hidden,wasEnabled;
    public void Set(PlayerPhysics player,SpriteRenderer sprite,StickyRoundedRectangle ground,Vector3 outward,float amount){
        amount=CloudContactSafety.LimitDepth(amount,player);
        // A different sprite first restores the old one and discards its copy.
        if(original!=sprite){Restore();if(picture!=null)Destroy(picture.gameObject);picture=null;}
        physics=player;original=sprite;platform=ground;normal=outward;depth=amount;
    }
    private void LateUpdate(){
        if(!CloudContactSafety.CanRender(physics,platform)){Restore();return;}
        // Any broken link, or a player no longer grounded on this cloud, restores the original
        // sprite.
        if(original==null||platform==null||platform.IsDestroyed||physics==null||!physics.gameObject.activeInHierarchy||!physics.IsGrounded()||physics.getAttachedGround()!=platform){Restore();return;}
        if(picture==null){GameObject clone=new GameObject("_CloudImmersedSlime");clone.transform.SetParent(original.transform,false);picture=clone.AddComponent<SpriteRenderer>();}
        // wasEnabled is captured only on the first hide; later frames would read the false this
        // method sets.
        if(!hidden){wasEnabled=original.enabled;hidden=true;}
        original.enabled=false;picture.enabled=wasEnabled;
        // Copied every frame so the clone follows the original's animation, tint and flips.
        picture.sprite=original.sprite;picture.sharedMaterial=original.sharedMaterial;picture.color=original.color;
        picture.flipX=original.flipX;picture.flipY=original.flipY;
        picture.sortingLayerID=original.sortingLayerID;picture.sortingOrder=original.sortingOrder;
        // The world offset is converted to the original's local space, e.g. normal (0,1) and depth
        // 0.3 place the copy 0.3 world units lower.
        picture.transform.localPosition=original.transform.InverseTransformVector(-normal*depth);
    }
    private void Restore(){if(hidden&&original!=null)original.enabled=wasEnabled;if(picture!=null)picture.enabled=false;hidden=false;}
    private void OnDisable(){Restore();}
    private void OnDestroy(){Restore();if(picture!=null)Destroy(picture.gameObject);}
}
}
