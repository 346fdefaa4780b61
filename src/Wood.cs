/*
 * Makes map platforms breakable like wood, with all geometry in the game's fixed-point math. Each
 * WoodPlatform registers itself in a shared static list and queues up to eight damage circles, fed
 * by its own collisions and by the static Area call. Damage is applied only when FlushPending
 * runs. That pass lays a WoodGrid of cells over the board, removes the cells each damage circle
 * touches, and spawns one fragment platform per rectangle of surviving cells. It then destroys the
 * original. A fragment is itself a WoodPlatform, so it can break again later.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using BoplFixedMath;
using UnityEngine;

namespace BelteVo
{
    public sealed class WoodGrid
    {
        /// <summary>
        /// Cells are stored row-major at index y * Columns + x.
        /// </summary>
        readonly bool[] alive;
        public readonly int Columns;
        public readonly int Rows;
        public readonly Fix Width;
        public readonly Fix Height;
        /// <summary>
        /// Count is lowered only when a live cell dies, so comparing it before and after a cut
        /// shows whether anything changed.
        /// </summary>
        public int Count { get; private set; }
        public Fix CellWidth { get { return Width / (Fix)Columns; } }
        public Fix CellHeight { get { return Height / (Fix)Rows; } }
        public WoodGrid(int columns, int rows, Fix width, Fix height)
        {
            if (columns < 1 || rows < 1 || width <= Fix.Zero || height <= Fix.Zero) throw new ArgumentException("Invalid wood grid");
            Columns = columns; Rows = rows; Width = width; Height = height;
            alive = new bool[columns * rows]; Count = alive.Length;
            for (int i = 0; i < alive.Length; i++) alive[i] = true;
        }
        public bool Alive(int x, int y) { return alive[y * Columns + x]; }
        /// <summary>
        /// Kills every cell whose center lies outside a circle of the given radius around the
        /// grid's center.
        /// </summary>
        public void ClipToCircle(Fix radius) { for (int y = 0; y < Rows; y++) for (int x = 0; x < Columns; x++) { var c = Center(x, y); if (Alive(x, y) && Vec2.SqrMagnitude(c) > radius * radius) { alive[y * Columns + x] = false; Count--; } } }
        public void ClipRounded(Fix radius)
        {
            // The radius is clamped to half the shorter side, so the corner arcs cannot overlap.
            radius = Fix.Clamp(radius, Fix.Zero, Fix.Min(Width, Height) / (Fix)2);
            for (int y = 0; y < Rows; y++) for (int x = 0; x < Columns; x++)
            {
                var c = Center(x, y);
                // qx and qy are positive only in a corner zone of size radius. A corner cell dies
                // when its center lies outside the quarter circle. With width 4 and radius 1, a
                // center at x = 1.8 gives qx = 0.8.
                var qx = Fix.Max(Fix.Zero, Fix.Abs(c.x) - Width / (Fix)2 + radius);
                var qy = Fix.Max(Fix.Zero, Fix.Abs(c.y) - Height / (Fix)2 + radius);
                if (Alive(x, y) && qx * qx + qy * qy > radius * radius) { alive[y * Columns + x] = false; Count--; }
            }
        }
        public struct Region { public int X, Y, Width, Height; }
        // Rectangles covering the surviving cells.
        public List<Region> Regions()
        {
            var done = new bool[alive.Length]; var regions = new List<Region>();
            for (int y = 0; y < Rows; y++) for (int x = 0; x < Columns; x++)
            {
                if (!Alive(x, y) || done[y * Columns + x]) continue; int w = 1, h = 1;
                while (x + w < Columns && Alive(x + w, y) && !done[y * Columns + x + w]) w++;
                while (y + h < Rows) { bool ok = true; for (int i = x; i < x + w; i++) ok &= Alive(i, y + h) && !done[(y + h) * Columns + i]; if (!ok) break; h++; }
                for (int yy = y; yy < y + h; yy++) for (int xx = x; xx < x + w; xx++) done[yy * Columns + xx] = true;
                regions.Add(new Region { X = x, Y = y, Width = w, Height = h });
            }
            return regions;
        }
        /// <summary>
        /// The grid is centered on the origin, and cell (0,0) has the lowest x and y. With width 4
        /// and 2 columns, the centers are at x = -1 and x = 1.
        /// </summary>
        public Vec2 Center(int x, int y) { return new Vec2(-Width / (Fix)2 + CellWidth * ((Fix)x + (Fix)0.5), -Height / (Fix)2 + CellHeight * ((Fix)y + (Fix)0.5)); }
        /// <summary>
        /// The test measures distance to the nearest edge of the cell, not to its center, so any
        /// cell the circle touches dies. A radius of 0 removes only the cells containing the point.
        /// The return value is the number of cells removed.
        /// </summary>
        public int Cut(Vec2 localPoint, Fix radius)
        {
            radius = Fix.Max(Fix.Zero, radius);
            int changed = 0;
            for (int y = 0; y < Rows; y++) for (int x = 0; x < Columns; x++)
            {
                if (!Alive(x, y)) continue;
                var c = Center(x, y);
                var dx = Fix.Max(Fix.Zero, Fix.Abs(localPoint.x - c.x) - CellWidth / (Fix)2);
                var dy = Fix.Max(Fix.Zero, Fix.Abs(localPoint.y - c.y) - CellHeight / (Fix)2);
                if (dx * dx + dy * dy > radius * radius) continue;
                alive[y * Columns + x] = false; Count--; changed++;
            }
            return changed;
        }
    }

    public sealed class WoodPlatform : MonoUpdatable, ICollisionCallback
    {
        struct Damage { public Vec2 Point; public Fix Radius; }
        /// <summary>
        /// Shared by all instances. Area and FlushPending iterate it, Initialize adds to it, and
        /// OnDestroy and FlushPending remove from it.
        /// </summary>
        static readonly List<WoodPlatform> active = new List<WoodPlatform>();
        /// <summary>
        /// Hits every live registered board that a damage circle overlaps. The point is projected
        /// onto the body's right and up axes. The distance is then measured to the board's extents
        /// grown by its corner radius.
        /// </summary>
        public static void Area(Vec2 point, Fix radius)
        {
            foreach (var wood in active)
            {
                if (wood == null || !wood.registered || wood.dead || wood.IsDestroyed || wood.platform == null || wood.platform.IsDestroyed) continue;
                var body = wood.platform.GetGroundBody(); var local = point - body.position;
                var ext = wood.shape.CalcExtents();
                var dx = Fix.Max(Fix.Zero, Fix.Abs(Vec2.Dot(local, body.right)) - ext.x - wood.shape.radius);
                var dy = Fix.Max(Fix.Zero, Fix.Abs(Vec2.Dot(local, body.up)) - ext.y - wood.shape.radius);
                if (dx * dx + dy * dy <= radius * radius) wood.Hit(point, radius);
            }
        }

        /// <summary>
        /// Capped at eight entries by Hit, and cleared by FlushPending after each pass.
        /// </summary>
        readonly List<Damage> pending = new List<Damage>();
        StickyRoundedRectangle platform; DPhysicsRoundedRect shape;
        [SerializeField] Sprite visual;
        [SerializeField] bool isFragment;
        bool registered, dead, errorLogged;
        /// <summary>
        /// The start value of -100 makes the first tesla contact always pass the 0.25-second
        /// throttle in OnCollide.
        /// </summary>
        Fix lastTesla = (Fix)(-100), density;
        public Fix Density { get { return density; } }
        /// <summary>
        /// Only a positive density replaces the current value. The platform is made lightweight
        /// either way.
        /// </summary>
        public void InheritDensity(Fix value) { if (value > Fix.Zero) density = value; PlatformPhysics.Lightweight(platform); }
        public bool Initialized { get { return registered; } }
        public StickyRoundedRectangle Platform { get { return platform; } }
        public Sprite Visual { get { return visual; } }
        public bool IsFragment { get { return isFragment; } }
        void Awake() { Updater.RegisterUpdatable(this); }
        /// <summary>
        /// Safe to call repeatedly, because it exits once registered. If a required component is
        /// missing, it returns without registering, and UpdateSim retries on the next tick. For the
        /// sprite, an explicit piece wins over the serialized visual, which wins over the model's
        /// sprite. Once set, the fragment flag is never cleared.
        /// </summary>
        public void Initialize(Sprite piece = null, bool fragment = false)
        {
            if (registered) return;
            platform = GetComponent<StickyRoundedRectangle>(); shape = GetComponent<DPhysicsRoundedRect>();
            if (platform == null || shape == null) return;
            var modelSprite = MelvolinSprites.Get(GetComponent<MelvolinSurface>().ModelName);
            visual = piece ?? visual ?? modelSprite;
            isFragment = isFragment || fragment;
            if (WoodRules.Solid(GetComponent<MelvolinSurface>().ModelName)) {
                var ext = shape.CalcExtents(); Fix w = (ext.x + shape.radius) * (Fix)2, h = (ext.y + shape.radius) * (Fix)2; density = WoodRules.Density(w, h);
                if (GetComponent<MaterialBall>() != null && platform.GetGroundBody().InverseMass > Fix.Zero) density = Fix.One / platform.GetGroundBody().InverseMass / WoodRules.Area(w, h);
            }
            // Registration comes last, so a board joins the active list only with its platform and
            // shape set.
            HierarchyNumber = platform.HierarchyNumber; shape.RegisterCollisionCallback(this); registered = true; active.Add(this); PlatformPhysics.Lightweight(platform);
            var growth = GetComponent<GrowOnStart>(); if (growth != null) Updater.DestroyFix(growth);
        }
        /// <summary>
        /// errorLogged limits error logging to one message per instance.
        /// </summary>
        public override void Init() { try { Initialize(); } catch (Exception e) { if (!errorLogged && MelvolinPlugin.Log != null) MelvolinPlugin.Log.LogError("MELVOLIN madeira init: " + e); errorLogged = true; } }
        public override bool IsEnabled() { return base.IsEnabled() && !dead; }
        /// <summary>
        /// Surface options can make a board indestructible. The damage multiplier scales the radius
        /// by its square root, so the cut area grows in proportion to it: a multiplier of 4 doubles
        /// the radius. The radius never goes below 0.25, and hits beyond the eighth pending one, or
        /// on a dead board, are dropped.
        /// </summary>
        public void Hit(Vec2 point, Fix radius)
        {
            var options = SurfaceTuning.Get(platform);
            if (options != null && !options.Destructible) return;
            if (options != null) radius *= Fix.Sqrt((Fix)options.DamageMultiplier);
            if (!dead && pending.Count < 8) pending.Add(new Damage { Point = point, Radius = Fix.Max((Fix)0.25, radius) });
        }
        public static void FlushPending()
        {
            // While the game is paused or time is stopped, queued damage is kept until play
            // resumes.
            if (GameSessionHandler.GameIsPaused || GameTime.IsTimeStopped()) return;
            // The count is taken before the loop, so entries appended during this pass are not
            // visited until the next one.
            int count = active.Count;
            for (int i = 0; i < count; i++)
            {
                var wood = active[i];
                if (wood == null || wood.dead || wood.IsDestroyed || wood.pending.Count == 0) continue;
                try { wood.Fracture(); }
                catch (Exception e) { if (!wood.errorLogged && MelvolinPlugin.Log != null) MelvolinPlugin.Log.LogError("MELVOLIN quebra de madeira: " + e); wood.errorLogged = true; }
                finally { wood.pending.Clear(); }
            }
            // Fractured boards are already marked dead by Remove, so this drops them along with
            // destroyed ones.
            active.RemoveAll(wood => wood == null || wood.dead || wood.IsDestroyed);
        }
        /// <summary>
        /// Boulders, passive platforms, normal players and hooks never damage wood. Arrows cut 0.35
        /// at the contact point. Explosions cut 0.7 of their radius, centered on the explosion.
        /// Tesla sparks and lightning cut 0.25, at most once every 0.25 seconds. Spikes cut 0.6.
        /// </summary>
        public void OnCollide(CollisionInformation collision)
        {
            if (dead || collision.colliderPP.fixTrans == null) return;
            var other = collision.colliderPP.fixTrans.gameObject;
            if (other.GetComponent<Boulder>() != null) return;
            if (SurfaceAttacks.PassivePlatform(other) || SurfaceAttacks.NormalPlayer(other) || SurfaceAttacks.Hook(other)) return;
            if (other.GetComponent<Arrow>() != null) Hit(collision.contactPoint, (Fix)0.35);
            else if (other.GetComponent<Explosion>() != null) Hit(collision.colliderPP.fixTrans.position, TerrainHooks.ExplosionRadius(other.GetComponent<Explosion>()) * (Fix)0.7);
            else if (other.GetComponent<SimpleSparkNode>() != null || other.GetComponent<StretchableLightning>() != null)
            {
                if (Updater.SimTimeSinceLevelLoaded - lastTesla >= (Fix)0.25) { lastTesla = Updater.SimTimeSinceLevelLoaded; Hit(collision.contactPoint, (Fix)0.25); }
            }
            else if (other.GetComponent<SpikeAttack>() != null) Hit(collision.contactPoint, (Fix)0.6);
        }
        public override void UpdateSim(Fix dt)
        {
            if (GameSessionHandler.GameIsPaused || GameTime.IsTimeStopped() || GameSessionHandler.HasGameEnded()) return;
            try
            {
                if (!registered) Initialize();
                if (!registered || dead) return;
                // Fragments are brought to rest once they are nearly still. Speeds below 0.05,
                // whose square is 0.0025, and spins below 0.03 are zeroed.
                if (isFragment) {
                    var body = platform.GetGroundBody();
                    if (Vec2.SqrMagnitude(body.velocity) < (Fix)0.0025) body.velocity = Vec2.zero;
                    if (Fix.Abs(body.angularVelocity) < (Fix)0.03) body.angularVelocity = Fix.Zero;
                }
            }
            catch (Exception e) { if (!errorLogged && MelvolinPlugin.Log != null) MelvolinPlugin.Log.LogError("MELVOLIN madeira: " + e); errorLogged = true; pending.Clear(); }
        }
        /// <summary>
        /// Cells are about 0.45 units wide, capped at 24 columns by 16 rows. A board 3 units wide
        /// gets ceil(3 / 0.45) = 7 columns. Width and height include the rounded corner radius on
        /// both sides.
        /// </summary>
        void Fracture()
        {
            Vec2 ext = shape.CalcExtents(); Fix width = (ext.x + shape.radius) * (Fix)2, height = (ext.y + shape.radius) * (Fix)2;
            var surface = GetComponent<MelvolinSurface>();
            int cols = Math.Max(1, Math.Min(24, (int)Math.Ceiling((double)width / 0.45))), rows = Math.Max(1, Math.Min(16, (int)Math.Ceiling((double)height / 0.45)));
            var grid = new WoodGrid(cols, rows, width, height);
            if (!isFragment && (GetComponent<MaterialBall>() != null || WoodRules.Solid(surface.ModelName))) grid.ClipRounded(shape.radius);
            int cellsBefore = grid.Count; var body = platform.GetGroundBody();
            var position = body.position; var right = body.right; var up = body.up;
            // Each damage point is converted into the board's local frame using its right and up
            // axes, because the grid is axis-aligned to the board.
            foreach (var d in pending) { var q = d.Point - position; grid.Cut(new Vec2(Vec2.Dot(q, right), Vec2.Dot(q, up)), d.Radius); }
            // If no cell was removed, the board stays whole, and FlushPending still discards the
            // damage.
            if (grid.Count == cellsBefore) return;
            foreach (var r in grid.Regions())
            {
                // A region's center is its first cell's center plus half of its extra cells. A
                // region 3 cells wide is shifted by one CellWidth.
                var center = grid.Center(r.X, r.Y) + new Vec2(grid.CellWidth * (Fix)(r.Width - 1) / (Fix)2, grid.CellHeight * (Fix)(r.Height - 1) / (Fix)2);
                var worldCenter = position + right * center.x + up * center.y;
                var piece = MelvolinSprites.WoodRegion(visual, r.X, r.Y, r.Width, r.Height, grid.Columns, grid.Rows);
                var fragmentPlatform = MelvolinMapPatch.Spawn(surface.ModelName, worldCenter, body.rotation, piece, true, grid.CellWidth * (Fix)r.Width, grid.CellHeight * (Fix)r.Height);
                fragmentPlatform.GetComponent<MelvolinSurface>().Options = surface.Options;
                // A fragment inherits the original surface's density.
                if (density > Fix.Zero) fragmentPlatform.GetComponent<WoodPlatform>().InheritDensity(density);
                var source = GetComponent<MapBodyOverride>();
                if (source != null)
                {
                    var copied = fragmentPlatform.gameObject.AddComponent<MapBodyOverride>();
                    copied.OverrideGravity = source.OverrideGravity; copied.Gravity = source.Gravity; copied.MassFactor = source.MassFactor;
                    PlatformPhysics.Lightweight(fragmentPlatform);
                }
                // Keep the capped momentum and push each piece away from nearby hits.
                var push = Vec2.zero;
                foreach (var d in pending)
                {
                    var away = worldCenter - d.Point; var len = Vec2.Magnitude(away);
                    // Every hit within 12 units pushes the piece away by 0.2. When a hit coincides
                    // with the piece's center, the push goes straight up.
                    if (len < (Fix)12) push += (len > (Fix)0.001 ? away / len : Vec2.up) * (Fix)0.2;
                }
                // The combined push is capped at 0.5 and the inherited speed at 1.2, which keeps
                // fragments from flying off fast.
                var pushLength = Vec2.Magnitude(push); if (pushLength > (Fix)0.5) push = push / pushLength * (Fix)0.5;
                var velocity = body.velocity; var speed = Vec2.Magnitude(velocity);
                if (speed > (Fix)1.2) velocity = velocity / speed * (Fix)1.2;
                fragmentPlatform.GetGroundBody().velocity = velocity + push;
                // Pieces get 20% of the original spin, plus a tilt that grows with distance from
                // the middle column. With 7 columns, column 0 gets (0 - 3) × 0.006 = -0.018. The
                // result is clamped to ±0.18.
                fragmentPlatform.GetGroundBody().angularVelocity = Fix.Clamp(body.angularVelocity * (Fix)0.2 + (Fix)(r.X - grid.Columns / 2) * (Fix)0.006, (Fix)(-0.18), (Fix)0.18);
            }
            // The original is removed only after every fragment has been spawned.
            Remove();
        }
        void Remove()
        {
            // The dead flag makes removal run at most once and stops further hits and updates.
            if (dead) return; dead = true;
            shape.enabled = false; PlatformPhysics.Drop(platform);
            // A failure in the splinter effect is logged but still lets the object be destroyed.
            try { SurfaceEffects.Wood(transform.position, platform.GetSpriteRenderer()); }
            catch (Exception e) { if (MelvolinPlugin.Log != null) MelvolinPlugin.Log.LogError("MELVOLIN lascas: " + e); }
            Updater.DestroyFix(gameObject);
        }
        void OnDestroy()
        {
            IsDestroyed = true; active.Remove(this);
            // The callback is unregistered only if Initialize registered it.
            if (registered && shape != null) shape.UnRegisterCollisionCallback(this);
        }
    }
}
