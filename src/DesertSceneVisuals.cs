/*
 * Dresses a Unity scene as a desert and undoes it. It adds a backdrop sprite parented to the
 * camera, a rebuilt quicksand mesh in front of the play area, a heat effect on the camera and a
 * coarse lighting texture drawn over the screen. It also switches off the scene's own sky, water
 * and background renderers. Create must run before Update or DrawLighting, and Dispose re-enables
 * what was switched off and destroys what Create made. DesertShadow turns an array of shadow edge
 * heights into a blurred, feathered exposure value for a horizontal position and height.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BelteVo
{
    /// <summary>
    /// Keeps every object it creates plus the scene renderers and behaviours it turned off, so
    /// Dispose can reverse both.
    /// </summary>
    public sealed class DesertSceneVisuals
    {
        private Texture2D backdrop;
        /// <summary>
        /// Only renderers that were enabled when found are added, so Dispose re-enables exactly
        /// what this class disabled.
        /// </summary>
        private readonly List<Renderer> hidden = new List<Renderer>();
        private readonly List<Behaviour> disabled = new List<Behaviour>();
        private Texture2D overlay;
        /// <summary>
        /// Reused buffer in row-major order, Columns pixels per row, matching the overlay texture's
        /// width and height.
        /// </summary>
        private readonly Color32[] pixels = new Color32[DesertLighting.Rows * DesertLighting.Columns];
        private Sprite sprite;
        private SpriteRenderer sky;
        private MeshRenderer ground;
        private Mesh mesh;
        private Material skyMaterial;
        private Material sandMaterial;
        private DesertHeatEffect heat;
        private SandDecorations decorations;
        private Color oldClear;
        private Camera camera;
        private Rect sandUv;
        /// <summary>
        /// Cached ground vertices and the grid size and extents they were built for; BuildGround
        /// compares against these to avoid reallocating.
        /// </summary>
        private Vector3[] groundVertices;
        private int groundColumns;
        private int groundRows;
        private float groundLeft;
        private float groundRight;
        private float groundBottom;
        private float groundSurface;
        /// <summary>
        /// -1 marks "never built"; Update's throttle also requires visualAge &gt;= 0, so the first
        /// Update always builds.
        /// </summary>
        private float visualAge = -1f;

        public void Create(Camera cam, DesertRuntime owner)
        {
            camera = cam; oldClear = cam.backgroundColor;
            using (Stream stream = typeof(DesertRuntime).Assembly.GetManifestResourceStream("BelteVo.Desert.png"))
            using (MemoryStream raw = new MemoryStream())
            {
                // The 2x2 size is a placeholder; LoadImage replaces it with the image's real size.
                stream.CopyTo(raw); backdrop = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // Type.GetType with throwOnError true throws if the module is absent, and a false
                // return from LoadImage raises InvalidDataException, so Create fails rather than
                // leaving a blank backdrop.
                Type conversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true);
                MethodInfo loadImage = conversion.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                if (!(bool)loadImage.Invoke(null, new object[] { backdrop, raw.ToArray(), false })) throw new InvalidDataException("Fundo de deserto invalido");
            }
            sprite = Sprite.Create(backdrop, new Rect(0, 0, backdrop.width, backdrop.height), new Vector2(.5f, .5f), 100f);
            // Parented with worldPositionStays false so it moves with the camera; Update sets its
            // local depth and scale.
            GameObject skyObject = new GameObject("_MelvolinDesertBackdrop"); skyObject.transform.SetParent(cam.transform, false);
            skyObject.layer = VisibleLayer(cam);
            sky = skyObject.AddComponent<SpriteRenderer>(); sky.sprite = sprite;
            // Render queue 1000 and sorting order -32768, the lowest allowed value, push the
            // backdrop behind other sprites.
            skyMaterial = new Material(SurfaceSkin.Material) { name = "MELVOLIN desert background pass", renderQueue = 1000 };
            sky.sharedMaterial = skyMaterial; sky.sortingOrder = -32768;
            // The original clear colour was saved in oldClear so Dispose can put it back.
            cam.backgroundColor = new Color(1f, .69f, .27f, 1f);
            Sprite sand = MelvolinSprites.Get("areia_rectangle"); Rect r = sand.textureRect;
            // Uses the central part of the sand sprite, 22% in from the left and 27% up, 56% wide
            // and 46% high, in normalized texture coordinates; e.g. a rect at x 0, width 100 in a
            // 200-wide texture gives xMin 0.11 and width 0.28.
            sandUv = new Rect((r.x + r.width * .22f) / sand.texture.width, (r.y + r.height * .27f) / sand.texture.height, r.width * .56f / sand.texture.width, r.height * .46f / sand.texture.height);
            sandMaterial = new Material(SurfaceSkin.Material) { name = "MELVOLIN dark quicksand", mainTexture = sand.texture };
            GameObject groundObject = new GameObject("_MelvolinQuicksandForeground");
            groundObject.layer = VisibleLayer(cam);
            ground = groundObject.AddComponent<MeshRenderer>(); ground.sharedMaterial = sandMaterial;
            // Sorting order 32000 on the Player layer draws the sand over most objects there, as a
            // foreground.
            ground.sortingLayerName = "Player"; ground.sortingOrder = 32000;
            decorations = SandDecorations.Floor(groundObject.transform, groundObject.layer);
            mesh = new Mesh { name = "MELVOLIN non-colliding quicksand overlay" }; mesh.MarkDynamic(); groundObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            overlay = new Texture2D(DesertLighting.Columns, DesertLighting.Rows, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            heat = cam.gameObject.AddComponent<DesertHeatEffect>();
            // Starts off; Update switches it each frame from DesertRuntime.HeatActive.
            heat.Bind(cam, owner); heat.enabled = false;
            // Runs after this class's objects exist; their "_Melvolin" names make the filter skip
            // them.
            HideNativeBackdrop();
        }
        /// <summary>
        /// Returns the lowest layer index the camera renders, or 0 for an empty mask; e.g. mask
        /// 0b1100 gives 2.
        /// </summary>
        private static int VisibleLayer(Camera cam)
        {
            for (int bit = 0; bit < 32; bit++)
            {
                if ((cam.cullingMask & (1 << bit)) != 0)
                {
                    return bit;
                }
            }
            return 0;
        }
        /// <summary>
        /// Safe to call more than once in the sense that already-disabled renderers and behaviours
        /// are skipped, so nothing is recorded twice.
        /// </summary>
        public void HideNativeBackdrop()
        {
            foreach (Renderer renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (!renderer.enabled || renderer.gameObject.name.StartsWith("_Melvolin")) { continue; }
                // Walls and players are never hidden, even if a keyword matches.
                if (renderer.GetComponentInParent<StickyRoundedRectangle>() != null || renderer.GetComponentInParent<PlayerBody>() != null) { continue; }
                string path = renderer.gameObject.name.ToLowerInvariant();
                Transform parent = renderer.transform.parent;
                // Appends up to three ancestor names, so "Quad" under "Waves" under "Sea" gives
                // "quad/waves/sea" and matches "wave".
                for (int ancestor = 0; ancestor < 3 && parent != null; ancestor++, parent = parent.parent) { path += "/" + parent.gameObject.name.ToLowerInvariant(); }
                if (path.Contains("_melvolin")) { continue; }
                string shader = renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null ? renderer.sharedMaterial.shader.name.ToLowerInvariant() : "";
                // NameToLayer returns -1 when no such layer exists, hence the >= 0 test.
                int water = LayerMask.NameToLayer("Water");
                if (shader.Contains("water") || shader.Contains("ocean") || (water >= 0 && renderer.gameObject.layer == water) || path.Contains("background") || path.Contains("sky") || path.Contains("cloud") || path.Contains("water") || path.Contains("wave") || path.Contains("mountain")) { hidden.Add(renderer); renderer.enabled = false; }
            }
            foreach (WaterWaves waves in UnityEngine.Object.FindObjectsOfType<WaterWaves>())
            {
                if (!waves.enabled) { continue; }
                disabled.Add(waves); waves.enabled = false;
            }
            foreach (reflectiveCamera reflection in UnityEngine.Object.FindObjectsOfType<reflectiveCamera>())
            {
                Camera reflectionCamera = reflection.GetComponent<Camera>();
                if (reflectionCamera == null || !reflectionCamera.enabled) { continue; }
                disabled.Add(reflectionCamera); reflectionCamera.enabled = false;
            }
        }
        /// <summary>
        /// Called per frame with the floor height; the sky and heat effect update every call, the
        /// ground and lighting only when heat time has moved.
        /// </summary>
        public void Update(Camera cam, DesertRuntime owner, BoplFixedMath.Fix floor)
        {
            // Takes the larger of the height and width ratios so the sprite covers the whole view;
            // e.g. a 10x10 sprite with orthographicSize 5 and aspect 16/9 gets max(1, 1.78) =
            // 1.78, cropping top and bottom.
            float height = 2f * cam.orthographicSize; float scale = Mathf.Max(height / sprite.bounds.size.y, height * cam.aspect / sprite.bounds.size.x);
            // Places the backdrop 85% of the way from the near to the far clip plane.
            sky.transform.localPosition = new Vector3(0, 0, cam.nearClipPlane + (cam.farClipPlane - cam.nearClipPlane) * .85f);
            sky.transform.localScale = new Vector3(scale, scale, 1f); heat.enabled = DesertRuntime.HeatActive; heat.RefreshCapture();
            // Skips the ground, decorations and lighting rebuild while heat time is within 0.055
            // of the last build; Abs means a large backward jump also rebuilds.
            float age = owner.HeatTime; if (Mathf.Abs(age - visualAge) < .055f && visualAge >= 0f) { return; } visualAge = age; BuildGround(cam, (float)floor, age);
            decorations.SynchronizeFloor((float)SceneBounds.BlastZone_XMin, (float)SceneBounds.BlastZone_XMax, (float)floor);
            float heatStrength = owner.HeatIntensity;
            for (int row = 0; row < DesertLighting.Rows; row++)
                for (int column = 0; column < DesertLighting.Columns; column++)
                {
                    // Samples cell centres: column 0 of 4 gives u 0.125.
                    float u = (column + .5f) / DesertLighting.Columns, depth = (row + .5f) / DesertLighting.Rows;
                    float exposure = owner.Exposure(u, depth);
                    float heatLight = exposure * (.022f + heatStrength * .045f);
                    float shadow = (1f - exposure) * .090f;
                    // Opacity is the sum of a heat term and a shadow term; e.g. exposure 1 with
                    // heatStrength 0 gives 0.022 warm, and exposure 0 gives 0.09 night.
                    float alpha = heatLight + shadow;
                    Color warm = new Color(1f, .58f, .20f), night = new Color(.15f, .15f, .23f);
                    // Colour is the average of warm and night weighted by each term's share; the
                    // alpha check avoids dividing by zero.
                    Color blend = alpha > 0 ? (warm * heatLight + night * shadow) / alpha : Color.clear; blend.a = alpha;
                    pixels[row * DesertLighting.Columns + column] = blend;
                }
            // Apply(false, false) skips mipmaps and keeps the texture readable for the next write.
            overlay.SetPixels32(pixels); overlay.Apply(false, false);
        }
        /// <summary>
        /// Covers the visible width plus 4 units each side, snapped outward to 3-unit columns; e.g.
        /// camera x 0, size 5, aspect 2 spans -14..14, snapped to -15..15, giving 10 columns.
        /// </summary>
        private void BuildGround(Camera cam, float surface, float time)
        {
            float visibleWidth = cam.orthographicSize * 2f * cam.aspect;
            float left = cam.transform.position.x - visibleWidth * .5f - 4f;
            float right = left + visibleWidth + 8f;
            // Reaches at least 12 units below the surface or 4 below the view, whichever is lower,
            // then snaps to whole 2.4-unit rows below the surface.
            float bottom = Mathf.Min(cam.transform.position.y - cam.orthographicSize - 4f, surface - 12f);
            left = Mathf.Floor(left / 3f) * 3f; right = Mathf.Ceil(right / 3f) * 3f;
            bottom = surface + Mathf.Floor((bottom - surface) / 2.4f) * 2.4f;
            int columns = Mathf.Clamp(Mathf.CeilToInt((right - left) / 3f), 1, 150);
            int rows = Mathf.Clamp(Mathf.CeilToInt((surface - bottom) / 2.4f), 1, 64);
            // Arrays and topology are reallocated only when the grid size changes; otherwise only
            // vertex positions are rewritten.
            bool rebuild = groundVertices == null || groundColumns != columns || groundRows != rows;
            bool geometryChanged = rebuild || groundLeft != left || groundRight != right || groundBottom != bottom || groundSurface != surface;
            if (rebuild)
            {
                groundColumns = columns; groundRows = rows;
                groundVertices = new Vector3[columns * rows * 4];
                // Clearing drops the old triangles, so a vertex array of a new length can be
                // assigned without stale indices.
                mesh.Clear();
            }
            Vector3[] vertices = groundVertices;
            DesertGroundGeometry.UpdateVertices(vertices, columns, rows, left, right, bottom, surface, time, geometryChanged);
            Vector2[] uv = rebuild ? new Vector2[vertices.Length] : null;
            Color[] colors = rebuild ? new Color[vertices.Length] : null;
            int[] triangles = rebuild ? new int[columns * rows * 6] : null;
            if (rebuild)
            {
                for (int y = 0; y < rows; y++)
                    for (int x = 0; x < columns; x++)
                    {
                        // Each cell owns four vertices and six indices, as triangles 0-1-2 and
                        // 0-2-3, with corners ordered to match the UVs.
                        int offset = (y * columns + x) * 4; int index = (y * columns + x) * 6;
                        uv[offset] = new Vector2(sandUv.xMin, sandUv.yMin); uv[offset + 1] = new Vector2(sandUv.xMin, sandUv.yMax);
                        uv[offset + 2] = new Vector2(sandUv.xMax, sandUv.yMax); uv[offset + 3] = new Vector2(sandUv.xMax, sandUv.yMin);
                        for (int corner = 0; corner < 4; corner++) { colors[offset + corner] = new Color(.78f, .70f, .57f, 1f); }
                        triangles[index] = offset; triangles[index + 1] = offset + 1; triangles[index + 2] = offset + 2;
                        triangles[index + 3] = offset; triangles[index + 4] = offset + 2; triangles[index + 5] = offset + 3;
                    }
            }
            mesh.vertices = vertices;
            // UVs, colours and triangles are set only on rebuild; the mesh keeps them while later
            // vertex arrays have the same length.
            if (rebuild) { mesh.uv = uv; mesh.colors = colors; mesh.triangles = triangles; }
            if (geometryChanged)
            {
                // Bounds come from the extents rather than the animated vertices, and are reset
                // only when the extents change.
                mesh.bounds = DesertGroundGeometry.BoundsFor(left, right, bottom, surface);
                groundLeft = left; groundRight = right; groundBottom = bottom; groundSurface = surface;
            }
        }
        /// <summary>
        /// Uses GUI calls, so it belongs in an OnGUI pass; the try/finally restores GUI colour and
        /// depth even if drawing throws.
        /// </summary>
        public void DrawLighting(DesertRuntime owner)
        {
            if (overlay == null) { return; }
            Color was = GUI.color; int depth = GUI.depth;
            GUI.depth = 1000; GUI.color = Color.white;
            try
            {
                if (heat != null) { heat.DrawMirage(); }
                // Stretches the coarse grid over the whole screen with alpha blending; the
                // bilinear filter set in Create smooths the cells.
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), overlay, ScaleMode.StretchToFill, true);
            }
            finally { GUI.color = was; GUI.depth = depth; }
        }
        /// <summary>
        /// Null checks cover scene objects already destroyed; textures, sprite, materials and mesh
        /// belong to no GameObject, so they are destroyed one by one.
        /// </summary>
        public void Dispose()
        {
            foreach (Renderer renderer in hidden) { if (renderer != null) { renderer.enabled = true; } }
            hidden.Clear();
            foreach (Behaviour behaviour in disabled) { if (behaviour != null) { behaviour.enabled = true; } }
            disabled.Clear();
            if (camera != null) { camera.backgroundColor = oldClear; }
            if (heat != null) { heat.enabled = false; UnityEngine.Object.Destroy(heat); }
            if (sky != null) { UnityEngine.Object.Destroy(sky.gameObject); }
            if (ground != null) { UnityEngine.Object.Destroy(ground.gameObject); }
            foreach (UnityEngine.Object o in new UnityEngine.Object[] { backdrop, overlay, sprite, skyMaterial, sandMaterial, mesh }) { if (o != null) { UnityEngine.Object.Destroy(o); } }
        }
    }

    public static class DesertShadow
    {
        /// <summary>
        /// Clamps to 0..1 and applies smoothstep; e.g. 0.25 gives 0.15625 and 0.5 gives 0.5.
        /// </summary>
        public static float Smooth(float value)
        {
            value = Math.Max(0f, Math.Min(1f, value));
            return value * value * (3f - 2f * value);
        }

        /// <summary>
        /// Gives 0.5 at the edge and reaches 1 half a feather above it; feather is at least 0.1.
        /// E.g. edge 2, feather 1, y 2.25 gives 0.84375.
        /// </summary>
        private static float Column(float edge, float y, float feather)
        {
            return Smooth((y - edge) / Math.Max(.1f, feather) + .5f);
        }

        /// <summary>
        /// Blurs over five neighbouring edges with weights 1, 2, 3, 2, 1 (sum 9), repeating the end
        /// values at the array bounds.
        /// </summary>
        private static float Sample(float[] edges, int i, float y, float feather)
        {
            float light = 0;
            for (int tap = -2; tap <= 2; tap++)
            {
                light += Column(edges[Math.Max(0, Math.Min(edges.Length - 1, i + tap))], y, feather) * (3 - Math.Abs(tap));
            }
            return light / 9f;
        }

        /// <summary>
        /// A null or empty array means fully lit. u maps onto edge indices and blends the two
        /// nearest samples; e.g. 5 edges and u 0.6 give position 2.4, weighting sample 2 by 0.6 and
        /// sample 3 by 0.4.
        /// </summary>
        public static float Exposure(float[] edges, float u, float y, float feather)
        {
            if (edges == null || edges.Length == 0) { return 1f; }
            float position = Math.Max(0f, Math.Min(1f, u)) * (edges.Length - 1);
            int a = (int)position, b = Math.Min(a + 1, edges.Length - 1);
            return Sample(edges, a, y, feather) * (1 - (position - a)) + Sample(edges, b, y, feather) * (position - a);
        }
    }
}
