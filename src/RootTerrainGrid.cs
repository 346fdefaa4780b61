using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BelteVo {
    /// One real physics surface belonging to a destructible Rooty root map.
    public sealed class RootTerrainPart : MonoUpdatable, ICollisionCallback {
        /// <summary>
        /// Looked up again in Bind and reused on destroy, so the callback is unregistered from the
        /// same shape it was registered on.
        /// </summary>
        DPhysicsRoundedRect shape;
        public RootTerrain Owner { get; private set; }
        public Vec2 LocalCenter { get; private set; }

        public void SetCenter(Vec2 center) { LocalCenter = center; }

        void Awake() { Updater.RegisterUpdatable(this); }
        public override void Init() { }

        public override void UpdateSim(Fix dt) {
            StickyRoundedRectangle picture = GetComponent<StickyRoundedRectangle>();
            // Sets the part's visual tile kinematic each step. It is skipped once the tile is
            // destroyed, so a broken part never has stale state written back.
            if (picture != null && !picture.IsDestroyed) PlatformPhysics.Kinematic(picture);
        }

        public void Bind(RootTerrain owner) { Bind(owner, Vec2.zero); }
        /// <summary>
        /// Copies the tile's HierarchyNumber onto this updatable. Requires both the rounded rect
        /// shape and the sticky rectangle on the same object, or this throws on null.
        /// </summary>
        public void Bind(RootTerrain owner, Vec2 localCenter) {
            Owner = owner;
            LocalCenter = localCenter;
            shape = GetComponent<DPhysicsRoundedRect>();
            HierarchyNumber = GetComponent<StickyRoundedRectangle>().HierarchyNumber;
            shape.RegisterCollisionCallback(this);
            // The source tile spent its lifetime growing.  Clone parts are
            // spawned directly, so the inherited animation would leave a
            // static terrarium square attached to the finished vines.
            GrowOnStart grow = GetComponent<GrowOnStart>();
            if (grow != null) Updater.DestroyFix(grow);
        }

        public void OnCollide(CollisionInformation collision) {
            // Every part sends its hits to one owner, so damage stays in the shared grid rather
            // than in per-part state. Hits that arrive before Bind are dropped.
            if (Owner != null) Owner.Collision(collision);
        }

        void LateUpdate() {
            StickyRoundedRectangle picture = GetComponent<StickyRoundedRectangle>();
            // Runs after the game's own renderer update, so the native tile sprite stays hidden
            // every frame even if the game turns it back on.
            if (picture != null && !picture.IsDestroyed) picture.GetSpriteRenderer().enabled = false;
        }

        void OnDestroy() {
            // Marks the updatable destroyed first, so the updater stops stepping it. The shape may
            // already be gone during scene teardown, hence the check.
            IsDestroyed = true;
            if (shape != null && !shape.IsDestroyed) shape.UnRegisterCollisionCallback(this);
        }
    }


    /// A compact connectivity grid for rooty destruction.
    public sealed class RootTerrainGrid {
        public readonly int Columns, Rows;
        readonly Fix[] health;
        readonly bool[] removed;
        readonly int[] rootAnchors;
        public Fix Width { get; private set; }
        public Fix Height { get; private set; }
        public int Count { get; private set; }
        public int InitialCount { get; private set; }
        public Fix CellWidth { get { return Width / (Fix)Columns; } }
        public Fix CellHeight { get { return Height / (Fix)Rows; } }

        public RootTerrainGrid(int columns, int rows, Fix width, Fix height, Fix radius) {
            // All size arithmetic divides by columns, rows and half extents, so zero or negative
            // sizes are rejected here and never reach those divisions.
            if (columns < 1 || rows < 1 || width <= Fix.Zero || height <= Fix.Zero) throw new System.ArgumentException("Invalid root terrain grid");
            Columns = columns; Rows = rows; Width = width; Height = height;
            health = new Fix[columns * rows]; removed = new bool[health.Length]; rootAnchors = new int[columns];
            for (int x = 0; x < columns; x++) rootAnchors[x] = -1;
            // Caps the corner radius at half the shorter side, which keeps halfShapeX and
            // halfShapeY at zero or above. For example, width 4, height 2 and radius 3 give radius
            // 1, halfShapeY 0 and halfShapeX 1.
            radius = Fix.Min(radius, Fix.Min(width, height) / (Fix)2);
            Fix halfShapeX = width / (Fix)2 - radius;
            Fix halfShapeY = height / (Fix)2 - radius;
            for (int y = 0; y < rows; y++) for (int x = 0; x < columns; x++) {
                Vec2 center = Center(x, y);
                Fix deltaX = Fix.Max(Fix.Zero, Fix.Abs(center.x) - halfShapeX);
                Fix deltaY = Fix.Max(Fix.Zero, Fix.Abs(center.y) - halfShapeY);
                // Keeps only cells whose centre lies inside the rounded rectangle, so corner cells
                // outside the arc start dead. They are not marked removed, so they never count as
                // scars.
                if (deltaX * deltaX + deltaY * deltaY > radius * radius) continue;
                health[y * columns + x] = Fix.One; Count++;
                // Rows are scanned bottom-up, so the anchor is the lowest live cell in each
                // column. It stays -1 for a column with no cell inside the shape.
                if (rootAnchors[x] < 0) rootAnchors[x] = y;
            }
            // Records the starting total so callers can compare it with Count. Damage only ever
            // lowers Count.
            InitialCount = Count;
        }

        /// Physical tile bounds change during growth.  Cell health remains
        /// independent of those temporary bounds.
        public void Resize(Fix width, Fix height) { Width = width; Height = height; }

        /// <summary>
        /// Any out-of-range coordinate reads as dead, so neighbour scans near the edges need no
        /// bounds checks of their own.
        /// </summary>
        public bool Alive(int x, int y) { return x >= 0 && y >= 0 && x < Columns && y < Rows && health[y * Columns + x] > Fix.Zero; }
        /// <summary>
        /// Removed differs from not alive: only cells worn down by Damage are removed, never the
        /// corners trimmed at construction.
        /// </summary>
        public bool Removed(int x, int y) { return x >= 0 && y >= 0 && x < Columns && y < Rows && removed[y * Columns + x]; }
        /// True while a column overlaps the bulb/root anchor. That anchor is
        /// the visual non-diminishing attachment to the original root.
        public bool RootAnchorAlive(int x) { return x >= 0 && x < Columns && rootAnchors[x] >= 0 && Alive(x, rootAnchors[x]); }
        /// A scar has either been hit or touches newly exposed space. Damage and
        /// projectile friction are reserved for this boundary, allowing a whole
        /// intact root to keep the platform's clean natural swaying motion.
        public bool Scarred(int x, int y) {
            // Checks all 8 neighbours and the cell itself. A live cell is never removed itself, so
            // only a removed neighbour can mark it.
            if (!Alive(x, y)) return false;
            for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++)
                if (Removed(x + dx, y + dy)) return true;
            return false;
        }
        public Vec2 Center(int x, int y) {
            // Uses the current Width and Height, so centres move with Resize while the cell
            // indices stay fixed. With width 4 and 4 columns, cell 0 is centred at -1.5.
            return new Vec2(-Width / (Fix)2 + CellWidth * ((Fix)x + (Fix).5), -Height / (Fix)2 + CellHeight * ((Fix)y + (Fix).5));
        }
        /// <summary>
        /// Rounds down, not toward zero, so points left of the grid give -1 rather than 0. Alive
        /// then rejects them instead of hitting column 0.
        /// </summary>
        public int XAt(Fix x) { return (int)Fix.Floor((x + Width / (Fix)2) / CellWidth); }
        public int YAt(Fix y) { return (int)Fix.Floor((y + Height / (Fix)2) / CellHeight); }
        public bool SolidAt(Vec2 point) { return Alive(XAt(point.x), YAt(point.y)); }
        public Fix TopAt(Fix x) {
            int column = XAt(x);
            // Returns -Height as "no surface", which lies below the grid's bottom edge at
            // -Height/2.
            if (column < 0 || column >= Columns) return -Height;
            // Scans top-down, so an overhang above a hole wins. The result is the top edge of the
            // highest live cell in that column.
            for (int y = Rows - 1; y >= 0; y--) if (Alive(column, y)) return Center(column, y).y + CellHeight / (Fix)2;
            return -Height;
        }

        public int Damage(Vec2 point, Fix radius, Fix amount) {
            // A zero or negative radius or amount changes nothing and removes nothing.
            if (radius <= Fix.Zero || amount <= Fix.Zero) return 0;
            int removedCount = 0;
            for (int y = 0; y < Rows; y++) for (int x = 0; x < Columns; x++) {
                if (!Alive(x, y)) continue;
                Vec2 cell = Center(x, y);
                // Measures the distance from the point to the nearest point of the cell's
                // rectangle, so a cell that is only grazed is still hit.
                Fix dx = Fix.Max(Fix.Zero, Fix.Abs(cell.x - point.x) - CellWidth / (Fix)2);
                Fix dy = Fix.Max(Fix.Zero, Fix.Abs(cell.y - point.y) - CellHeight / (Fix)2);
                if (dx * dx + dy * dy > radius * radius) continue;
                int index = y * Columns + x;
                // Health is clamped at zero, and only live cells reach here, so each cell is
                // removed and counted at most once.
                health[index] = Fix.Max(Fix.Zero, health[index] - amount);
                if (health[index] == Fix.Zero) { removed[index] = true; Count--; removedCount++; }
            }
            // Returns how many cells died in this call, not how many took damage.
            return removedCount;
        }

        /// Stable rectangles make visual split/remove the common case while
        /// still honestly representing irregular (including hole-bearing) masks.
        public List<Region> Regions() {
            bool[] visited = new bool[health.Length];
            List<Region> regions = new List<Region>();
            for (int y = 0; y < Rows; y++) for (int x = 0; x < Columns; x++) {
                if (!Alive(x, y) || visited[y * Columns + x]) continue;
                // Greedy pass: each rectangle first extends right as far as it can, then extends
                // down only while the whole width stays live and unvisited.
                int width = 1;
                while (x + width < Columns && Alive(x + width, y) && !visited[y * Columns + x + width]) width++;
                int height = 1;
                for (;;) {
                    if (y + height >= Rows) break;
                    bool contiguous = true;
                    for (int xx = x; xx < x + width; xx++) if (!Alive(xx, y + height) || visited[(y + height) * Columns + xx]) { contiguous = false; break; }
                    if (!contiguous) break;
                    height++;
                }
                // Marks every cell in the rectangle visited, so the regions never overlap and
                // together cover each live cell exactly once.
                for (int yy = y; yy < y + height; yy++) for (int xx = x; xx < x + width; xx++) visited[yy * Columns + xx] = true;
                regions.Add(new Region { X = x, Y = y, Width = width, Height = height });
            }
            return regions;
        }

        /// <summary>
        /// Counts 4-connected groups of live cells. Cells that touch only at a corner count as
        /// separate pieces.
        /// </summary>
        public int ConnectedPieces() {
            bool[] visited = new bool[health.Length]; Queue<int> queue = new Queue<int>();
            int pieces = 0;
            for (int y = 0; y < Rows; y++) for (int x = 0; x < Columns; x++) {
                int start = y * Columns + x; if (!Alive(x, y) || visited[start]) continue;
                pieces++; visited[start] = true; queue.Enqueue(start);
                while (queue.Count > 0) {
                    int node = queue.Dequeue(); int nx = node % Columns, ny = node / Columns;
                    // Out-of-range neighbours are filtered out by Alive before the index is
                    // computed, so next is never negative or past the end.
                    int[] xs = { nx - 1, nx + 1, nx, nx }; int[] ys = { ny, ny, ny - 1, ny + 1 };
                    for (int i = 0; i < 4; i++) {
                        if (!Alive(xs[i], ys[i])) continue;
                        int next = ys[i] * Columns + xs[i];
                        if (visited[next]) continue;
                        visited[next] = true; queue.Enqueue(next);
                    }
                }
            }
            return pieces;
        }

        public struct Region {
            public int X, Y, Width, Height;
            // Cells are not displaced during repeated piece generation, so the
            // bounds are a stable part identity without allocating coordinate
            // strings or sets.
            public string Key { get { return X + ":" + Y + ":" + Width + ":" + Height; } }
        }
    }

    /// The game hides vegetation it judges to be still and covered.  Rooty tile
    /// visibility is state rather than native tile distance, so the effect must
    /// carry that hidden state itself.
    public sealed class GrassHideClock {
        Fix time;
        public Fix Time { get { return time; } private set { time = value; } }
        /// <summary>
        /// Hidden fully at 4.1 seconds; Tick caps Time there.
        /// </summary>
        public bool Hidden { get { return Time >= (Fix)4.1; } }
        /// <summary>
        /// Fades linearly from 3.2 to 4.1 seconds. For example, Time 3.65 gives (3.65 - 3.2) / 0.9
        /// = 0.5.
        /// </summary>
        public Fix Fade { get { return Fix.Clamp01((Time - (Fix)3.2) / (Fix)0.9); } }
        public void Tick(bool covered, bool still, Fix dt) {
            // Any uncovered or moving frame restarts the whole countdown, not just pauses it.
            if (!covered || !still) { Time = Fix.Zero; return; }
            // A zero or negative dt leaves the clock unchanged.
            if (dt > Fix.Zero) Time = Fix.Min((Fix)4.1, Time + dt);
        }
    }
}
