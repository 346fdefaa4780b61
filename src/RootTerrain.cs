/*
 * Turns a platform into terrain that can be broken, backed by a grid of cells. Hits are only
 * queued as they arrive. Once per step, the static FlushPending moves each ready instance and
 * applies its queued damage to the grid. It then swaps the single collider for one platform per
 * grid region, repaints a private copy of the art and hides plants that lost their ground. The
 * static active list is shared by area damage and flushing. Initialize must succeed before
 * anything else acts, because Ready gates nearly every entry point.
 */
using BepInEx.Logging;
using BoplFixedMath;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelteVo
{
    public sealed class RootTerrain : MonoUpdatable, ICollisionCallback
    {
        private StickyRoundedRectangle platform;
        private DPhysicsRoundedRect shape;
        private RootArt.Art art;
        private RootTerrainGrid grid;
        private Texture2D texture;
        private Sprite sprite;
        /// <summary>
        /// Unmodified source pixels that each Paint starts from, so damage never builds up on
        /// already tinted colours.
        /// </summary>
        private Color32[] original;
        private Color32[] pixels;
        /// <summary>
        /// Maps each texture x to a grid column; pixels outside art.Body map below zero or to
        /// Columns and above.
        /// </summary>
        private int[] imageColumns;
        private int[] imageRows;
        private SpriteRenderer image;
        private bool initialized;
        /// <summary>
        /// Set on the first rebuild, once the original collider has been replaced by region parts.
        /// </summary>
        private bool cut;
        /// <summary>
        /// Set when the grid empties or a black hole absorbs the terrain; it makes Ready false for
        /// good.
        /// </summary>
        private bool dead;
        /// <summary>
        /// Limits error logging to one message per instance.
        /// </summary>
        private bool logged;
        private Fix width;
        private Fix height;
        /// <summary>
        /// Holds at most one hole, consumed by the next ProcessPending.
        /// </summary>
        private BlackHole pendingBlackHole;

        /// <summary>
        /// Local-space hits waiting for the next flush; Hit caps the list at 128 entries.
        /// </summary>
        private readonly List<HitData> pending = new List<HitData>();
        /// <summary>
        /// Last sim time each attack/source key hit, used to drop repeats within the same tick.
        /// </summary>
        private readonly Dictionary<long, Fix> sources = new Dictionary<long, Fix>();
        /// <summary>
        /// Spawned collider platforms keyed by grid region key.
        /// </summary>
        private readonly Dictionary<string, StickyRoundedRectangle> parts = new Dictionary<string, StickyRoundedRectangle>();
        private readonly List<Cover> covers = new List<Cover>();
        private readonly RootMotion motion = new RootMotion();

        /// <summary>
        /// Initialized instances; Area drops entries that are no longer ready, and OnDestroy
        /// removes its own.
        /// </summary>
        private static readonly List<RootTerrain> active = new List<RootTerrain>();

        public RootTerrainGrid Grid
        {
            get { return grid; }
        }

        public bool Ready
        {
            get
            {
                return initialized && !dead && !IsDestroyed
                    && platform != null && !platform.IsDestroyed
                    && shape != null && !shape.IsDestroyed;
            }
        }

        /// <summary>
        /// Registers with the updater so Init and UpdateSim are driven by the fixed-step loop.
        /// </summary>
        private void Awake()
        {
            Updater.RegisterUpdatable(this);
        }

        public override void Init()
        {
            if (!initialized) Initialize();
        }

        /// <summary>
        /// Returns without setting initialized when a required component is missing, so a later
        /// Init can retry.
        /// </summary>
        public void Initialize()
        {
            if (initialized) return;
            platform = GetComponent<StickyRoundedRectangle>();
            shape = GetComponent<DPhysicsRoundedRect>();
            MelvolinSurface surface = GetComponent<MelvolinSurface>();
            if (platform == null || shape == null || surface == null) return;

            HierarchyNumber = platform.HierarchyNumber;
            art = RootArt.Get(surface.ModelName);
            Vec2 extents = shape.CalcExtents();
            // Width includes the rounded corner on both sides, e.g. extents.x 2 and radius 0.5
            // give 5.
            width = (extents.x + shape.radius) * (Fix)2L;
            height = (extents.y + shape.radius) * (Fix)2L;
            // About one cell per 0.2 units, clamped to 8..64 columns and 8..48 rows; a width of 5
            // gives 25 columns, a height of 1 gives 5 rows, raised to 8.
            int columns = Math.Max(8, Math.Min(64, (int)Math.Ceiling((double)width / 0.2)));
            int rows = Math.Max(8, Math.Min(48, (int)Math.Ceiling((double)height / 0.2)));
            grid = new RootTerrainGrid(columns, rows, width, height, shape.radius);

            original = art.Sprite.texture.GetPixels32();
            pixels = (Color32[])original.Clone();
            imageColumns = new int[art.Sprite.texture.width];
            imageRows = new int[art.Sprite.texture.height];
            for (int x = 0; x < imageColumns.Length; x++)
                imageColumns[x] = (int)Math.Floor((double)((x - art.Body.x) / art.Body.width * columns));
            for (int y = 0; y < imageRows.Length; y++)
                imageRows[y] = (int)Math.Floor((double)((y - art.Body.y) / art.Body.height * rows));

            // A fresh texture is edited instead of the art's shared one, so other users of that
            // sprite stay intact.
            texture = new Texture2D(art.Sprite.texture.width, art.Sprite.texture.height, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            // 100 pixels per unit with a centred pivot; Synchronize relies on both when it scales
            // and offsets the image.
            sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);

            GameObject imageObject = new GameObject("_RootTerrainImage");
            imageObject.transform.SetParent(transform, false);
            image = imageObject.AddComponent<SpriteRenderer>();
            image.sprite = sprite;
            image.sharedMaterial = SurfaceSkin.Material;

            // Vegetation and Synchronize need grid, width and art, so they run last.
            shape.RegisterCollisionCallback(this);
            initialized = true;
            active.Add(this);
            PlatformPhysics.Kinematic(platform);
            GrowOnStart grow = GetComponent<GrowOnStart>();
            if (grow != null) Updater.DestroyFix(grow);
            CreateVegetation();
            Synchronize();
        }

        /// <summary>
        /// Resolves either the terrain itself or one of its region parts back to the owning
        /// terrain.
        /// </summary>
        public static RootTerrain From(StickyRoundedRectangle target)
        {
            if (target == null || target.IsDestroyed) return null;
            RootTerrain terrain = target.GetComponent<RootTerrain>();
            if (terrain != null) return terrain;
            RootTerrainPart part = target.GetComponent<RootTerrainPart>();
            return part != null ? part.Owner : null;
        }

        /// <summary>
        /// Projects the offset onto the body's right and up axes, giving coordinates relative to
        /// the rotated body; World maps back.
        /// </summary>
        public Vec2 Local(Vec2 p)
        {
            BoplBody body = platform.GetGroundBody();
            Vec2 offset = p - body.position;
            return new Vec2(Vec2.Dot(offset, body.right), Vec2.Dot(offset, body.up));
        }

        private Vec2 World(Vec2 p)
        {
            BoplBody body = platform.GetGroundBody();
            return RootMotion.Point(body.position, body.rotation, p);
        }

        public void Drive(Vec2 force, Fix dt)
        {
            if (Ready) motion.Drive(force, dt);
        }

        /// <summary>
        /// The second argument grows with area, e.g. 5 by 1 gives 10 + 0.25 = 10.25, so larger
        /// terrain moves less per impulse.
        /// </summary>
        public void PushWind(Vec2 impulse)
        {
            if (Ready && !GameSessionHandler.GameIsPaused && !GameTime.IsTimeStopped())
                motion.PushWind(impulse, (Fix)10L + width * height * (Fix)0.05);
        }

        /// <summary>
        /// The first valid hole wins; later calls are ignored until ProcessPending consumes it.
        /// </summary>
        public void QueueBlackHole(BlackHole hole)
        {
            if (Ready && hole != null && !hole.IsDestroyed && hole.GetMass() > Fix.Zero
                && pendingBlackHole == null && !GameSessionHandler.GameIsPaused && !GameTime.IsTimeStopped())
                pendingBlackHole = hole;
        }

        public void Hit(Vec2 worldPoint, Fix radius, TerrainAttack attack, int source, Fix dt)
        {
            MelvolinMapData.SurfaceOptions options = SurfaceTuning.Get(platform);
            if (options != null && !options.Destructible) return;
            if (!Ready || GameTime.IsTimeStopped() || pending.Count >= 128 || dt <= Fix.Zero) return;

            Fix now = Updater.SimTimeSinceLevelLoaded;
            // Attack goes in the upper 32 bits; casting source to uint keeps a negative id from
            // sign-extending over the attack bits.
            long key = (long)(int)attack << 32 | (uint)source;
            Fix last;
            // A second hit from the same attack and source in the same tick is ignored.
            if (sources.TryGetValue(key, out last) && last == now) return;
            // Once over 512 entries, only keys older than one second are pruned, so the map can
            // stay above 512.
            if (sources.Count > 512)
            {
                List<long> stale = new List<long>();
                foreach (KeyValuePair<long, Fix> entry in sources)
                {
                    if (entry.Value < now - (Fix)1L) stale.Add(entry.Key);
                }
                foreach (long staleKey in stale) sources.Remove(staleKey);
            }
            sources[key] = now;
            pending.Add(new HitData
            {
                Point = Local(worldPoint),
                Radius = Fix.Max((Fix)0.12, TerrainDamage.Radius(attack, radius)),
                Amount = TerrainDamage.Strength(attack, dt) * (Fix)(options == null ? 1d : options.DamageMultiplier)
            });
        }

        /// <summary>
        /// Iterates backwards so RemoveAt of stale instances does not skip entries.
        /// </summary>
        public static void Area(Vec2 point, Fix radius, TerrainAttack attack, int source, Fix dt)
        {
            for (int i = active.Count - 1; i >= 0; i--)
            {
                RootTerrain terrain = active[i];
                if (terrain == null || !terrain.Ready)
                {
                    active.RemoveAt(i);
                    continue;
                }
                try
                {
                    Vec2 local = terrain.Local(point);
                    // dx and dy are the distances beyond the half extents, zero inside the box.
                    // With width 4, local x 3 and radius 1.5, dx is 1 and 1 <= 2.25, so it hits.
                    Fix dx = Fix.Max(Fix.Zero, Fix.Abs(local.x) - terrain.width / (Fix)2L);
                    Fix dy = Fix.Max(Fix.Zero, Fix.Abs(local.y) - terrain.height / (Fix)2L);
                    if (dx * dx + dy * dy <= radius * radius)
                        terrain.Hit(point, radius, attack, source, dt);
                }
                catch (Exception ex)
                {
                    // Errors are logged once per terrain, and the loop keeps going for the others.
                    if (!terrain.logged && MelvolinPlugin.Log != null)
                        MelvolinPlugin.Log.LogError("MELVOLIN area de destruicao: " + ex);
                    terrain.logged = true;
                }
            }
        }

        public void OnCollide(CollisionInformation collision)
        {
            Collision(collision);
        }

        /// <summary>
        /// Lightning or spark objects deal Tesla damage at radius 0.38 and explosions deal damage
        /// at radius 2.8. One object can trigger both, and their keys differ by attack.
        /// </summary>
        internal void Collision(CollisionInformation collision)
        {
            if (!Ready || collision.colliderPP.fixTrans == null) return;
            GameObject other = collision.colliderPP.fixTrans.gameObject;
            int id = other.GetInstanceID();
            if (other.GetComponent<StretchableLightning>() != null || other.GetComponent<SimpleSparkNode>() != null)
                Hit(collision.contactPoint, (Fix)0.38, TerrainAttack.Tesla, id, GameTime.FixedTimeStep);
            Explosion explosion = other.GetComponent<Explosion>();
            if (explosion != null)
                Hit(collision.contactPoint, (Fix)2.8, TerrainHooks.ExplosionAttack(explosion), id, GameTime.FixedTimeStep);
        }

        /// <summary>
        /// Reasserts kinematic state every sim step so physics does not take over the platform.
        /// </summary>
        public override void UpdateSim(Fix dt)
        {
            if (!Ready) return;
            PlatformPhysics.Kinematic(platform);
        }

        /// <summary>
        /// While paused or time-stopped nothing is flushed, so hits keep accumulating up to the 128
        /// cap.
        /// </summary>
        public static void FlushPending()
        {
            if (GameSessionHandler.GameIsPaused || GameTime.IsTimeStopped()) return;
            for (int i = active.Count - 1; i >= 0; i--)
            {
                if (active[i] != null && active[i].Ready) active[i].ProcessPending();
            }
        }

        /// <summary>
        /// Per-step order: black hole first, then motion and pose, size and parts, and only then
        /// damage, so parts match the body before they are rebuilt.
        /// </summary>
        private void ProcessPending()
        {
            try
            {
                if (!initialized) Initialize();
                if (!Ready) return;
                if (AbsorbPendingBlackHole()) return;

                PlatformPhysics.Kinematic(platform);
                platform.GetGroundBody().position += motion.Step(GameTime.FixedTimeStep * GameTime.PlayerTimeScale);
                PlatformPhysics.SynchronizePose(platform);
                RefreshDimensions();
                FollowParts();
                if (pending.Count == 0) return;

                int removed = 0;
                foreach (HitData hit in pending)
                    removed += grid.Damage(hit.Point, hit.Radius, hit.Amount);
                // The first hit's point is captured before the list is cleared; it only places the
                // debris effect.
                Vec2 impact = World(pending[0].Point);
                pending.Clear();
                if (removed == 0) return;

                RebuildCollision();
                Paint();
                UpdateVegetation();
                // Debris spawns only when more than 8 cells were removed in one flush.
                if (removed > 8)
                    SurfaceEffects.TerrainDebris(new Vector3((float)impact.x, (float)impact.y, transform.position.z), image, removed);
                // Once dead, Ready is false, so flushes skip this instance and Area drops it from
                // active.
                if (grid.Count == 0)
                {
                    dead = true;
                    image.enabled = false;
                }
            }
            catch (Exception ex)
            {
                // Clearing here keeps a hit that throws from being retried on every later step.
                pending.Clear();
                if (!logged && MelvolinPlugin.Log != null)
                    MelvolinPlugin.Log.LogError("MELVOLIN terreno de raizes: " + ex);
                logged = true;
            }
        }

        /// <summary>
        /// Clears the field before validating, so an invalid hole is discarded and normal
        /// processing continues with a false result.
        /// </summary>
        private bool AbsorbPendingBlackHole()
        {
            BlackHole hole = pendingBlackHole;
            pendingBlackHole = null;
            if (hole == null || hole.IsDestroyed || hole.GetMass() <= Fix.Zero) return false;

            // Mass is computed from the remaining cell count against the total cell count.
            Fix mass = RootBlackHolePolicy.InverseEdibleMass(width, height, grid.Count, grid.Columns * grid.Rows);
            dead = true;
            pending.Clear();
            image.enabled = false;
            foreach (Cover cover in covers)
            {
                cover.Alive = false;
                if (cover.Renderer != null) cover.Renderer.enabled = false;
            }
            PlatformPhysics.Drop(platform);
            shape.enabled = false;
            foreach (StickyRoundedRectangle part in parts.Values)
            {
                if (part != null && !part.IsDestroyed)
                {
                    PlatformPhysics.Drop(part);
                    part.DPhysicsShape().enabled = false;
                    Updater.DestroyFix(part.gameObject);
                }
            }
            parts.Clear();
            try
            {
                // The finally block destroys the platform object even if Grow throws.
                hole.Grow(mass, Fix.Zero);
            }
            finally
            {
                Updater.DestroyFix(platform.gameObject);
            }
            return true;
        }

        /// <summary>
        /// Each region is a rectangle of live cells that gets one platform; regions missing from
        /// the new set lose their platform.
        /// </summary>
        private void RebuildCollision()
        {
            HashSet<string> alive = new HashSet<string>();
            foreach (RootTerrainGrid.Region region in grid.Regions())
            {
                string key = region.Key;
                alive.Add(key);
                // Centre of the region's first cell plus half the extra cells, e.g. 3 cells of
                // width 0.2 shift by 0.2 and span 0.6.
                Vec2 center = grid.Center(region.X, region.Y)
                    + new Vec2(grid.CellWidth * (Fix)(long)(region.Width - 1) / (Fix)2L,
                               grid.CellHeight * (Fix)(long)(region.Height - 1) / (Fix)2L);
                Vec2 worldCenter = World(center);
                Fix regionWidth = grid.CellWidth * (Fix)(long)region.Width;
                Fix regionHeight = grid.CellHeight * (Fix)(long)region.Height;
                // The corner radius is at most 0.005 and at most an eighth of the shorter side; it
                // is subtracted from the half extents so the outer size matches the region.
                Fix corner = Fix.Min((Fix)0.005, Fix.Min(regionWidth, regionHeight) / (Fix)8L);

                StickyRoundedRectangle existing;
                if (parts.TryGetValue(key, out existing) && existing != null && !existing.IsDestroyed)
                {
                    RootTerrainPart part = existing.GetComponent<RootTerrainPart>();
                    if (part != null) part.SetCenter(center);
                    existing.GetGroundBody().position = worldCenter;
                    existing.GetGroundBody().rotation = platform.GetGroundBody().rotation;
                    existing.GetComponent<ResizablePlatform>().ResizePlatform(regionHeight / (Fix)2L - corner, regionWidth / (Fix)2L - corner, corner, true);
                    PlatformPhysics.Kinematic(existing);
                    PlatformPhysics.SynchronizePose(existing);
                }
                else
                {
                    GameObject spawned = PlatformApi.PlatformApi.SpawnPlatform(
                        worldCenter.x, worldCenter.y,
                        regionWidth / (Fix)2L - corner, regionHeight / (Fix)2L - corner, corner,
                        platform.GetGroundBody().rotation, 0.05,
                        new Vector4[] { new Vector4(1f, 1f, 1f, 1f) },
                        default(PlatformType), false, art.Sprite,
                        default(PlatformApi.PlatformApi.PathType), 1d, null, 1d, 100d, 100d, null, 1d, 1d, 1d, 5d, 1d);
                    StickyRoundedRectangle created = spawned.GetComponent<StickyRoundedRectangle>();
                    created.GetGroundBody().rotation = platform.GetGroundBody().rotation;
                    MelvolinSurface surface = spawned.AddComponent<MelvolinSurface>();
                    surface.Kind = SurfaceKind.RootGrass;
                    surface.ModelName = GetComponent<MelvolinSurface>().ModelName;
                    spawned.AddComponent<RootTerrainPart>().Bind(this, center);
                    PlatformPhysics.Kinematic(created);
                    PlatformPhysics.SynchronizePose(created);
                    // Part sprites stay hidden because the terrain's own image draws everything.
                    created.GetSpriteRenderer().enabled = false;
                    parts[key] = created;
                }
            }

            // Runs only on the first rebuild. From then on the region parts are the only
            // colliders, and RefreshDimensions starts rebuilding too.
            if (!cut)
            {
                cut = true;
                PlatformPhysics.Drop(platform);
                shape.enabled = false;
                ResizablePlatform resizable = GetComponent<ResizablePlatform>();
                if (resizable != null) resizable.enabled = false;
            }

            // Removals are collected first so the dictionary is not changed while it is
            // enumerated.
            List<string> removed = new List<string>();
            foreach (KeyValuePair<string, StickyRoundedRectangle> entry in parts)
            {
                if (!alive.Contains(entry.Key)) removed.Add(entry.Key);
            }
            foreach (string key in removed)
            {
                StickyRoundedRectangle part = parts[key];
                parts.Remove(key);
                if (part != null && !part.IsDestroyed)
                {
                    PlatformPhysics.Drop(part);
                    part.DPhysicsShape().enabled = false;
                    Updater.DestroyFix(part.gameObject);
                }
            }
        }

        /// <summary>
        /// Parts keep a local centre and are re-placed every step so they move and rotate with the
        /// body.
        /// </summary>
        private void FollowParts()
        {
            foreach (StickyRoundedRectangle part in parts.Values)
            {
                if (part == null || part.IsDestroyed) continue;
                RootTerrainPart link = part.GetComponent<RootTerrainPart>();
                if (link == null) continue;
                BoplBody body = part.GetGroundBody();
                body.position = World(link.LocalCenter);
                body.rotation = platform.GetGroundBody().rotation;
                PlatformPhysics.Kinematic(part);
                PlatformPhysics.SynchronizePose(part);
            }
        }

        private void Paint()
        {
            int textureWidth = texture.width;
            int textureHeight = texture.height;
            // Cell states: 0 dead, 1 alive, 2 scarred.
            byte[] cells = new byte[grid.Columns * grid.Rows];
            for (int y = 0; y < grid.Rows; y++)
            {
                for (int x = 0; x < grid.Columns; x++)
                    cells[y * grid.Columns + x] = (byte)(!grid.Alive(x, y) ? 0 : grid.Scarred(x, y) ? 2 : 1);
            }
            bool[] anchors = new bool[grid.Columns];
            for (int x = 0; x < grid.Columns; x++)
                anchors[x] = grid.RootAnchorAlive(x);

            for (int py = 0; py < textureHeight; py++)
            {
                for (int px = 0; px < textureWidth; px++)
                {
                    int index = py * textureWidth + px;
                    Color32 color = original[index];
                    // Transparent source pixels are copied unchanged.
                    if (color.a == 0)
                    {
                        pixels[index] = color;
                        continue;
                    }
                    int column = imageColumns[px];
                    int row = imageRows[py];
                    if (column >= 0 && column < grid.Columns && row >= 0 && row < grid.Rows)
                    {
                        byte state = cells[row * grid.Columns + column];
                        if (state == 0)
                        {
                            color.a = 0;
                        }
                        else if (state == 2)
                        {
                            // Scarred pixels are tinted into a dark range, e.g. red 200 becomes
                            // (200 + 114) / 4 = 78; the largest result is 92, so it fits a byte.
                            color.r = (byte)((color.r + 114) / 4);
                            color.g = (byte)((color.g + 105) / 4);
                            color.b = (byte)((color.b + 102) / 4);
                        }
                    }
                    else if (row < 0)
                    {
                        if (column < 0 || column >= grid.Columns || !anchors[column]) color.a = 0;
                    }
                    else if (row >= grid.Rows && column >= 0 && column < grid.Columns && !grid.Alive(column, grid.Rows - 1))
                    {
                        color.a = 0;
                    }
                    pixels[index] = color;
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
        }

        private void CreateVegetation()
        {
            Vec2 position = platform.GetGroundBody().position;
            // The seed comes from the spawn position, so the same placement picks the same plants.
            int seed = Math.Abs((int)(long)(position.x * (Fix)17L) + (int)(long)(position.y * (Fix)31L));
            // Between 3 and 8 plants, about one per 1.6 units; because the count is at least 3,
            // count - 1 is never zero.
            int count = Math.Max(3, Math.Min(8, (int)((double)width / 1.6)));
            for (int i = 0; i < count; i++)
            {
                // Spread evenly over the middle 74% of the width, e.g. width 5 gives x = -1.85, 0
                // and 1.85.
                Fix x = -width * (Fix)0.37 + width * (Fix)0.74 * (Fix)(long)i / (Fix)(long)(count - 1);
                Fix top = grid.TopAt(x);
                // Skipped when TopAt reports a height below the bottom edge.
                if (top < -height / (Fix)2L) continue;

                Sprite plant = RootArt.Plant(i % 2 == 0 ? 6 + (seed + i) % 6 : 12 + (seed + i) % 9);
                SpriteRenderer renderer = VegetationVisual.Create(transform, "_RootCover_" + i.ToString(), plant);
                bool large = i % 2 == 0;
                Vector3 size = plant.bounds.size;
                // Even-index plants are scaled to reach at least 3.24 wide or 3.12 tall; odd ones
                // are scaled to 2.15 tall.
                float scale = large ? Math.Max(3.24f / size.x, 3.12f / size.y) : 2.15f / size.y;
                Fix coverHeight = (Fix)(size.y * scale);
                Fix coverWidth = (Fix)(size.x * scale);
                covers.Add(new Cover
                {
                    X = x,
                    U = x / width,
                    Width = coverWidth,
                    Height = coverHeight,
                    Top = top,
                    Renderer = renderer,
                    Alive = true,
                    ScaleX = (float)coverWidth / Mathf.Max(0.001f, size.x),
                    ScaleY = (float)coverHeight / Mathf.Max(0.001f, size.y)
                });
            }
        }

        private void UpdateVegetation()
        {
            foreach (Cover cover in covers)
            {
                if (!cover.Alive) continue;
                int column = grid.XAt(cover.X);
                // A plant dies when the cell half a cell below its top is no longer alive.
                int row = grid.YAt(cover.Top - grid.CellHeight / (Fix)2L);
                if (!grid.Alive(column, row))
                {
                    cover.Alive = false;
                    cover.Renderer.enabled = false;
                }
            }
        }

        public bool Covered(PlayerPhysics physics)
        {
            // The player must be grounded on this terrain or one of its parts, which From maps
            // back to the owner.
            if (!Ready || physics == null || !physics.IsGrounded() || From(physics.getAttachedGround()) != this)
                return false;
            Vec2 local = Local(physics.GetPlayerBody().position);
            foreach (Cover cover in covers)
            {
                // Within 42% of the plant width horizontally, and from 0.2 below its top up to top
                // plus height.
                if (cover.Alive && Fix.Abs(local.x - cover.X) <= cover.Width * (Fix)0.42
                    && local.y >= cover.Top - (Fix)0.2 && local.y <= cover.Top + cover.Height)
                {
                    SlimeController slime = physics.GetComponent<SlimeController>();
                    SpriteRenderer playerSprite = slime == null ? null : slime.GetPlayerSprite();
                    if (playerSprite != null)
                    {
                        // Side effect: the plant is drawn one order above the player sprite. This
                        // method never resets it.
                        cover.Foreground = true;
                        cover.Layer = playerSprite.sortingLayerID;
                        cover.Order = playerSprite.sortingOrder + 1;
                    }
                    return true;
                }
            }
            return false;
        }

        private void LateUpdate()
        {
            if (Ready) Synchronize();
        }

        private void RefreshDimensions()
        {
            if (!Ready) return;
            Vec2 extents = shape.CalcExtents();
            Fix newWidth = (extents.x + shape.radius) * (Fix)2L;
            Fix newHeight = (extents.y + shape.radius) * (Fix)2L;
            // Does nothing unless the size changed; otherwise it resizes the grid and re-places
            // plants from their width fraction.
            if (newWidth == width && newHeight == height) return;
            width = newWidth;
            height = newHeight;
            grid.Resize(newWidth, newHeight);
            foreach (Cover cover in covers)
            {
                cover.X = cover.U * width;
                cover.Top = grid.TopAt(cover.X);
            }
            if (cut) RebuildCollision();
        }

        private void Synchronize()
        {
            if (platform == null || platform.IsDestroyed || image == null) return;
            SpriteRenderer source = platform.GetSpriteRenderer();
            // Hides the platform's own sprite so only the repainted image shows.
            source.enabled = false;
            SurfaceRendering.Apply(image, source, false);

            Vector3 lossy = transform.lossyScale;
            float scaleX = Mathf.Max(0.0001f, Mathf.Abs(lossy.x));
            float scaleY = Mathf.Max(0.0001f, Mathf.Abs(lossy.y));
            // World units per art pixel; multiplying by 100 (the sprite's pixels per unit) and
            // dividing by lossy scale cancels parent scaling. Width 5 over a 100-pixel body gives
            // 0.05 and a local scale of 5.
            float unitX = (float)width / art.Body.width;
            float unitY = (float)height / art.Body.height;
            image.transform.localScale = new Vector3(unitX * 100f / scaleX, unitY * 100f / scaleY, 1f);
            // Because the sprite pivot is the texture centre, this offset puts the centre of
            // art.Body on the transform origin.
            image.transform.localPosition = new Vector3(
                (texture.width * 0.5f - art.Body.center.x) * unitX / scaleX,
                (texture.height * 0.5f - art.Body.center.y) * unitY / scaleY,
                0f);
            image.sortingLayerID = source.sortingLayerID;
            image.sortingOrder = source.sortingOrder;
            image.color = source.color;

            foreach (Cover cover in covers)
            {
                SpriteRenderer renderer = cover.Renderer;
                if (renderer == null) continue;
                renderer.enabled = cover.Alive;
                // U lies within about ±0.37, so U + 0.5 is a fraction across the art for TopAt.
                float top = art.TopAt((float)cover.U + 0.5f) * (float)height;
                VegetationVisual.SynchronizeScale(renderer,
                    new Vector3((float)cover.X / scaleX, (top - 0.07f) / scaleY, -0.01f),
                    cover.ScaleX, cover.ScaleY, scaleX, scaleY, source, cover.Foreground,
                    cover.Foreground ? cover.Layer : source.sortingLayerID,
                    cover.Foreground ? cover.Order : source.sortingOrder + 10);
            }

            foreach (StickyRoundedRectangle part in parts.Values)
            {
                // Part sprites are hidden again every frame.
                if (part != null && !part.IsDestroyed) part.GetSpriteRenderer().enabled = false;
            }
        }

        private void OnDestroy()
        {
            IsDestroyed = true;
            active.Remove(this);
            if (initialized && shape != null && !shape.IsDestroyed)
                shape.UnRegisterCollisionCallback(this);
            foreach (StickyRoundedRectangle part in parts.Values)
            {
                if (part != null && !part.IsDestroyed) Updater.DestroyFix(part.gameObject);
            }
            // The sprite and texture were created at runtime, so they are destroyed here along
            // with the parts.
            if (sprite != null) Destroy(sprite);
            if (texture != null) Destroy(texture);
        }

        private sealed class Cover
        {
            /// <summary>
            /// X and Top are in body-local units; Top is the surface height at X when the plant was
            /// placed or resized.
            /// </summary>
            public Fix X;
            public Fix Width;
            public Fix Height;
            public Fix Top;
            public Fix U;
            public float ScaleX;
            public float ScaleY;
            public SpriteRenderer Renderer;
            public bool Alive;
            public bool Foreground;
            public int Layer;
            public int Order;
        }

        private struct HitData
        {
            /// <summary>
            /// Point is already in body-local coordinates, converted when the hit was queued.
            /// </summary>
            public Vec2 Point;
            public Fix Radius;
            public Fix Amount;
        }
    }
}
