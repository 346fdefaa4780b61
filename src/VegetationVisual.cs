/*
 * Builds sprite renderers as child objects for vegetation, using the surface material, and sizes
 * them in world units. Create makes the child. Synchronize turns a target width and height into
 * scales relative to the sprite's size and passes them on. Both scale paths apply a rendering
 * style, then SetPose sets the local scale, position and sorting. SetPose divides out the parent's
 * world scale, so the result does not depend on how the parent is scaled.
 */
using UnityEngine;

namespace BelteVo
{
    // Cria e posiciona os renderers dos elementos de vegetacao, com o mesmo
    // material da superficie.
    public static class VegetationVisual
    {
        public static SpriteRenderer Create(Transform parent, string name, Sprite sprite)
        {
            GameObject visual = new GameObject(name);
            // Passing false keeps the new child's local transform, so its pose is set later only
            // by SetPose.
            visual.transform.SetParent(parent, false);
            SpriteRenderer renderer = visual.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.sharedMaterial = SurfaceSkin.Material;
            return renderer;
        }

        public static void Synchronize(
            SpriteRenderer renderer,
            Transform parent,
            Vector3 anchor,
            float width,
            float height,
            SpriteRenderer native,
            bool foreground,
            int layer,
            int order)
        {
            if (renderer == null)
            {
                return;
            }
            Vector3 nodeScale = parent.lossyScale;
            Vector3 size = renderer.sprite.bounds.size;
            // Only the size of the parent scale is used, with a floor of 0.0001 so the division in
            // SetPose never divides by zero. A mirrored parent still flips the child.
            float parentX = Mathf.Max(0.0001f, Mathf.Abs(nodeScale.x));
            float parentY = Mathf.Max(0.0001f, Mathf.Abs(nodeScale.y));
            SynchronizeScale(
                renderer,
                anchor,
                width / Mathf.Max(0.001f, size.x),
                height / Mathf.Max(0.001f, size.y),
                parentX,
                parentY,
                native,
                foreground,
                layer,
                order);
        }

        internal static void SynchronizeScale(
            SpriteRenderer renderer,
            Vector3 anchor,
            float scaleX,
            float scaleY,
            float parentScaleX,
            float parentScaleY,
            SpriteRenderer native,
            bool foreground,
            int layer,
            int order)
        {
            if (renderer == null)
            {
                return;
            }
            // The style is applied before the pose. Only this path passes the foreground flag.
            SurfaceRendering.Apply(renderer, native, foreground);
            SetPose(renderer, anchor, scaleX, scaleY, parentScaleX, parentScaleY, layer, order);
        }

        internal static void SynchronizeDecoration(
            SpriteRenderer renderer,
            Vector3 anchor,
            float scaleX,
            float scaleY,
            float parentScaleX,
            float parentScaleY,
            SpriteRenderer native,
            int layer,
            int order)
        {
            if (renderer == null)
            {
                return;
            }
            // Decorations use the decoration style and do not take a foreground flag.
            SurfaceRendering.ApplyDecoration(renderer, native);
            SetPose(renderer, anchor, scaleX, scaleY, parentScaleX, parentScaleY, layer, order);
        }

        private static void SetPose(
            SpriteRenderer renderer,
            Vector3 anchor,
            float scaleX,
            float scaleY,
            float parentScaleX,
            float parentScaleY,
            int layer,
            int order)
        {
            Transform transform = renderer.transform;
            transform.localRotation = Quaternion.identity;
            // Dividing by the parent's world scale gives the world scale that was asked for. A
            // scale of 4 under a parent of world scale 2 becomes local 2.
            transform.localScale = new Vector3(scaleX / parentScaleX, scaleY / parentScaleY, 1f);
            transform.localPosition = anchor;
            // The layer and order are set on every call, so a later call replaces any sorting set
            // earlier.
            renderer.sortingLayerID = layer;
            renderer.sortingOrder = order;
        }
    }
}
