// Stand-in for the game's platforms: a rounded rect players stick to, resizable, with a sprite.
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public enum PlatformType { slime, Ground, Wall, ice }

public class StickyRoundedRectangle : MonoUpdatable
{
    public PlatformType platformType = PlatformType.slime;
    private DPhysicsRoundedRect shape;
    private BoplBody body;
    private SpriteRenderer sprite;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        shape = GetComponent<DPhysicsRoundedRect>(); body = GetComponent<BoplBody>(); sprite = GetComponent<SpriteRenderer>();
        HierarchyNumber = GetInstanceID();
    }
    public DPhysicsRoundedRect DPhysicsShape() { return shape ?? (shape = GetComponent<DPhysicsRoundedRect>()); }
    public BoplBody GetGroundBody() { return body ?? (body = GetComponent<BoplBody>()); }
    public SpriteRenderer GetSpriteRenderer() { return sprite ?? (sprite = GetComponent<SpriteRenderer>()); }

    public Vec2 currentNormal(Vec2 point) { return DPhysicsShape().GetRoundedRect().Normal(point); }
    public Vec2 currentNormal(PlayerBody player) { return currentNormal(player.position); }

    /// <summary>The outline point nearest to pos, in the platform's own frame.</summary>
    public Vec2 LocalPlayerPosFromPos(Vec2 pos, Fix offset)
    {
        Vec2 point = DPhysicsShape().GetRoundedRect().GetClosestPoint(pos) - GetGroundBody().position;
        return new Vec2(Vec2.Dot(point, GetGroundBody().right), Vec2.Dot(point, GetGroundBody().up));
    }
    /// <summary>The world point of a local outline point, moved out along the normal by offset.</summary>
    public Vec2 PositionFromLocalPlayerPos(Vec2 local, Fix offset)
    {
        Vec2 point = GetGroundBody().position + GetGroundBody().right * local.x + GetGroundBody().up * local.y;
        return point + currentNormal(point) * offset;
    }
}

public class ResizablePlatform : MonoUpdatable
{
    private void Awake() { Updater.RegisterUpdatable(this); }

    /// <summary>Sets the core half height, half width and corner radius.</summary>
    public void ResizePlatform(Fix newHeight, Fix newWidth, Fix newRadius, bool updateSprite = true)
    {
        DPhysicsRoundedRect shape = GetComponent<DPhysicsRoundedRect>();
        shape.SetExtents(newWidth, newHeight, newRadius);
        shape.UpdatePhysicsPositions();
        SpriteRenderer sprite = GetComponent<SpriteRenderer>();
        if (updateSprite && sprite != null) sprite.size = new Vector2(2f * (float)(newWidth + newRadius), 2f * (float)(newHeight + newRadius));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime) { }
}

public class AnimateVelocity : MonoUpdatable { public Vec2 HomePosition; }
public class GrowOnStart : MonoUpdatable { }
