// Stand-in for the game's deterministic physics: fixed transforms, bodies, rounded-rect, circle and
// box colliders, and the world (DetPhysics) that moves them, finds overlaps and answers ray, circle
// and point queries. Shapes are measured with signed distances; responses stay plain.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public class FixTransform : MonoUpdatable
{
    private Vec2 positionValue;
    public Fix rotation;
    public Fix Scale = Fix.One;
    public Vec2 position { get => positionValue; set { positionValue = value; SyncTransform(); } }
    private void Awake() { Vector3 p = transform.position; positionValue = new Vec2((Fix)p.x, (Fix)p.y); }
    public void SyncTransform()
    {
        transform.position = new Vector3((float)positionValue.x, (float)positionValue.y, transform.position.z);
        transform.rotation = Quaternion.Euler(0, 0, (float)rotation * Mathf.Rad2Deg);
    }

    public static GameObject InstantiateFixed(GameObject prefab, Vec2 position)
    {
        GameObject copy = Instantiate(prefab, new Vector3((float)position.x, (float)position.y, 0), Quaternion.identity);
        FixTransform fix = copy.GetComponent<FixTransform>();
        if (fix != null) fix.position = position;
        return copy;
    }
    public static T InstantiateFixed<T>(T prefab, Vec2 position) where T : Component
    {
        return InstantiateFixed(prefab.gameObject, position).GetComponent<T>();
    }
}

public class BoplBody : MonoUpdatable
{
    private FixTransform fix;
    public Vec2 velocity, StartVelocity;
    public Fix angularVelocity;
    public Fix gravityScale = Fix.One;
    public Fix InverseMass = Fix.One, InverseMomentOfInertia = Fix.One;
    public Fix airFriction01 = Fix.One, rotationalDrag01 = Fix.One;
    public bool HasBeenInitialized { get; private set; }
    public bool Held;
    public static readonly Vec2 Gravity = new Vec2(0, (Fix)(-30L));

    private void Awake() { fix = GetComponent<FixTransform>() ?? gameObject.AddComponent<FixTransform>(); HasBeenInitialized = true; }
    public FixTransform GetFixTransform() { return fix; }
    public Vec2 position { get => fix.position; set => fix.position = value; }
    public Fix rotation { get => fix.rotation; set { fix.rotation = value; fix.SyncTransform(); } }
    public Fix Scale { get => fix.Scale; set => fix.Scale = value; }
    public Vec2 right => new Vec2(Fix.Cos(rotation), Fix.Sin(rotation));
    public Vec2 up => new Vec2(-Fix.Sin(rotation), Fix.Cos(rotation));
    public bool IsBeingHeld() { return Held; }

    /// <summary>Gravity, velocity and drag for one step.</summary>
    public void Integrate(Fix dt)
    {
        if (Held) return;
        velocity = (velocity + Gravity * gravityScale * dt) * airFriction01;
        angularVelocity *= rotationalDrag01;
        if (velocity != Vec2.zero) position = position + velocity * dt;
        if (angularVelocity != Fix.Zero) rotation = rotation + angularVelocity * dt;
    }
}

public interface IPhysicsCollider
{
    bool IsDestroyed { get; }
    Fix Scale { get; set; }
    bool OverlapPoint(Vec2 point);
}

public interface ICollisionCallback { void OnCollide(CollisionInformation collision); }

public struct PhysicsParent
{
    public FixTransform fixTrans;
    public IPhysicsCollider monobehaviourCollider;
    public int instanceId;
}

public struct PhysicsBody
{
    public Fix airDrag, rotationalDrag;
}

public struct CollisionInformation
{
    public PhysicsParent colliderPP;
    public IPhysicsCollider collider;
    public Vec2 contactPoint;
    public Vec2 colliderImpactVelocity;
    public int layer;
}

public struct RaycastInformation
{
    public PhysicsParent pp;
    public Vec2 nearPos;
    public Fix nearDist;
    public int layer;
    public bool HitSomething() { return pp.fixTrans != null; }
    public static implicit operator bool(RaycastInformation r) { return r.HitSomething(); }
}

public struct IdPair { public int id1, id2; }

public struct Circle
{
    public Vec2 center;
    public Fix radius;
}

/// <summary>A rounded rectangle: a core box of half extents (w, h) turned by its right axis, grown by radius.</summary>
public struct RoundedRect
{
    public Vec2 center, right;
    public Fix w, h, radius;
    public Vec2 up => new Vec2(-right.y, right.x);
    public Vec2 Pos() { return center; }
    private Vec2 Local(Vec2 p) { Vec2 d = p - center; return new Vec2(Vec2.Dot(d, right), Vec2.Dot(d, up)); }
    private Vec2 World(Vec2 q) { return center + right * q.x + up * q.y; }
    /// <summary>Signed distance from the outline: negative inside.</summary>
    public Fix Distance(Vec2 p)
    {
        Vec2 q = Local(p);
        Fix dx = Fix.Abs(q.x) - w, dy = Fix.Abs(q.y) - h;
        Vec2 outside = new Vec2(Fix.Max(dx, Fix.Zero), Fix.Max(dy, Fix.Zero));
        return Vec2.Magnitude(outside) + Fix.Min(Fix.Max(dx, dy), Fix.Zero) - radius;
    }
    /// <summary>The outward normal at the outline point nearest to p.</summary>
    public Vec2 Normal(Vec2 p)
    {
        Vec2 q = Local(p);
        Vec2 core = new Vec2(Fix.Clamp(q.x, -w, w), Fix.Clamp(q.y, -h, h));
        Vec2 d = q - core;
        Vec2 n;
        if (Vec2.SqrMagnitude(d) > (Fix)1e-12) n = d / Vec2.Magnitude(d);
        else if (w - Fix.Abs(q.x) < h - Fix.Abs(q.y)) n = new Vec2(q.x >= Fix.Zero ? Fix.One : -Fix.One, Fix.Zero);
        else n = new Vec2(Fix.Zero, q.y >= Fix.Zero ? Fix.One : -Fix.One);
        return right * n.x + up * n.y;
    }
    public Vec2 GetClosestPoint(Vec2 p) { return p - Normal(p) * Distance(p); }
    public Fix ReachX => Fix.Abs(right.x) * (w + radius) + Fix.Abs(up.x) * (h + radius);
    public Fix ReachY => Fix.Abs(right.y) * (w + radius) + Fix.Abs(up.y) * (h + radius);
}

public static class PhysTools
{
    public static bool CollisionTest(Circle circle, RoundedRect rect) { return rect.Distance(circle.center) <= circle.radius; }
}

public class PhysicsBodyList<T>
{
    public T[] colliders = new T[4];
    public PhysicsBody[] physicsBodies = new PhysicsBody[4];
    public PhysicsParent[] physicsParents = new PhysicsParent[4];
    public int Length;
    public int ColliderIndex(int instanceId)
    {
        for (int i = 0; i < Length; i++) if (physicsParents[i].instanceId == instanceId) return i;
        return -1;
    }
    internal void Add(T shape, PhysicsParent parent)
    {
        if (Length >= colliders.Length)
        {
            int size = Math.Max(4, colliders.Length * 2);
            Array.Resize(ref colliders, size); Array.Resize(ref physicsBodies, size); Array.Resize(ref physicsParents, size);
        }
        colliders[Length] = shape; physicsParents[Length] = parent; physicsBodies[Length] = new PhysicsBody { airDrag = Fix.One, rotationalDrag = Fix.One };
        Length++;
    }
    internal void RemoveWhere(Func<PhysicsParent, bool> dead)
    {
        int kept = 0;
        for (int i = 0; i < Length; i++)
        {
            if (dead(physicsParents[i])) continue;
            colliders[kept] = colliders[i]; physicsParents[kept] = physicsParents[i]; physicsBodies[kept] = physicsBodies[i]; kept++;
        }
        for (int i = kept; i < Length; i++) { colliders[i] = default; physicsParents[i] = default; }
        Length = kept;
    }
}

/// <summary>What the rounded-rect, circle and box colliders share: a body, callbacks, a place in the world.</summary>
public abstract class PhysicsShape : MonoUpdatable, IPhysicsCollider
{
    protected BoplBody body;
    [NonSerialized] internal readonly List<ICollisionCallback> callbacks = new List<ICollisionCallback>();
    [NonSerialized] internal bool registered;
    public bool initHasBeenCalled;
    public Fix radius;
    private Fix scale = Fix.One;

    public BoplBody Body => body ?? (body = GetComponent<BoplBody>());
    public Vec2 velocity { get => Body.velocity; set => Body.velocity = value; }
    public Fix angularVelocity { get => Body.angularVelocity; set => Body.angularVelocity = value; }
    public Vec2 position => Body.position;

    public virtual Fix Scale
    {
        get => scale;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set { if (scale != Fix.Zero && value != scale) Rescale(value / scale); scale = value; }
    }
    protected virtual void Rescale(Fix factor) { radius *= factor; }

    public void RegisterCollisionCallback(ICollisionCallback callback) { if (!callbacks.Contains(callback)) callbacks.Add(callback); }
    public void UnRegisterCollisionCallback(ICollisionCallback callback) { callbacks.Remove(callback); }
    public PhysicsParent GetPhysicsParent() { return new PhysicsParent { fixTrans = GetComponent<FixTransform>(), monobehaviourCollider = this, instanceId = GetInstanceID() }; }
    public void SetGravityScale(Fix value) { Body.gravityScale = value; }
    public abstract bool OverlapPoint(Vec2 point);

    /// <summary>Joins the physics world once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Initialize()
    {
        if (registered) return;
        registered = true; initHasBeenCalled = true;
        DetPhysics.Get().Add(this);
    }
    private void Start() { Initialize(); }
}

public class DPhysicsRoundedRect : PhysicsShape
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Initialize() { base.Initialize(); }
    private Fix w = Fix.One, h = Fix.One;
    private Fix bounciness;
    public Vec2 CalcExtents() { return new Vec2(w, h); }
    public void SetExtents(Fix width, Fix height, Fix cornerRadius) { w = width; h = height; radius = cornerRadius; }
    public override Fix Scale { get => base.Scale; [MethodImpl(MethodImplOptions.NoInlining)] set => base.Scale = value; }
    protected override void Rescale(Fix factor) { w *= factor; h *= factor; radius *= factor; }
    public RoundedRect GetRoundedRect() { return new RoundedRect { center = Body.position, right = Body.right, w = w, h = h, radius = radius }; }
    public override bool OverlapPoint(Vec2 point) { return GetRoundedRect().Distance(point) <= Fix.Zero; }
    public void SetBounciness(Fix value) { bounciness = value; }
    public void UpdatePhysicsPositions() { DetPhysics.Get().Refresh(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddForce(Vec2 force)
    {
        Body.velocity += force * Body.InverseMass * GameTime.FixedTimeStep;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddForceAtPosition(Vec2 force, Vec2 position)
    {
        Body.velocity += force * Body.InverseMass * GameTime.FixedTimeStep;
        Body.angularVelocity += Vec2.Cross(position - Body.position, force) * Body.InverseMomentOfInertia * GameTime.FixedTimeStep;
    }
    /// <summary>Sets the shape up from its body when it is made from a prefab (a thrown boulder).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ManualInit() { Initialize(); }
}

public class DPhysicsCircle : PhysicsShape
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Initialize() { base.Initialize(); }
    public override bool OverlapPoint(Vec2 point) { return Vec2.Distance(point, Body.position) <= radius; }
}

public class DPhysicsBox : PhysicsShape
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Initialize() { base.Initialize(); }
    public Vec2 extents = new Vec2(Fix.One, Fix.One);
    public Vec2 CalcExtents() { return extents * Scale; }
    private RoundedRect Rect => new RoundedRect { center = Body.position, right = Body.right, w = CalcExtents().x, h = CalcExtents().y };
    public override bool OverlapPoint(Vec2 point) { return Rect.Distance(point) <= Fix.Zero; }
    internal RoundedRect AsRoundedRect() { return Rect; }
}

public struct AABB { public Fix minX, minY, maxX, maxY; }
public struct Manifold { public int kind, id1, id2; public Vec2 point; }
public class Ropes { public RopeBody[] ropeBodies = new RopeBody[0]; }

public class DetPhysics : MonoBehaviour
{
    public struct BeamColors { public Color white, yellow, orange, red; }
    public struct BeamBody
    {
        public Vec2 position, direction;
        public Fix distance, scale, timePassed;
        public int id, ownerId;
        public BeamColors colors;
    }

    private static DetPhysics instance;
    public PhysicsBodyList<RoundedRect> roundedRects = new PhysicsBodyList<RoundedRect>();
    public PhysicsBodyList<Circle> circles = new PhysicsBodyList<Circle>();
    public PhysicsBodyList<RoundedRect> boxes = new PhysicsBodyList<RoundedRect>();
    public Ropes ropes;
    public BeamBody[] beamBodies = new BeamBody[0];
    public Fix maxBeamDistance = (Fix)200L;
    private FixTransform[] beamRaycastHitRRs = new FixTransform[0];
    private AABB[] boundingBoxes = new AABB[1];
    private AABB[] bb_rope_rr = new AABB[1];
    private Manifold[] collisions = new Manifold[16];
    private int collisionCount;
    private List<IdPair> potentialColliderIds_RR_RR = new List<IdPair>();
    private List<IdPair> potentialColliderIds_BoxRR = new List<IdPair>();
    private List<IdPair> potentialColliderIds_CircleRR = new List<IdPair>();
    private List<IdPair> potentialColliderIds_CircleCircle = new List<IdPair>();
    private List<IdPair> potentialColliderIds_BoxBox = new List<IdPair>();
    private List<IdPair> potentialColliderIds_CircleBox = new List<IdPair>();
    private int beamCount;

    private void Awake() { instance = this; }
    public static DetPhysics Get() { return instance; }

    internal void Add(PhysicsShape shape)
    {
        PhysicsParent parent = shape.GetPhysicsParent();
        if (shape is DPhysicsRoundedRect rr) roundedRects.Add(rr.GetRoundedRect(), parent);
        else if (shape is DPhysicsCircle c) circles.Add(new Circle { center = c.position, radius = c.radius }, parent);
        else if (shape is DPhysicsBox b) boxes.Add(b.AsRoundedRect(), parent);
    }

    internal void Refresh(PhysicsShape shape)
    {
        int id = shape.GetInstanceID();
        if (shape is DPhysicsRoundedRect rr) { int i = roundedRects.ColliderIndex(id); if (i >= 0) roundedRects.colliders[i] = rr.GetRoundedRect(); }
        else if (shape is DPhysicsCircle c) { int i = circles.ColliderIndex(id); if (i >= 0) circles.colliders[i] = new Circle { center = c.position, radius = c.radius }; }
        else if (shape is DPhysicsBox b) { int i = boxes.ColliderIndex(id); if (i >= 0) boxes.colliders[i] = b.AsRoundedRect(); }
    }

    private static PhysicsShape Shape(PhysicsParent pp) { return pp.monobehaviourCollider as PhysicsShape; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsActive(PhysicsParent pp)
    {
        PhysicsShape shape = Shape(pp);
        return shape != null && !shape.IsDestroyed && shape.enabled && shape.gameObject.activeInHierarchy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveDestroyedColliders()
    {
        Func<PhysicsParent, bool> dead = pp => Shape(pp) == null || Shape(pp).IsDestroyed;
        roundedRects.RemoveWhere(dead); circles.RemoveWhere(dead); boxes.RemoveWhere(dead);
    }

    public void AddBeamBody(BeamBody beam)
    {
        if (beamCount >= beamBodies.Length) { Array.Resize(ref beamBodies, beamCount + 4); Array.Resize(ref beamRaycastHitRRs, beamCount + 4); }
        beamBodies[beamCount++] = beam;
    }

    /// <summary>One physics step: bodies move, candidate pairs are swept, overlaps are reported, beams are cast.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Simulate(Fix deltaTime)
    {
        RemoveDestroyedColliders();
        var moved = new HashSet<BoplBody>();
        foreach (PhysicsBodyList<RoundedRect> list in new[] { roundedRects, boxes })
            for (int i = 0; i < list.Length; i++) Move(list.physicsParents[i], moved, deltaTime);
        for (int i = 0; i < circles.Length; i++) Move(circles.physicsParents[i], moved, deltaTime);
        SortAndSweepXAxis();
        SortAndSweepYAxis();
        collisionCount = 0;
        Narrow(potentialColliderIds_RR_RR, roundedRects, roundedRects, 0);
        Narrow(potentialColliderIds_CircleRR, circles, roundedRects, 1);
        Narrow(potentialColliderIds_BoxRR, boxes, roundedRects, 2);
        int count = collisionCount;
        for (int i = 0; i < count; i++) Report(collisions[i]);
        for (int i = 0; i < beamCount; i++) RaycastBeam(i);
        beamCount = 0;
    }

    private void Move(PhysicsParent pp, HashSet<BoplBody> moved, Fix dt)
    {
        PhysicsShape shape = Shape(pp);
        if (shape == null || shape.IsDestroyed || !shape.gameObject.activeInHierarchy) return;
        if (shape.Body != null && moved.Add(shape.Body)) shape.Body.Integrate(dt);
        Refresh(shape);
    }

    private static AABB Bounds(RoundedRect r) { return new AABB { minX = r.center.x - r.ReachX, maxX = r.center.x + r.ReachX, minY = r.center.y - r.ReachY, maxY = r.center.y + r.ReachY }; }
    private static AABB Bounds(Circle c) { return new AABB { minX = c.center.x - c.radius, maxX = c.center.x + c.radius, minY = c.center.y - c.radius, maxY = c.center.y + c.radius }; }
    private AABB Box(int kind, int index) { return kind == 1 ? Bounds(circles.colliders[index]) : Bounds((kind == 2 ? boxes : roundedRects).colliders[index]); }

    /// <summary>Candidate pairs whose bounds overlap on x, for every pairing with rounded rects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SortAndSweepXAxis()
    {
        boundingBoxes = new AABB[Math.Max(1, roundedRects.Length + circles.Length + boxes.Length)];
        potentialColliderIds_RR_RR.Clear(); potentialColliderIds_CircleRR.Clear(); potentialColliderIds_BoxRR.Clear();
        for (int b = 0; b < roundedRects.Length; b++)
        {
            if (!IsActive(roundedRects.physicsParents[b])) continue;
            AABB rb = Box(0, b);
            for (int a = 0; a < b; a++) if (IsActive(roundedRects.physicsParents[a]) && OverlapX(Box(0, a), rb)) potentialColliderIds_RR_RR.Add(new IdPair { id1 = a, id2 = b });
            for (int a = 0; a < circles.Length; a++) if (IsActive(circles.physicsParents[a]) && OverlapX(Box(1, a), rb)) potentialColliderIds_CircleRR.Add(new IdPair { id1 = a, id2 = b });
            for (int a = 0; a < boxes.Length; a++) if (IsActive(boxes.physicsParents[a]) && OverlapX(Box(2, a), rb)) potentialColliderIds_BoxRR.Add(new IdPair { id1 = a, id2 = b });
        }
    }
    /// <summary>Keeps the candidates whose bounds also overlap on y.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SortAndSweepYAxis()
    {
        potentialColliderIds_RR_RR.RemoveAll(p => !OverlapY(Box(0, p.id1), Box(0, p.id2)));
        potentialColliderIds_CircleRR.RemoveAll(p => !OverlapY(Box(1, p.id1), Box(0, p.id2)));
        potentialColliderIds_BoxRR.RemoveAll(p => !OverlapY(Box(2, p.id1), Box(0, p.id2)));
    }
    private static bool OverlapX(AABB a, AABB b) { return a.minX <= b.maxX && b.minX <= a.maxX; }
    private static bool OverlapY(AABB a, AABB b) { return a.minY <= b.maxY && b.minY <= a.maxY; }

    private void Narrow<TA>(List<IdPair> pairs, PhysicsBodyList<TA> first, PhysicsBodyList<RoundedRect> second, int kind)
    {
        foreach (IdPair pair in pairs)
        {
            if (pair.id1 >= first.Length || pair.id2 >= second.Length) continue;
            PhysicsShape a = Shape(first.physicsParents[pair.id1]), b = Shape(second.physicsParents[pair.id2]);
            if (a == null || b == null || a == b) continue;
            RoundedRect target = second.colliders[pair.id2];
            bool touching = first.colliders[pair.id1] is Circle circle ? target.Distance(circle.center) <= circle.radius
                : Overlap((RoundedRect)(object)first.colliders[pair.id1], target);
            if (!touching) continue;
            if (collisionCount >= collisions.Length) Array.Resize(ref collisions, collisions.Length * 2);
            collisions[collisionCount++] = new Manifold { kind = kind, id1 = pair.id1, id2 = pair.id2, point = target.GetClosestPoint(a.position) };
        }
    }

    /// <summary>Separating axes of two rectangles grown by their corner radius.</summary>
    private static bool Overlap(RoundedRect a, RoundedRect b)
    {
        foreach (Vec2 axis in new[] { a.right, a.up, b.right, b.up })
        {
            Fix reach = Fix.Abs(Vec2.Dot(a.right, axis)) * (a.w + a.radius) + Fix.Abs(Vec2.Dot(a.up, axis)) * (a.h + a.radius)
                + Fix.Abs(Vec2.Dot(b.right, axis)) * (b.w + b.radius) + Fix.Abs(Vec2.Dot(b.up, axis)) * (b.h + b.radius);
            if (Fix.Abs(Vec2.Dot(b.center - a.center, axis)) > reach) return false;
        }
        return true;
    }

    private void Report(Manifold m)
    {
        PhysicsBodyList<RoundedRect> rr = roundedRects;
        PhysicsParent first = m.kind == 1 ? circles.physicsParents[m.id1] : m.kind == 2 ? boxes.physicsParents[m.id1] : rr.physicsParents[m.id1];
        PhysicsParent second = rr.physicsParents[m.id2];
        Send(first, second, m.point);
        Send(second, first, m.point);
    }

    private static void Send(PhysicsParent receiver, PhysicsParent other, Vec2 point)
    {
        PhysicsShape shape = Shape(receiver), otherShape = Shape(other);
        if (shape == null || otherShape == null || shape.IsDestroyed || otherShape.IsDestroyed) return;
        var info = new CollisionInformation
        {
            colliderPP = other, collider = other.monobehaviourCollider, contactPoint = point,
            colliderImpactVelocity = otherShape.Body.velocity - shape.Body.velocity, layer = otherShape.gameObject.layer
        };
        foreach (ICollisionCallback callback in shape.callbacks.ToArray()) callback.OnCollide(info);
    }

    /// <summary>The nearest rounded rect along a ray up to a length, by stepping through signed distances.</summary>
    public RaycastInformation RaycastToClosestRoundedRect(Vec2 pos, Vec2 dir, Fix length)
    {
        dir = Vec2.NormalizedSafe(dir);
        Fix travelled = Fix.Zero;
        for (int step = 0; step < 256 && travelled <= length; step++)
        {
            Vec2 point = pos + dir * travelled;
            Fix nearest = Fix.MaxValue; int hit = -1;
            for (int i = 0; i < roundedRects.Length; i++)
            {
                if (!IsActive(roundedRects.physicsParents[i])) continue;
                Fix d = roundedRects.colliders[i].Distance(point);
                if (d < nearest) { nearest = d; hit = i; }
            }
            if (hit < 0) break;
            if (nearest <= (Fix)0.001)
                return new RaycastInformation { pp = roundedRects.physicsParents[hit], nearPos = point, nearDist = travelled, layer = Shape(roundedRects.physicsParents[hit]).gameObject.layer };
            travelled += Fix.Max(nearest, (Fix)0.002);
        }
        return default;
    }

    public RaycastInformation RaycastToClosestTriple(Vec2 origin, Vec2 dir, Fix length, int mask, Fix radius)
    {
        return RaycastToClosestRoundedRect(origin, dir, length);
    }

    public RaycastInformation PointCheckAllRoundedRects(Vec2 point)
    {
        for (int i = 0; i < roundedRects.Length; i++)
            if (IsActive(roundedRects.physicsParents[i]) && roundedRects.colliders[i].Distance(point) <= Fix.Zero)
                return new RaycastInformation { pp = roundedRects.physicsParents[i], nearPos = point, layer = Shape(roundedRects.physicsParents[i]).gameObject.layer };
        return default;
    }

    /// <summary>Every active rounded rect that a circle touches, up to the array's length.</summary>
    public int circleCastRoundedRect(Vec2 center, Fix radius, ref PhysicsParent[] hits)
    {
        int count = 0;
        for (int i = 0; i < roundedRects.Length && count < hits.Length; i++)
            if (IsActive(roundedRects.physicsParents[i]) && roundedRects.colliders[i].Distance(center) <= radius)
                hits[count++] = roundedRects.physicsParents[i];
        return count;
    }

    /// <summary>Casts beam ind to the closest rounded rect within reach; the hit and the distance are kept.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaycastBeam(int ind)
    {
        if (beamRaycastHitRRs.Length < beamBodies.Length) Array.Resize(ref beamRaycastHitRRs, beamBodies.Length);
        BeamBody beam = beamBodies[ind];
        RaycastInformation hit = RaycastToClosestRoundedRect(beam.position, beam.direction, maxBeamDistance);
        beamRaycastHitRRs[ind] = hit ? hit.pp.fixTrans : null;
        beam.distance = hit ? hit.nearDist : maxBeamDistance;
        beamBodies[ind] = beam;
    }
}

public static class Raycast
{
    /// <summary>Where a ray meets a rounded rect: true with the distance and the height of the hit point.</summary>
    public static bool RayCastRoundedRect(Vec2 origin, Vec2 dir, RoundedRect rect, ref Fix distance, ref Fix height)
    {
        dir = Vec2.NormalizedSafe(dir);
        Fix travelled = Fix.Zero;
        for (int step = 0; step < 256 && travelled < (Fix)1000L; step++)
        {
            Vec2 point = origin + dir * travelled;
            Fix d = rect.Distance(point);
            if (d <= (Fix)0.001) { distance = travelled; height = point.y; return true; }
            travelled += Fix.Max(d, (Fix)0.002);
        }
        return false;
    }
}
