/*
 * Builds a coarse roof-shadow map for the visible area. Update derives the orthographic view
 * rectangle and gathers active sticky rounded-rect colliders. It then casts one downward ray per
 * column from high above to find the first roof over that column. Exposure asks DesertShadow how
 * lit a view point is against those heights.
 */
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace BelteVo
{
    public sealed class DesertLighting
    {
        public const int Columns = 64;
        public const int Rows = 36;

        /// <summary>
        /// One height per column: derived from the first roof hit above it, or the floor where
        /// there is none. Never lower than the floor.
        /// </summary>
        readonly float[] shadowTop = new float[Columns];
        readonly List<RoundedRect> roofs = new List<RoundedRect>();
        float bottom;
        float top;
        float left;
        float right;
        float floor;

        public void Update(Camera camera, Fix floorHeight)
        {
            float half = camera.orthographicSize;
            bottom = camera.transform.position.y - half;
            top = bottom + 2f * half;
            left = camera.transform.position.x - half * camera.aspect;
            right = left + 2f * half * camera.aspect;
            floor = (float)floorHeight;

            DetPhysics physics = DetPhysics.Get();
            // Rays start 200 above the blast zone's top, so roofs in play lie below the ray
            // origin.
            Fix start = SceneBounds.BlastZone_YMax + (Fix)200L;
            roofs.Clear();
            for (int i = 0; i < physics.roundedRects.Length; i++)
            {
                PhysicsParent parent = physics.roundedRects.physicsParents[i];
                if (
                    parent.fixTrans == null
                    || parent.monobehaviourCollider == null
                    || parent.monobehaviourCollider.IsDestroyed
                    || !DetPhysics.IsActive(parent)
                    || parent.fixTrans.GetComponent<StickyRoundedRectangle>() == null
                )
                {
                    continue;
                }
                roofs.Add(physics.roundedRects.colliders[i]);
            }

            Fix distance = default(Fix);
            Fix height = default(Fix);
            for (int i = 0; i < Columns; i++)
            {
                // Rays pass through column centres. With 64 columns, column 0 sits at 0.5/64 of
                // the view width.
                Vec2 point = new Vec2(
                    (Fix)(left + (right - left) * (i + .5f) / Columns),
                    start
                );
                Fix nearest = Fix.MaxValue;
                float value = floor;
                for (int j = 0; j < roofs.Count; j++)
                {
                    // Only a hit closer than the best so far replaces it, so the first roof met
                    // from above wins.
                    if (
                        Raycast.RayCastRoundedRect(point, Vec2.down, roofs[j], ref distance, ref height)
                        && height >= Fix.Zero
                        && distance < nearest
                    )
                    {
                        nearest = distance;
                        value = Mathf.Max(floor, (float)(start - height));
                    }
                }
                shadowTop[i] = value;
            }
        }

        public float Exposure(float u, float v)
        {
            return DesertShadow.Exposure(
                shadowTop,
                u,
                Mathf.Lerp(bottom, top, v),
                Mathf.Max(.8f, (top - bottom) * .045f)
            );
        }

        /// <summary>
        /// Casts upward with no distance limit, so any roof anywhere above the point counts.
        /// </summary>
        public static bool BelowRoof(Vec2 point, RoundedRect roof)
        {
            Fix distance = default(Fix);
            Fix height = default(Fix);
            return Raycast.RayCastRoundedRect(
                point,
                Vec2.up,
                roof,
                ref distance,
                ref height
            ) && height >= Fix.Zero;
        }
    }
}
