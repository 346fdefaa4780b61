// Stand-in for the game's players: a slime that falls, lands on rounded-rect platforms, moves
// along them, jumps, leaves them past an end, and dies with a recorded cause.
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public enum CauseOfDeath { Other, Drowned, Lava, Explosion }

public class PlayerBody : MonoUpdatable
{
    public FixTransform fixtrans;
    public Vec2 selfImposedVelocity, externalVelocity;
    public Vec2 up = Vec2.up;
    public Vec2 right => new Vec2(up.y, -up.x);
    private void Awake() { fixtrans = GetComponent<FixTransform>(); }
    public Vec2 position { get => fixtrans.position; set => fixtrans.position = value; }
    public Vec2 Velocity => selfImposedVelocity + externalVelocity;
}

public class PlayerCollision : MonoUpdatable
{
    public bool Dead;
    public CauseOfDeath Cause;
    /// <summary>Records the death and takes the player out of play.</summary>
    public void killPlayer(int idOfKiller, bool isExplosion, bool playDeathSound, CauseOfDeath causeOfDeath)
    {
        if (Dead) return;
        Dead = true; Cause = causeOfDeath;
        PlayerPhysics physics = GetComponent<PlayerPhysics>();
        if (physics != null && physics.IsGrounded()) physics.UnGround();
        gameObject.SetActive(false);
    }
}

public class PlayerPhysics : MonoUpdatable
{
    public Fix Speed = (Fix)18L, accel = (Fix)90L, airAccel = (Fix)45L;
    public Fix groundedSpeed;
    public Fix jumpStrength = (Fix)28L;
    public Fix gravity_accel = (Fix)60L, gravity_modifier = Fix.One;
    public Fix radius = (Fix)0.76;
    private Fix IcePlatformSlipperyness01 = (Fix)0.99;
    private Fix PlatformSlipperyness01 = (Fix)0.8;
    private IPlayerIdHolder playerIdHolder;
    private StickyRoundedRectangle attachedGround;
    private Vec2 surfaceLocal;
    private PlayerBody body;

    private void Awake() { body = GetComponent<PlayerBody>(); playerIdHolder = GetComponent<SlimeController>(); }
    internal void Bind(IPlayerIdHolder holder) { playerIdHolder = holder; }
    public PlayerBody GetPlayerBody() { return body; }
    public bool IsGrounded() { return attachedGround != null && !attachedGround.IsDestroyed; }
    public StickyRoundedRectangle getAttachedGround() { return IsGrounded() ? attachedGround : null; }

    public void UnGround(bool keepInputInRelativeMode = false, bool skipAnimation = false) { attachedGround = null; }

    /// <summary>Puts the body on the surface point it holds, standing along the normal.</summary>
    public void AlignToGround()
    {
        if (!IsGrounded()) return;
        Vec2 surface = attachedGround.PositionFromLocalPlayerPos(surfaceLocal, Fix.Zero);
        Vec2 normal = attachedGround.currentNormal(surface);
        body.up = normal;
        body.position = surface + normal * radius;
    }

    public void AddForce(Vec2 force) { body.externalVelocity += force * GameTime.FixedTimeStep; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Fix incrementTowards(Fix currentSpeedx, Fix targetSpeed, Fix acc, Fix fixedDeltaTime)
    {
        Fix step = acc * fixedDeltaTime;
        if (targetSpeed < currentSpeedx) return Fix.Max(targetSpeed, currentSpeedx - step);
        return Fix.Min(targetSpeed, currentSpeedx + step);
    }

    /// <summary>Grounded movement: input steers groundedSpeed, no input lets it keep the platform's
    /// slipperiness of itself, and the body is carried along the surface.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move(Vec2 inputVector, Fix simDeltaTime, bool moveAlongSurface) { Steer(inputVector, simDeltaTime, moveAlongSurface); }

    /// <summary>Movement while the throw ability runs: the same grounded steering, not through Move.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MachoMove(Vec2 inputVector, Fix simDeltaTime) { Steer(inputVector, simDeltaTime, true); }

    private void Steer(Vec2 inputVector, Fix simDeltaTime, bool moveAlongSurface)
    {
        if (!IsGrounded()) return;
        if (inputVector.x != Fix.Zero) groundedSpeed = incrementTowards(groundedSpeed, inputVector.x * Speed, accel, simDeltaTime);
        else groundedSpeed *= attachedGround.platformType == PlatformType.ice ? IcePlatformSlipperyness01 : PlatformSlipperyness01;
        if (moveAlongSurface) MoveAlongCurrentPlatFormSwapIfBlocked(groundedSpeed * simDeltaTime);
    }

    /// <summary>Moves the held surface point along the outline; past the top's end the player falls off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAlongCurrentPlatFormSwapIfBlocked(Fix distance)
    {
        Vec2 surface = attachedGround.PositionFromLocalPlayerPos(surfaceLocal, Fix.Zero);
        Vec2 normal = attachedGround.currentNormal(surface);
        Vec2 tangent = new Vec2(normal.y, -normal.x);
        Vec2 moved = attachedGround.DPhysicsShape().GetRoundedRect().GetClosestPoint(surface + tangent * distance);
        Vec2 next = attachedGround.currentNormal(moved);
        surfaceLocal = attachedGround.LocalPlayerPosFromPos(moved, Fix.Zero);
        body.up = next;
        body.position = moved + next * radius;
        if (next.y <= (Fix)0.1)
        {
            body.selfImposedVelocity = tangent * groundedSpeed;
            UnGround();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        if (!IsGrounded()) return;
        Vec2 normal = attachedGround.currentNormal(body);
        body.selfImposedVelocity = new Vec2(normal.y, -normal.x) * groundedSpeed + normal * jumpStrength;
        UnGround();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachToGround(StickyRoundedRectangle wall, Vec2 location)
    {
        attachedGround = wall;
        surfaceLocal = wall.LocalPlayerPosFromPos(location, Fix.Zero);
        groundedSpeed = Fix.Zero;
        body.selfImposedVelocity = body.externalVelocity = Vec2.zero;
        AlignToGround();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CollideWithGround(RaycastInformation hit, Vec2 landing)
    {
        StickyRoundedRectangle wall = hit.pp.fixTrans == null ? null : hit.pp.fixTrans.GetComponent<StickyRoundedRectangle>();
        if (wall != null) AttachToGround(wall, landing);
    }

    /// <summary>One step of the player: grounded movement, or a fall with air steering that lands
    /// on the first active rounded rect the body touches from above. In the throw ability the
    /// ground is walked with MachoMove.</summary>
    public void Step(Vec2 input, Fix dt, bool throwing)
    {
        if (IsGrounded() && !attachedGround.gameObject.activeInHierarchy) UnGround();
        if (IsGrounded()) { if (throwing) MachoMove(input, dt); else Move(input, dt, true); return; }
        Vec2 v = body.selfImposedVelocity;
        Fix target = input.x * Speed;
        v.x = input.x != Fix.Zero ? incrementTowards(v.x, target, airAccel, dt) : v.x;
        v.y -= gravity_accel * gravity_modifier * dt;
        body.selfImposedVelocity = v;
        body.externalVelocity *= (Fix)0.95;
        body.up = Vec2.up;
        body.position = body.position + body.Velocity * dt;
        DetPhysics world = DetPhysics.Get();
        for (int i = 0; i < world.roundedRects.Length; i++)
        {
            PhysicsParent pp = world.roundedRects.physicsParents[i];
            if (!DetPhysics.IsActive(pp) || pp.fixTrans == null) continue;
            StickyRoundedRectangle wall = pp.fixTrans.GetComponent<StickyRoundedRectangle>();
            if (wall == null) continue;
            RoundedRect rect = wall.DPhysicsShape().GetRoundedRect();
            if (rect.Distance(body.position) > radius) continue;
            Vec2 point = rect.GetClosestPoint(body.position), normal = rect.Normal(body.position);
            if (normal.y > (Fix)0.1 && Vec2.Dot(body.Velocity, normal) <= Fix.Zero)
            {
                CollideWithGround(new RaycastInformation { pp = pp, nearPos = point }, point);
                if (IsGrounded()) return;
            }
            body.position = point + normal * radius;
            Fix into = Vec2.Dot(body.selfImposedVelocity, normal);
            if (into < Fix.Zero) body.selfImposedVelocity -= normal * into;
        }
        if (body.position.y < SceneBounds.WaterHeight) GetComponent<PlayerCollision>().killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID, false, true, CauseOfDeath.Drowned);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdateSim() { }
}

public class SlimeController : MonoUpdatable, IPlayerIdHolder
{
    public enum State { normal, punching, hook, ability }
    public PlayerPhysics playerPhysics;
    private Vec2 inputVector;
    private Player player;
    public bool HasSpawned { get; private set; }
    public bool JumpRequested;

    internal void Spawn(Player owner, PlayerPhysics physics, Vec2 position)
    {
        player = owner; playerPhysics = physics; physics.Bind(this);
        GetComponent<PlayerBody>().position = position;
        HasSpawned = true;
        Updater.RegisterUpdatable(this);
    }
    public int GetPlayerId() { return player == null ? 0 : player.Id; }
    public SpriteRenderer GetPlayerSprite() { return GetComponent<SpriteRenderer>(); }
    public PlayerCollision GetActivePlayerCollision() { return GetComponent<PlayerCollision>(); }
    public State getCurrentState() { return State.normal; }

    /// <summary>Reads the player's input and steps its physics.</summary>
    public override void UpdateSim(Fix simDeltaTime)
    {
        inputVector = player.InputVector();
        if (JumpRequested) { JumpRequested = false; playerPhysics.Jump(); }
        playerPhysics.Step(inputVector, simDeltaTime, GetComponent<MachoThrow2>().Aiming);
        if (gameObject.activeInHierarchy) playerPhysics.LateUpdateSim();
    }
}

public class Invisibility : MonoUpdatable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetAlphaBasedOnPlayerInvisibiltyTime(Player player, SpriteRenderer spriteRen)
    {
        Color c = spriteRen.color; c.a = 1f; spriteRen.color = c;
    }
}
