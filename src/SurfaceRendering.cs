/*
 * Gives surface sprites a copy of SurfaceSkin's material matched to a native platform renderer's
 * render queue, cached one per queue. It also copies the native layer and mask interaction, so the
 * surface draws and masks in the same pass as the platform.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelteVo
{
    public static class SurfaceRendering
    {
        private static readonly Dictionary<int, Material> materials = new Dictionary<int, Material>();
        /// <summary>
        /// A foreground request or a missing native renderer uses SurfaceSkin's own queue; a cached
        /// entry is rebuilt when its material has been destroyed.
        /// </summary>
        public static Material ForPlatform(SpriteRenderer native, bool foreground = false)
        {
            Material source = !foreground && native != null ? native.sharedMaterial : null;
            int queue = source != null ? source.renderQueue : SurfaceSkin.Material.renderQueue;
            Material material;
            if (!materials.TryGetValue(queue, out material) || material == null)
            { material = new Material(SurfaceSkin.Material); material.name = "MELVOLIN native water pass " + queue; material.renderQueue = queue; materials[queue] = material; }
            return material;
        }
        public static void Apply(SpriteRenderer target, SpriteRenderer native, bool foreground = false)
        {
            if (target == null || native == null) return;
            GameObject o=target.gameObject; int l=native.gameObject.layer; if(o.layer!=l)o.layer=l;
            Material material = ForPlatform(native, foreground);
            // Each property is assigned only when it differs, so repeat calls change nothing.
            if (target.sharedMaterial != material) target.sharedMaterial = material;
            SpriteMaskInteraction m=native.maskInteraction;
            if(target.maskInteraction!=m)target.maskInteraction=m;
        }
        internal static void ApplyDecoration(SpriteRenderer target,SpriteRenderer native)
        {
            // Works like Apply, but forces the default layer 0 and always takes the native
            // material's queue.
            if(target==null||native==null)return;GameObject o=target.gameObject;if(o.layer!=0)o.layer=0;Material m=ForPlatform(native);if(target.sharedMaterial!=m)target.sharedMaterial=m;SpriteMaskInteraction i=native.maskInteraction;if(target.maskInteraction!=i)target.maskInteraction=i;
        }
        public static void Apply(Renderer target, SpriteRenderer native)
        { if (target != null && native != null) target.gameObject.layer = native.gameObject.layer; }
        /// <summary>
        /// Destroys every cached material; later calls create fresh ones.
        /// </summary>
        public static void Release()
        { foreach (Material material in materials.Values) if (material != null) UnityEngine.Object.Destroy(material); materials.Clear(); }
    }
}
