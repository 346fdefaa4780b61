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
    public sealed class DesertSceneVisuals
    {
        private Texture2D backdrop;
        private readonly List<Renderer> hidden = new List<Renderer>();
        private readonly List<Behaviour> disabled = new List<Behaviour>();
        private Texture2D overlay;
        private readonly Color32[] pixels = new Color32[36 * 64];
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
        private Vector3[] groundVertices;
        private int groundColumns;
        private int groundRows;
        private float groundLeft;
        private float groundRight;
        private float groundBottom;
        private float groundSurface;
        private float visualAge = -1f;

        public void Create(Camera cam, DesertRuntime owner)
        {
            camera = cam; oldClear = cam.backgroundColor;
            using (Stream stream = typeof(DesertRuntime).Assembly.GetManifestResourceStream("BelteVo.Desert.png"))
            using (MemoryStream raw = new MemoryStream())
            {
                stream.CopyTo(raw); backdrop = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                Type conversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true);
                MethodInfo loadImage = conversion.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                // LoadImage is reached through reflection. GetType with true throws if the module
                // cannot be found, and a false result means the bytes did not decode.
                if (!(bool)loadImage.Invoke(null, new object[] { backdrop, raw.ToArray(), false })) throw new InvalidDataException("Fundo de deserto invalido");
            }
            sprite = Sprite.Create(backdrop, new Rect(0, 0, backdrop.width, backdrop.height), new Vector2(.5f, .5f), 100f);
            GameObject skyObject = new GameObject("_MelvolinDesertBackdrop"); skyObject.transform.SetParent(cam.transform, false);
            skyObject.layer = VisibleLayer(cam);
            sky = skyObject.AddComponent<SpriteRenderer>(); sky.sprite = sprite;
            // Queue 1000 and the minimum sorting order make the sky draw before everything else.
            skyMaterial = new Material(SurfaceSkin.Material) { name = "MELVOLIN desert background pass", renderQueue = 1000 };
            sky.sharedMaterial = skyMaterial; sky.sortingOrder = -32768;
            cam.backgroundColor = new Color(1f, .69f, .27f, 1f);
            Sprite sand = MelvolinSprites.Get("areia_rectangle"); Rect r = sand.textureRect;
            sandUv = new Rect((r.x + r.width * .22f) / sand.texture.width, (r.y + r.height * .27f) / sand.texture.height, r.width * .56f / sand.texture.width, r.height * .46f / sand.texture.height);
            sandMaterial = new Material(SurfaceSkin.Material) { name = "MELVOLIN dark quicksand", mainTexture = sand.texture };
            GameObject groundObject = new GameObject("_MelvolinQuicksandForeground");
            groundObject.layer = VisibleLayer(cam);
            ground = groundObject.AddComponent<MeshRenderer>(); ground.sharedMaterial = sandMaterial;
            // The Player sorting layer with order 32000 draws the quicksand over the players.
            ground.sortingLayerName = "Player"; ground.sortingOrder = 32000;
            decorations = SandDecorations.Floor(groundObject.transform, groundObject.layer);
            mesh = new Mesh { name = "MELVOLIN non-colliding quicksand overlay" }; mesh.MarkDynamic(); groundObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            overlay = new Texture2D(64, 36, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            heat = cam.gameObject.AddComponent<DesertHeatEffect>();
            heat.Bind(cam, owner); heat.enabled = false;
            HideNativeBackdrop();
        }
        private static int VisibleLayer(Camera cam)
        {
            // Picks the lowest layer this camera renders so the created objects are visible to it.
            // Falls back to 0 when the mask is empty.
            for (int bit = 0; bit < 32; bit++)
            {
                if ((cam.cullingMask & (1 << bit)) != 0)
                {
                    return bit;
                }
            }
            return 0;
        }
        public void HideNativeBackdrop()
        {
            foreach (Renderer renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                // Skips objects created here, and also platforms and players.
                if (!renderer.enabled || renderer.gameObject.name.StartsWith("_Melvolin")) { continue; }
                if (renderer.GetComponentInParent<StickyRoundedRectangle>() != null || renderer.GetComponentInParent<PlayerBody>() != null) { continue; }
                string path = renderer.gameObject.name.ToLowerInvariant();
                Transform parent = renderer.transform.parent;
                for (int ancestor = 0; ancestor < 3 && parent != null; ancestor++, parent = parent.parent) { path += "/" + parent.gameObject.name.ToLowerInvariant(); }
                if (path.Contains("_melvolin")) { continue; }
                string shader = renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null ? renderer.sharedMaterial.shader.name.ToLowerInvariant() : "";
                int water = LayerMask.NameToLayer("Water");
                // Only renderers disabled here are recorded, so Dispose re-enables exactly those.
                if (shader.Contains("water") || shader.Contains("ocean") || (water >= 0 && renderer.gameObject.layer == water) || path.Contains("background") || path.Contains("sky") || path.Contains("cloud") || path.Contains("water") || path.Contains("wave") || path.Contains("mountain")) { hidden.Add(renderer); renderer.enabled = false; }
            }
            foreach (WaterWaves waves in UnityEngine.Object.FindObjectsOfType<WaterWaves>())
            {
                // Components that were already off are not recorded, so Dispose will not switch
                // them on.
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
        public void Update(Camera cam, DesertRuntime owner, BoplFixedMath.Fix floor)
        {
            // The larger of the two fit ratios is used so the sprite always covers the whole view,
            // cropping one axis instead of leaving bars. For example, ortho size 5 at 16:9 gives a
            // 10 x 17.8 view.
            float height = 2f * cam.orthographicSize; float scale = Mathf.Max(height / sprite.bounds.size.y, height * cam.aspect / sprite.bounds.size.x);
            // Sits 85% of the way from the near to the far clip plane, in the camera's local
            // space, so it stays behind the scene while the camera moves.
            sky.transform.localPosition = new Vector3(0, 0, cam.nearClipPlane + (cam.farClipPlane - cam.nearClipPlane) * .85f);
            sky.transform.localScale = new Vector3(scale, scale, 1f); heat.enabled = DesertRuntime.HeatActive; heat.RefreshCapture();
            // Skips everything below, including the ground, the decorations and the lighting
            // overlay, until HeatTime has moved at least 0.055 from the last build. visualAge
            // starts at -1 so the first call always builds.
            float age = owner.HeatTime; if (Mathf.Abs(age - visualAge) < .055f && visualAge >= 0f) { return; } visualAge = age; BuildGround(cam, (float)floor, age);
            decorations.SynchronizeFloor((float)SceneBounds.BlastZone_XMin, (float)SceneBounds.BlastZone_XMax, (float)floor);
            float heatStrength = owner.HeatIntensity;
            for (int row = 0; row < 36; row++)
                for (int column = 0; column < 64; column++)
                {
                    float u = (column + .5f) / 64f, depth = (row + .5f) / 36f;
                    float exposure = owner.Exposure(u, depth);
                    float heatLight = exposure * (.022f + heatStrength * .045f);
                    float shadow = (1f - exposure) * .090f;
                    float alpha = heatLight + shadow;
                    Color colour = new Color(1f, .58f, .20f), night = new Color(.15f, .15f, .23f);
                    // Warm and night colours are weighted by their share of alpha. Alpha 0 returns
                    // clear so there is no division by zero. At most alpha is .067, reached with
                    // exposure 1 and strength 1.
                    Color blend = alpha > 0 ? (colour * heatLight + night * shadow) / alpha : Color.clear; blend.a = alpha;
                    pixels[row * 64 + column] = blend;
                }
            overlay.SetPixels32(pixels); overlay.Apply(false, false);
        }
        private void BuildGround(Camera cam, float surface, float time)
        {
            float visibleWidth = cam.orthographicSize * 2f * cam.aspect;
            float left = cam.transform.position.x - visibleWidth * .5f - 4f;
            float right = left + visibleWidth + 8f;
            float bottom = Mathf.Min(cam.transform.position.y - cam.orthographicSize - 4f, surface - 12f);
            // Edges snap to a 3-unit grid, so panning the camera inside one cell leaves left and
            // right unchanged and geometryChanged false.
            left = Mathf.Floor(left / 3f) * 3f; right = Mathf.Ceil(right / 3f) * 3f;
            // Bottom is snapped to whole 2.4-unit rows measured down from the surface. For
            // example, surface 0 and bottom -13 give floor(-5.42) = -6 rows, so bottom becomes
            // -14.4.
            bottom = surface + Mathf.Floor((bottom - surface) / 2.4f) * 2.4f;
            // The clamps cap the mesh at 150 x 64 cells, which is 38400 vertices.
            int columns = Mathf.Clamp(Mathf.CeilToInt((right - left) / 3f), 1, 150);
            int rows = Mathf.Clamp(Mathf.CeilToInt((surface - bottom) / 2.4f), 1, 64);
            // Buffers are reallocated only when the cell count changes. Otherwise the vertices are
            // rewritten in place and the existing uv, colours and triangles stay on the mesh.
            bool rebuild = groundVertices == null || groundColumns != columns || groundRows != rows;
            bool geometryChanged = rebuild || groundLeft != left || groundRight != right || groundBottom != bottom || groundSurface != surface;
            if (rebuild)
            {
                groundColumns = columns; groundRows = rows;
                groundVertices = new Vector3[columns * rows * 4];
                // Clear runs before the resized arrays go in, so the old triangle indices never
                // point past the new vertex count.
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
                        // Each cell owns four vertices and six indices, drawn as triangles (0,1,2)
                        // and (0,2,3).
                        int offset = (y * columns + x) * 4; int index = (y * columns + x) * 6;
                        uv[offset] = new Vector2(sandUv.xMin, sandUv.yMin); uv[offset + 1] = new Vector2(sandUv.xMin, sandUv.yMax);
                        uv[offset + 2] = new Vector2(sandUv.xMax, sandUv.yMax); uv[offset + 3] = new Vector2(sandUv.xMax, sandUv.yMin);
                        for (int corner = 0; corner < 4; corner++) { colors[offset + corner] = new Color(.78f, .70f, .57f, 1f); }
                        triangles[index] = offset; triangles[index + 1] = offset + 1; triangles[index + 2] = offset + 2;
                        triangles[index + 3] = offset; triangles[index + 4] = offset + 2; triangles[index + 5] = offset + 3;
                    }
            }
            // Vertices are assigned before triangles on a rebuild, so every index the triangles
            // use already exists.
            mesh.vertices = vertices;
            if (rebuild) { mesh.uv = uv; mesh.colors = colors; mesh.triangles = triangles; }
            if (geometryChanged)
            {
                mesh.bounds = DesertGroundGeometry.BoundsFor(left, right, bottom, surface);
                groundLeft = left; groundRight = right; groundBottom = bottom; groundSurface = surface;
            }
        }
        public void DrawLighting(DesertRuntime owner)
        {
            if (overlay == null) { return; }
            // GUI colour and depth are global and are restored in finally even if drawing throws.
            Color was = GUI.color; int depth = GUI.depth;
            GUI.depth = 1000; GUI.color = Color.white;
            try
            {
                if (heat != null) { heat.DrawMirage(); }
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), overlay, ScaleMode.StretchToFill, true);
            }
            finally { GUI.color = was; GUI.depth = depth; }
        }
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
            // Textures, sprites, materials and meshes created at runtime are not freed with their
            // GameObjects and must be destroyed here.
            foreach (UnityEngine.Object o in new UnityEngine.Object[] { backdrop, overlay, sprite, skyMaterial, sandMaterial, mesh }) { if (o != null) { UnityEngine.Object.Destroy(o); } }
        }
    }

    public static class DesertShadow
    {
        public static float Smooth(float value)
        {
            value = Math.Max(0f, Math.Min(1f, value));
            return value * value * (3f - 2f * value);
        }

        private static float Column(float edge, float y, float feather)
        {
            // The feather is floored at .1. Light is 0.5 exactly at the edge and reaches full 1
            // half a feather above it.
            return Smooth((y - edge) / Math.Max(.1f, feather) + .5f);
        }

        private static float Sample(float[] edges, int i, float y, float feather)
        {
            float light = 0;
            for (int tap = -2; tap <= 2; tap++)
            {
                // Five taps weighted 1,2,3,2,1, which sum to 9. Indices are clamped so the end
                // columns repeat.
                light += Column(edges[Math.Max(0, Math.Min(edges.Length - 1, i + tap))], y, feather) * (3 - Math.Abs(tap));
            }
            return light / 9f;
        }

        public static float Exposure(float[] edges, float u, float y, float feather)
        {
            // With no edges data the point is treated as fully lit.
            if (edges == null || edges.Length == 0) { return 1f; }
            // Blends the two nearest columns linearly. For example, u .5 with 5 edges gives
            // position 2, so column 2 is used alone.
            float position = Math.Max(0f, Math.Min(1f, u)) * (edges.Length - 1);
            int a = (int)position, b = Math.Min(a + 1, edges.Length - 1);
            return Sample(edges, a, y, feather) * (1 - (position - a)) + Sample(edges, b, y, feather) * (position - a);
        }
    }

    public sealed class GrassCamouflage : MonoBehaviour
    {
        private SlimeController slime;
        private readonly GrassHideClock clock = new GrassHideClock();
        private static bool logged;
        private BoplFixedMath.Fix rustleTimer;

        public static void EnsurePostfix(SlimeController __instance)
        {
            // Only spawned, live slimes get a component, and only once each.
            if (__instance == null || __instance.IsDestroyed || !__instance.HasSpawned)
            {
                return;
            }
            if (__instance.GetComponent<GrassCamouflage>() == null)
            {
                GrassCamouflage component = __instance.gameObject.AddComponent<GrassCamouflage>();
                component.slime = __instance;
                actors.Add(component);
            }
        }

        private static readonly List<GrassCamouflage> actors = new List<GrassCamouflage>();

        public static void TickPostfix(BoplFixedMath.Fix deltaTime)
        {
            if (GameSessionHandler.GameIsPaused)
            {
                return;
            }
            // Iterates in reverse so dead entries can be removed in place.
            for (int index = actors.Count - 1; index >= 0; index--)
            {
                GrassCamouflage component = actors[index];
                if (component == null || component.slime == null || component.slime.IsDestroyed)
                {
                    actors.RemoveAt(index);
                    continue;
                }
                try
                {
                    component.Tick(deltaTime);
                }
                catch (Exception e)
                {
                    // Only the first exception is logged, so a repeating failure does not flood
                    // the log.
                    if (!logged && BelteVo.MelvolinPlugin.Log != null) { BelteVo.MelvolinPlugin.Log.LogError("MELVOLIN camuflagem: " + e); }
                    logged = true;
                }
            }
        }

        private void Tick(BoplFixedMath.Fix dt)
        {
            if (GameSessionHandler.HasGameEnded() || !slime.HasSpawned || !slime.gameObject.activeInHierarchy)
            {
                // Feeding the clock false with zero time resets it while the slime is out of play.
                clock.Tick(false, false, BoplFixedMath.Fix.Zero);
                return;
            }
            PlayerPhysics physics = slime.GetComponent<PlayerPhysics>();
            Player player = PlayerHandler.Get().GetPlayer(slime.GetPlayerId());
            dt = GameTime.FixedDeltaTime(slime.GetPlayerId(), dt);
            // A stopped or frozen local clock skips this tick without touching the clock or the
            // rustle.
            if (dt <= BoplFixedMath.Fix.Zero) { return; }
            RootTerrain ground = physics != null && physics.IsGrounded() ? RootTerrain.From(physics.getAttachedGround()) : null;
            // Still means input under .05 in magnitude, ground speed under .08, and not punching
            // or hooking.
            bool still = player != null && Vec2.SqrMagnitude(player.InputVector()) < 0.05M * 0.05M && physics != null && BoplFixedMath.Fix.Abs(physics.groundedSpeed) < 0.08M &&
                slime.getCurrentState() != SlimeController.State.punching && slime.getCurrentState() != SlimeController.State.hook;
            MelvolinMapData.SurfaceOptions effects = ground == null ? null : SurfaceTuning.Get(ground.GetComponent<StickyRoundedRectangle>());
            clock.Tick(ground != null && (effects == null || effects.RootCamouflage) && ground.Covered(physics), still, dt);
            // A rustle plays every 0.6 while the fade is in progress but not complete. The timer
            // resets to zero, so the next fade rustles at once.
            if (clock.Fade > 0 && !clock.Hidden)
            {
                rustleTimer -= dt;
                if (rustleTimer <= 0)
                {
                    SurfaceAudio.PlayLeaves(slime.gameObject);
                    rustleTimer = 0.6M;
                }
            }
            else
            {
                rustleTimer = BoplFixedMath.Fix.Zero;
            }
            PlayerCollision body = slime.GetActivePlayerCollision();
            SpriteRenderer renderer = slime.gameObject.activeInHierarchy ? slime.GetPlayerSprite() : body == null ? null : body.GetComponentInChildren<SpriteRenderer>();
            if (renderer != null && player != null) { Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, renderer); }
        }

        public static bool Hidden(int playerId)
        {
            foreach (GrassCamouflage actor in actors)
            {
                // An inactive slime never counts as hidden.
                if (actor != null && actor.slime != null && !actor.slime.IsDestroyed && actor.slime.gameObject.activeInHierarchy && actor.slime.GetPlayerId() == playerId && actor.clock.Hidden)
                {
                    return true;
                }
            }
            return false;
        }

        public static void AlphaPostfix(Player player, SpriteRenderer spriteRen)
        {
            if (player == null || spriteRen == null) { return; }
            foreach (GrassCamouflage actor in actors)
            {
                if (actor != null && actor.slime != null && !actor.slime.IsDestroyed && actor.slime.GetPlayerId() == player.Id)
                {
                    Color colour = spriteRen.color;
                    // Fade 1 makes the sprite fully transparent. The fade multiplies onto the
                    // alpha already set by the game.
                    colour.a *= 1f - (float)actor.clock.Fade;
                    spriteRen.color = colour;
                    return;
                }
            }
        }

        private void OnDestroy() { actors.Remove(this); }
    }

    public static class HeatCaptureOrientation
    {
        /// <summary>
        /// Flips a bottom-origin coordinate for backends whose textures start at the top, and
        /// negates the height to match.
        /// </summary>
        public static float Start(float bottom, bool topOrigin) { return topOrigin ? 1f - bottom : bottom; }
        public static float Height(float height, bool topOrigin) { return topOrigin ? -height : height; }
    }

    public static class HeatMeshPolicy
    {
        /// <summary>
        /// 7 x 49 = 343 shared grid vertices, but 4 x 6 x 48 = 1152 are submitted because each cell
        /// has its own four.
        /// </summary>
        public const int Columns = 6, Rows = 48, VertexCount = (Columns + 1) * (Rows + 1), SubmittedVertices = 4 * Columns * Rows;
        /// <summary>
        /// Time moving backwards forces a refresh, otherwise refreshes run at most 30 times a
        /// second or on a strength jump.
        /// </summary>
        public static bool NeedsRefresh(float time, float previous, float strength, float lastStrength, bool flipped) { return flipped || time < previous || time - previous >= 1f / 30f || Math.Abs(strength - lastStrength) > .06f; }
        public static float SampleU(float u, float v, float time, float strength, float exposure)
        {
            // The distortion ramps to zero within 1/30 of either side so the image edges stay
            // pinned.
            float edge = Math.Max(0, Math.Min(1, Math.Min(u, 1 - u) * 30f));
            float distortion = DesertHeatVisual.Offset(u, v, time) * strength * exposure * edge;
            return Math.Max(0, Math.Min(1, u + distortion));
        }
    }

    public static class HeatMiragePolicy
    {
        public const int Bands = 128, MaxWidth = 1600, MaxHeight = 900;
        public const float HudMargin = .06f;
        private static float Clamp(float x, float a, float b) { return Math.Max(a, Math.Min(b, x)); }
        private static float Smooth(float x) { x = Clamp(x, 0, 1); return x * x * (3 - 2 * x); }
        public static float Envelope(float v, float strength, float exposure)
        {
            // Exposure keeps at least 30% of the effect. The effect fades in over v .06 to .14 to
            // spare the HUD margin and fades out over .86 to .94.
            return Clamp(strength, 0, 1) * (.30f + .70f * Clamp(exposure, 0, 1)) *
                (1 - .50f * v) * Smooth((v - HudMargin) / .08f) * Smooth((.94f - v) / .08f);
        }
        public static float OffsetU(float v, float time, float strength, float exposure)
        {
            double y = v - time * .13;
            double heat = Math.Sin(y * 28 + Math.Sin(y * 9 + time * .6) * .65);
            double detail = Math.Sin(y * 57 + time * .8);
            return (float)(heat * .0062 + detail * .0018) * Envelope(v, strength, exposure);
        }
        public static float OffsetV(float v, float time, float strength, float exposure)
        {
            double y = v - time * .13;
            return (float)(Math.Sin(y * 23 + time * 1.7) * .0014 + Math.Sin(y * 49 - time * .5) * .0005) * Envelope(v, strength, exposure);
        }
        public static float SourceV(int band, float time, float strength, float exposure)
        {
            float v = 1 - (band + .5f) / Bands;
            // Clamped one band short of the top so a band never samples past the capture.
            return Clamp(1 - (band + 1f) / Bands + OffsetV(v, time, strength, exposure), 0f, 1f - 1f / Bands);
        }
        /// <summary>
        /// Rounds band edges to pixels. For example, band 1 at height 900 gives 7.03, so pixel 7.
        /// </summary>
        public static int PixelBoundary(int band, int height) { return (int)Math.Round((double)band * height / Bands, MidpointRounding.AwayFromZero); }
        private static double Scale(int w, int h)
        {
            // Downscale only, never above 1. For example, 3200x1800 gives 0.5, for a 1600x900
            // capture.
            return Math.Min(1, Math.Min(MaxWidth / (double)Math.Max(1, w), MaxHeight / (double)Math.Max(1, h)));
        }
        public static int CaptureWidth(int w, int h) { return Math.Max(1, (int)Math.Round(Math.Max(1, w) * Scale(w, h))); }
        public static int CaptureHeight(int w, int h) { return Math.Max(1, (int)Math.Round(Math.Max(1, h) * Scale(w, h))); }
        public static bool NeedsRefresh(float time, float previous, float strength, float previousStrength) { return time < previous || time - previous >= 1 / 30f || Math.Abs(strength - previousStrength) > .04f; }
    }

    public sealed class JumpScope
    {
        public BoplFixedMath.Fix Strength;
        public bool Restored;
    }

    public static class LandingPolicy
    {
        public static BoplFixedMath.Fix BurstStrength(BoplFixedMath.Fix distance, BoplFixedMath.Fix radius)
        {
            // Outside the radius, or with no radius, there is no burst.
            if (radius <= BoplFixedMath.Fix.Zero || distance > radius) { return BoplFixedMath.Fix.Zero; }
            BoplFixedMath.Fix distanceShare = BoplFixedMath.Fix.One - distance / radius;
            // Strength runs from 48 at the centre down to 48 x .35 = 16.8 at the edge.
            return 48 * (0.35M + 0.65M * distanceShare);
        }
    }

    public static class LavaAmbient
    {
        private sealed class Entry
        {
            public StickyRoundedRectangle Platform;
            public BoplFixedMath.Fix Timer;
        }

        private static readonly List<Entry> Platforms = new List<Entry>();

        public static void Register(StickyRoundedRectangle p)
        {
            // Registering the same platform twice is ignored.
            foreach (Entry item in Platforms) { if (item.Platform == p) { return; } }
            Platforms.Add(new Entry { Platform = p, Timer = BoplFixedMath.Fix.Zero });
        }

        public static void Tick(BoplFixedMath.Fix dt)
        {
            if (GameSessionHandler.HasGameEnded()) { return; }
            dt *= GameTime.PlayerTimeScale; if (dt <= BoplFixedMath.Fix.Zero) { return; }
            for (int index = Platforms.Count - 1; index >= 0; index--)
            {
                Entry item = Platforms[index]; StickyRoundedRectangle p = item.Platform;
                if (p == null || p.IsDestroyed) { Platforms.RemoveAt(index); continue; }
                // Inactive platforms keep their timer and resume where they stopped.
                if (!p.gameObject.activeInHierarchy) { continue; }
                item.Timer -= dt; if (item.Timer > BoplFixedMath.Fix.Zero) { continue; }
                // One spark every 0.4 of player-scaled time per platform.
                item.Timer = 0.4M;
                DPhysicsRoundedRect rounded = p.DPhysicsShape();
                Vec2 extents = rounded.CalcExtents();
                // Steps out along the platform's up direction by half-height plus the corner
                // radius to reach its top surface.
                Vec2 normal = p.GetGroundBody().position + p.GetGroundBody().up * (extents.y + rounded.radius);
                SurfaceEffects.Spark(new Vector3((float)normal.x, (float)normal.y, p.transform.position.z), p.GetSpriteRenderer(), (float)extents.x);
            }
        }
    }
}
