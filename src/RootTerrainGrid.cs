/*
 * Models a rounded-rectangle block of terrain as a grid of cells that carry health. Damage is the
 * only step that lowers health, and it marks cells it empties as removed so that Scarred and
 * RootAnchorAlive can react. The remaining alive cells are read back as covering rectangles,
 * connected-piece counts and surface heights. Cell coordinates are centred on the origin and scale
 * with Width and Height, so Resize moves cell positions without touching health.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BelteVo {
    /// A compact connectivity grid for rooty destruction.
    public sealed class RootTerrainGrid {
        /// <summary>
        /// Storage is row-major, so cell (x, y) lives at index y * Columns + x. Row 0 is the bottom
        /// row, because Center grows upward with y.
        /// </summary>
        public readonly int Columns, Rows;
        readonly Fix[] health;
        /// <summary>
        /// Set only when Damage drives a cell to zero, so cells left empty by the rounded corners
        /// are dead but never count as removed.
        /// </summary>
        readonly bool[] removed;
        /// <summary>
        /// Holds, per column, the lowest row that started alive, or -1 when the shape never reached
        /// that column.
        /// </summary>
        readonly int[] rootAnchors;
        public Fix Width { get; private set; }
        public Fix Height { get; private set; }
        public int Count { get; private set; }
        public int InitialCount { get; private set; }
        public Fix CellWidth { get { return Width / (Fix)Columns; } }
        public Fix CellHeight { get { return Height / (Fix)Rows; } }

        public RootTerrainGrid(int columns, int rows, Fix width, Fix height, Fix radius) {
            if (columns < 1 || rows < 1 || width <= Fix.Zero || height <= Fix.Zero) throw new System.ArgumentException("Invalid root terrain grid");
            Columns = columns; Rows = rows; Width = width; Height = height;
            health = new Fix[columns * rows]; removed = new bool[health.Length]; rootAnchors = new int[columns];
            for (int x = 0; x < columns; x++) rootAnchors[x] = -1;
            // Clamps the corner radius to half the smaller side so the inner rectangle never has
            // negative half-extents.
            radius = Fix.Min(radius, Fix.Min(width, height) / (Fix)2);
            Fix halfShapeX = width / (Fix)2 - radius;
            Fix halfShapeY = height / (Fix)2 - radius;
            for (int y = 0; y < rows; y++) for (int x = 0; x < columns; x++) {
                Vec2 center = Center(x, y);
                // Measures the distance from the cell centre to the inner rectangle, and the cell
                // is filled when that distance is within the radius. With width 4, height 2 and
                // radius 1 the half-shape is 1 by 0, so a centre at (1.5, 0.5) has deltas 0.5 and
                // 0.5, sums to 0.5 and is kept.
                Fix deltaX = Fix.Max(Fix.Zero, Fix.Abs(center.x) - halfShapeX);
                Fix deltaY = Fix.Max(Fix.Zero, Fix.Abs(center.y) - halfShapeY);
                if (deltaX * deltaX + deltaY * deltaY > radius * radius) continue;
                health[y * columns + x] = Fix.One; Count++;
                // Rows are scanned bottom-up, so the first alive cell seen in a column becomes its
                // anchor.
                if (rootAnchors[x] < 0) rootAnchors[x] = y;
            }
            InitialCount = Count;
        }

        /// Physical tile bounds change during growth.  Cell health remains
        /// independent of those temporary bounds.
        public void Resize(Fix width, Fix height) { Width = width; Height = height; }

        /// <summary>
        /// Out-of-range coordinates read as dead, which lets callers probe neighbours and world
        /// points without their own bounds checks.
        /// </summary>
        public bool Alive(int x, int y) { return x >= 0 && y >= 0 && x < Columns && y < Rows && health[y * Columns + x] > Fix.Zero; }
        public bool Removed(int x, int y) { return x >= 0 && y >= 0 && x < Columns && y < Rows && removed[y * Columns + x]; }
        /// True while a column overlaps the bulb/root anchor. That anchor is
        /// the visual non-diminishing attachment to the original root.
        public bool RootAnchorAlive(int x) { return x >= 0 && x < Columns && rootAnchors[x] >= 0 && Alive(x, rootAnchors[x]); }
        /// A scar has either been hit or touches newly exposed space. Damage and
        /// projectile friction are reserved for this boundary, allowing a whole
        /// intact root to keep the platform's clean natural swaying motion.
        public bool Scarred(int x, int y) {
            // The 3x3 window includes the cell itself, but an alive cell is never flagged removed,
            // so only its neighbours decide.
            if (!Alive(x, y)) return false;
            for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++)
                if (Removed(x + dx, y + dy)) return true;
            return false;
        }
        public Vec2 Center(int x, int y) {
            return new Vec2(-Width / (Fix)2 + CellWidth * ((Fix)x + (Fix).5), -Height / (Fix)2 + CellHeight * ((Fix)y + (Fix).5));
        }
        /// <summary>
        /// Floors the offset from the left edge, measured in cell widths. With width 4 and 4
        /// columns, x = -2.1 gives floor(-0.1) = -1, which Alive treats as empty.
        /// </summary>
        public int XAt(Fix x) { return (int)Fix.Floor((x + Width / (Fix)2) / CellWidth); }
        public int YAt(Fix y) { return (int)Fix.Floor((y + Height / (Fix)2) / CellHeight); }
        public bool SolidAt(Vec2 point) { return Alive(XAt(point.x), YAt(point.y)); }
        public Fix TopAt(Fix x) {
            int column = XAt(x);
            if (column < 0 || column >= Columns) return -Height;
            // Scans from the top row down and returns the top edge of the highest alive cell.
            // -Height is the sentinel for a column outside the grid or with nothing left.
            for (int y = Rows - 1; y >= 0; y--) if (Alive(column, y)) return Center(column, y).y + CellHeight / (Fix)2;
            return -Height;
        }

        public int Damage(Vec2 point, Fix radius, Fix amount) {
            if (radius <= Fix.Zero || amount <= Fix.Zero) return 0;
            int removedCount = 0;
            for (int y = 0; y < Rows; y++) for (int x = 0; x < Columns; x++) {
                if (!Alive(x, y)) continue;
                Vec2 cell = Center(x, y);
                // Uses the distance from the hit point to the nearest edge of the cell rectangle,
                // so a blast touching any part of a cell reaches it, not just one covering its
                // centre.
                Fix dx = Fix.Max(Fix.Zero, Fix.Abs(cell.x - point.x) - CellWidth / (Fix)2);
                Fix dy = Fix.Max(Fix.Zero, Fix.Abs(cell.y - point.y) - CellHeight / (Fix)2);
                if (dx * dx + dy * dy > radius * radius) continue;
                int index = y * Columns + x;
                // Health is floored at zero. With full health 1 and amount 0.55, a cell survives
                // the first hit at 0.45 and is removed by the second.
                health[index] = Fix.Max(Fix.Zero, health[index] - amount);
                if (health[index] == Fix.Zero) { removed[index] = true; Count--; removedCount++; }
            }
            // Counts only cells removed by this call; cells already dead are skipped and never
            // counted twice.
            return removedCount;
        }

        /// Stable rectangles make visual split/remove the common case while
        /// still honestly representing irregular (including hole-bearing) masks.
        public List<Region> Regions() {
            // Builds a greedy rectangle cover. From each unvisited alive cell in row-major order,
            // it grows right as far as the row allows, then grows into higher rows while the whole
            // span stays alive and unvisited. Every alive cell ends up in exactly one rectangle.
            // For example, cells (0,0), (1,0) and (0,1) yield a 2x1 strip at row 0 plus a 1x1 at
            // (0,1).
            bool[] visited = new bool[health.Length];
            List<Region> regions = new List<Region>();
            for (int y = 0; y < Rows; y++) for (int x = 0; x < Columns; x++) {
                if (!Alive(x, y) || visited[y * Columns + x]) continue;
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
                for (int yy = y; yy < y + height; yy++) for (int xx = x; xx < x + width; xx++) visited[yy * Columns + xx] = true;
                regions.Add(new Region { X = x, Y = y, Width = width, Height = height });
            }
            return regions;
        }

        public int ConnectedPieces() {
            // Runs a breadth-first flood fill over the four edge neighbours. Cells touching only
            // at a corner count as separate pieces, and an empty grid returns 0.
            bool[] visited = new bool[health.Length]; Queue<int> queue = new Queue<int>();
            int pieces = 0;
            for (int y = 0; y < Rows; y++) for (int x = 0; x < Columns; x++) {
                int start = y * Columns + x; if (!Alive(x, y) || visited[start]) continue;
                pieces++; visited[start] = true; queue.Enqueue(start);
                while (queue.Count > 0) {
                    int node = queue.Dequeue(); int nx = node % Columns, ny = node / Columns;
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
}
