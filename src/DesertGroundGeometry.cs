/*
 * Fills a quad mesh over a ground rectangle and ripples its top edge. An optional pass lays out a
 * grid of columns by rows of quads. Every call then moves the top vertices of the last row onto a
 * sine wave that scrolls with time. When reposition is false, the ripple reads x from the existing
 * layout, so the array must have been positioned at least once.
 */
using UnityEngine;

namespace BelteVo
{
    internal static class DesertGroundGeometry
    {
        internal static void UpdateVertices(
            Vector3[] vertices,
            int columns,
            int rows,
            float left,
            float right,
            float bottom,
            float surface,
            float time,
            bool reposition
        )
        {
            if (reposition)
            {
                for (int row = 0; row < rows; row++)
                {
                    for (int column = 0; column < columns; column++)
                    {
                        float cellLeft = Mathf.Lerp(left, right, column / (float)columns);
                        float cellRight = Mathf.Lerp(left, right, (column + 1) / (float)columns);
                        float cellBottom = Mathf.Lerp(bottom, surface, row / (float)rows);
                        float cellTop = Mathf.Lerp(bottom, surface, (row + 1) / (float)rows);
                        // Each quad has four vertices in the order bottom-left, top-left,
                        // top-right, bottom-right, so the array needs columns * rows * 4 entries.
                        int quad = (row * columns + column) * 4;
                        vertices[quad] = new Vector3(cellLeft, cellBottom, 0f);
                        vertices[quad + 1] = new Vector3(cellLeft, cellTop, 0f);
                        vertices[quad + 2] = new Vector3(cellRight, cellTop, 0f);
                        vertices[quad + 3] = new Vector3(cellRight, cellBottom, 0f);
                    }
                }
            }

            // Interpolating at 1 yields exactly surface.
            float baseY = Mathf.Lerp(bottom, surface, 1f);
            for (int column = 0; column < columns; column++)
            {
                int quad = ((rows - 1) * columns + column) * 4;
                float x0 = vertices[quad].x;
                float x1 = vertices[quad + 3].x;
                // The ripple height depends only on x. Neighbouring quads share the same x at
                // their seam, so they get the same height and leave no gap.
                vertices[quad + 1] = new Vector3(
                    x0,
                    baseY + Mathf.Sin(x0 * 2f + time * 0.5f) * 0.045f,
                    0f
                );
                vertices[quad + 2] = new Vector3(
                    x1,
                    baseY + Mathf.Sin(x1 * 2f + time * 0.5f) * 0.045f,
                    0f
                );
            }
        }

        internal static Bounds BoundsFor(float left, float right, float bottom, float surface)
        {
            // The 0.1 padding leaves 0.05 above the surface, which covers the ripple's 0.045
            // amplitude.
            return new Bounds(
                new Vector3((left + right) * 0.5f, (bottom + surface) * 0.5f, 0f),
                new Vector3(right - left + 0.1f, surface - bottom + 0.1f, 0.1f)
            );
        }
    }
}
