/*
 * Handles sand presentation: seeded vegetation sprites on platforms and along a floor, a lowered
 * copy of a player sprite sunk into sand, and the fixed-point arithmetic used for movement on
 * sand. SandDecorationRendering caches, per frame, the lowest sorting order on each sorting layer
 * over all live platforms, so decorations can sort just behind them. SandDecorations builds its
 * layout once per round seed and desert setting, then repositions its sprites from the current
 * platform shape on each Synchronize call. SandSinkingVisual hides the native renderer only while
 * its player stays grounded on the same sand platform, and restores it otherwise.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BelteVo {
    internal static class SandDecorationRendering {
        /// <summary>
        /// Holds the known platforms, filled by a one-time scene scan on the first BehindPlatforms
        /// call and afterwards by the Awake postfix. Destroyed entries are pruned during
        /// recomputation.
        /// </summary>
        static readonly List<StickyRoundedRectangle> platforms = new List<StickyRoundedRectangle>();
        /// <summary>
        /// Maps a sorting layer ID to the lowest sorting order of any platform on that layer. The
        /// map is valid only for the frame stored in frame, and -1 forces a rebuild.
        /// </summary>
        static readonly Dictionary<int, int> orders = new Dictionary<int, int>();
        static bool initialized;
        static int frame = -1;
        internal static void Install(Harmony harmony) {
            harmony.Patch(
                AccessTools.Method(typeof(StickyRoundedRectangle), "Awake"), null,
                new HarmonyMethod(typeof(SandDecorationRendering), "Register"));
        }
        static void Register(StickyRoundedRectangle __instance) {
            // Before the first scan, registration is skipped because that scan will find the
            // platform. Afterwards, resetting frame makes the next query include the new platform.
            if (!initialized || __instance == null) return;
            if (!platforms.Contains(__instance)) platforms.Add(__instance);
            frame = -1;
        }
        internal static void Reset() {
            // Drops every cached platform so the next query rescans the scene.
            platforms.Clear(); orders.Clear(); initialized = false; frame = -1;
        }
        // Compute the group floor without permanent in-between state. The game
        // still repairs fighter occlusion every frame, so a saved floor would
        // become stale once that native group value returned.
        internal static int BehindPlatforms(int layer, int referenceOrder) {
            int now = Time.frameCount;
            if (!initialized) { platforms.AddRange(UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>()); initialized = true; frame = -1; }
            if (frame != now) {
                orders.Clear();
                // Iterates backwards so RemoveAt does not skip entries.
                for (int i = platforms.Count - 1; i >= 0; i--) {
                    StickyRoundedRectangle platform = platforms[i];
                    if (platform == null || platform.IsDestroyed) { platforms.RemoveAt(i); continue; }
                    SpriteRenderer renderer = platform.GetSpriteRenderer(); if (renderer == null) continue;
                    int platformLayer = renderer.sortingLayerID, platformOrder = renderer.sortingOrder;
                    int current;
                    if (!orders.TryGetValue(platformLayer, out current) || platformOrder < current) orders[platformLayer] = platformOrder;
                }
                frame = now;
            }
            int order = referenceOrder;
            int layerMin;
            if (orders.TryGetValue(layer, out layerMin)) order = Math.Min(order, layerMin);
            // Returns one below the smaller of the reference order and the layer minimum, clamped
            // to the short range. For reference 5 and a platform minimum of 2 it returns 1.
            return order > short.MinValue ? (int)Math.Min(short.MaxValue, order - 1L) : short.MinValue;
        }

    }

    /// A modest, deterministic scatter of small vegetation motifs.
    public sealed class SandDecorations {
        /// <summary>
        /// Keeps one pooled renderer per slot; slots at or beyond activeCount stay hidden.
        /// </summary>
        readonly Cover[] covers;
        readonly Transform parent;
        /// <summary>
        /// Mixed with the round seed so each owner gets its own repeatable layout.
        /// </summary>
        readonly int salt;
        readonly bool floor;
        readonly int[] testArt;
        /// <summary>
        /// Stores the round seed and desert flag of the last layout built, which RefreshLayout
        /// compares to skip regeneration.
        /// </summary>
        uint layoutSeed;
        bool hasLayout;
        bool layoutDesert;
        int activeCount;
        /// <summary>
        /// Holds the first live platform renderer found when the floor was created, and supplies
        /// the floor's sorting layer and order.
        /// </summary>
        SpriteRenderer floorReference;
        SandDecorations(Transform parent, int count, int salt, bool floor, int layer, int[] testArt = null) {
            this.parent = parent; this.salt = salt; this.floor = floor;
            covers = new Cover[count]; this.testArt = testArt;
            // Sprites start with art 0 and on layer 0; RefreshLayout assigns the real art straight
            // after.
            for (int i = 0; i < count; i++) {
                SpriteRenderer picture = VegetationVisual.Create(parent, "_MelvolinDesertDecor_" + i, DesertDecorationArt.Get(0));
                picture.gameObject.layer = 0;
                covers[i] = new Cover { Renderer = picture };
            }
            RefreshLayout();
        }

        void RefreshLayout() {
            uint roundSeed = DecorationRoundSeed.Current;
            bool desert = floor || DesertRuntime.Enabled;
            // The layout is rebuilt only when the round seed or the desert mode changes, so
            // positions stay fixed within a round.
            if (hasLayout && layoutSeed == roundSeed && layoutDesert == desert) return;
            // All randomness comes from one generator seeded by the round seed and salt. Draws
            // happen in a fixed order: the count, then per slot the art, flip, size and position.
            // Adding or reordering a draw changes every later choice.
            System.Random random = new System.Random(DecorationRoundSeed.Mix(roundSeed, salt));
            // Floors fill every slot, test art fixes both the count and the art, and platforms ask
            // the policy for a count.
            activeCount = floor ? covers.Length : testArt != null ? testArt.Length : DesertDecorationPolicy.PlatformCount(random, desert);
            for (int index = 0; index < covers.Length; index++) {
                Cover cover = covers[index];
                SpriteRenderer picture = cover.Renderer;
                picture.enabled = index < activeCount;
                if (index >= activeCount) continue;
                int art = testArt != null ? testArt[index] : DesertDecorationPolicy.Art(random, floor, activeCount, desert);
                Sprite sprite = DesertDecorationArt.Get(art);
                picture.sprite = sprite;
                picture.flipX = random.Next(2) == 0;
                Vector3 size = sprite.bounds.size;
                float scale = DesertDecorationPolicy.VisualScale(art, size.x, size.y, DesertDecorationPolicy.SizeVariation(random));
                float width = size.x * scale, height = size.y * scale;
                cover.ScaleX = width / Mathf.Max(.001f, size.x); cover.ScaleY = height / Mathf.Max(.001f, size.y);
                // Art indices 0 to 3 sink by a quarter of their height and 4 to 7 by 35 percent;
                // other art sits on the surface.
                cover.Burial = art < 4 ? height * .25f : art < 8 ? height * .35f : 0;
                // Platform slots are stratified: the slot index plus a jitter between .2 and .8,
                // divided by activeCount, is mapped into -.3 to .3 of the width. With two slots,
                // slot 1 and a draw of .5 give (1 + .2 + .3) / 2 = .75, so U = .15.
                cover.U = floor ? DesertDecorationPolicy.FloorX(index, random, 0, 1)
                    : -.3f + .6f * ((index + .2f + (float)random.NextDouble() * .6f) / Math.Max(1, activeCount));
            }
            layoutSeed = roundSeed; layoutDesert = desert; hasLayout = true;
        }

        void SynchronizeVisibility() {
            for (int i = 0; i < covers.Length; i++) {
                SpriteRenderer picture = covers[i].Renderer;
                bool shouldShow = i < activeCount;
                // Writes enabled only when it differs from the target state.
                if (picture != null && picture.enabled != shouldShow) picture.enabled = shouldShow;
            }
        }

        /// <summary>
        /// Holds per-slot layout: U is a horizontal fraction of the platform width or floor span,
        /// and Burial is a downward offset applied below the surface.
        /// </summary>
        sealed class Cover {
            public SpriteRenderer Renderer;
            public float U, ScaleX, ScaleY, Burial;
        }

        public static SandDecorations Platform(StickyRoundedRectangle platform) {
            Vec2 center = platform.DPhysicsShape().GetRoundedRect().Pos();
            MelvolinSurface surface = platform.GetComponent<MelvolinSurface>();
            // Salting by the platform centre gives each platform a different but repeatable
            // scatter, and a MelvolinSurface can supply fixed test art.
            return new SandDecorations(platform.transform, DesertDecorationPolicy.PlatformSlots, DesertDecorationPolicy.Seed((float)center.x, (float)center.y), false, platform.gameObject.layer, surface != null ? surface.DecorationTest : null);
        }
        public static SandDecorations Floor(Transform parent, int layer) {
            SandDecorations decorations = new SandDecorations(parent, DesertDecorationPolicy.FloorCount, 0x51A790, true, layer);
            foreach (StickyRoundedRectangle platform in UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>())
                if (platform != null && !platform.IsDestroyed && platform.GetSpriteRenderer() != null) { decorations.floorReference = platform.GetSpriteRenderer(); break; }
            return decorations;
        }

        public void Synchronize(StickyRoundedRectangle platform, SpriteRenderer native) {
            RefreshLayout();
            SynchronizeVisibility();
            // Visibility is already synchronized here, so with no active slots every decoration
            // stays hidden.
            if (activeCount == 0) {
                return;
            }
            DPhysicsRoundedRect shape = platform.DPhysicsShape();
            Vec2 extents = shape.CalcExtents(), center = shape.GetRoundedRect().Pos();
            Vector3 scale = parent.lossyScale;
            // The absolute lossy scale, kept above a tiny minimum, converts world offsets into the
            // parent's local units without dividing by zero or mirroring.
            float worldWidth = Mathf.Max(.0001f, Mathf.Abs(scale.x));
            float worldHeight = Mathf.Max(.0001f, Mathf.Abs(scale.y));
            // Computes the full width of the rounded rectangle: its extents plus the corner radius
            // on each side.
            float width = 2f * (float)(extents.x + shape.radius);
            Vector3 surfaceCenter = parent.InverseTransformPoint(
                new Vector3((float)center.x, (float)center.y, parent.position.z));
            int layer = native.sortingLayerID;
            // Decorations draw one order below the lowest platform on the native renderer's layer,
            // or below the native order if that is lower.
            int platformOrder = SandDecorationRendering.BehindPlatforms(layer, native.sortingOrder);
            for (int index = 0; index < activeCount; index++) {
                Cover cover = covers[index];
                float localX = cover.U * width;
                // Takes the top of the rounded surface at this x, then lowers it by a fixed .07
                // and the slot's burial so the sprite base sits inside the surface.
                float surfaceY = DesertDecorationPolicy.Top(localX, (float)extents.x, (float)extents.y, (float)shape.radius);
                float visualY = surfaceY - .07f - cover.Burial;
                VegetationVisual.SynchronizeDecoration(cover.Renderer,
                    surfaceCenter + new Vector3(localX / worldWidth, visualY / worldHeight, .01f),
                    cover.ScaleX, cover.ScaleY, worldWidth, worldHeight, native, layer, platformOrder);
            }
        }

        public void SynchronizeFloor(float left, float right, float height) {
            RefreshLayout();
            SynchronizeVisibility();
            // Without a reference platform, the Default layer and order 0 are used.
            int layer = floorReference != null ? floorReference.sortingLayerID : SortingLayer.NameToID("Default");
            int platformOrder = SandDecorationRendering.BehindPlatforms(layer, floorReference != null ? floorReference.sortingOrder : 0);
            Vector3 scale = parent.lossyScale;
            float worldWidth = Mathf.Max(.0001f, Mathf.Abs(scale.x)), worldHeight = Mathf.Max(.0001f, Mathf.Abs(scale.y));
            for (int index = 0; index < activeCount; index++) {
                Cover cover = covers[index];
                // U interpolates between left and right; the point is built in world space and
                // then converted into the parent's local space.
                Vector3 point = parent.InverseTransformPoint(new Vector3(Mathf.Lerp(left, right, cover.U), height - .07f - cover.Burial, .01f));
                VegetationVisual.SynchronizeDecoration(cover.Renderer, point, cover.ScaleX, cover.ScaleY, worldWidth, worldHeight, floorReference, layer, platformOrder);
            }
        }
    }

    /// Presentational copy of a player's sand-floor sprite.  Physics keeps the
    /// native transform; the copy is lowered by the amount the proportional
    /// attachment has pushed the player into the heap.
    public sealed class SandSinkingVisual : MonoBehaviour {
        /// <summary>
        /// original is the player's native renderer, and picture is the child copy drawn in its
        /// place.
        /// </summary>
        SpriteRenderer original, picture;
        StickyRoundedRectangle sand;
        Vector3 outward;
        float depth;
        /// <summary>
        /// hidden marks that original has been disabled, and previousEnabled holds its prior state
        /// so it can be restored exactly.
        /// </summary>
        bool hidden, previousEnabled;
        PlayerPhysics physics;

        public void Set(SpriteRenderer sprite, StickyRoundedRectangle platform, Vector3 normal, float amount) {
            // Switching to another sprite first hands the old one back and drops its copy, so a
            // fresh copy is built under the new renderer.
            if (original != sprite) {
                Restore();
                if (picture != null) Destroy(picture.gameObject);
                picture = null;
            }
            physics = GetComponent<PlayerPhysics>();
            original = sprite; sand = platform; outward = normal; depth = amount;
        }
        public void Clear() { depth = 0; sand = null; Restore(); }

        void LateUpdate() {
            // If any of these checks fails, the native sprite is restored and nothing is drawn.
            // That covers depth under .001, an inactive or ungrounded player, and a player
            // grounded on another platform.
            if (original == null || sand == null || sand.IsDestroyed || depth <= .001f || physics == null
                    || !physics.gameObject.activeInHierarchy || !physics.IsGrounded()
                    || physics.getAttachedGround() != sand) { Restore(); return; }
            if (picture == null) {
                GameObject child = new GameObject("_SandSinkingPicture");
                child.transform.SetParent(original.transform, false);
                picture = child.AddComponent<SpriteRenderer>();
            }
            // Captures the original enabled state only on the first hidden frame; later frames
            // would read the false written below.
            if (!hidden) { previousEnabled = original.enabled; hidden = true; }
            original.enabled = false;
            // The copy follows the original's former visibility, so a sprite that was hidden stays
            // hidden.
            picture.enabled = previousEnabled;
            // Copy the renderer state and presented local transform,
            // including flips, colour and material.
            picture.sprite = original.sprite;
            picture.sharedMaterial = original.sharedMaterial;
            picture.color = original.color;
            picture.flipX = original.flipX;
            picture.flipY = original.flipY;
            SpriteRenderer surface = sand.GetSpriteRenderer();
            picture.sortingLayerID = surface.sortingLayerID;
            // Sits one order below the sand sprite so the heap covers the sunken part.
            picture.sortingOrder = surface.sortingOrder - 1;
            // Offsets the copy by depth along -outward, converted into the original's local space
            // so the parent's rotation and scale are accounted for.
            picture.transform.localPosition = original.transform.InverseTransformVector(-outward * depth);
        }
        void Restore() {
            if (hidden && original != null) original.enabled = previousEnabled;
            if (picture != null) picture.enabled = false;
            hidden = false;
        }
        void OnDisable() { Restore(); }
        void OnDestroy() { Restore(); if (picture != null) Destroy(picture.gameObject); }
    }

    /// Pure deterministic movement policy used by the physics patches.
    public static class SlipMath {
        /// <summary>
        /// Only opposite signs count as reversing; a zero speed or direction does not.
        /// </summary>
        public static bool IsReversing(Fix speed, Fix direction) { return speed * direction < Fix.Zero; }
        public static Fix Acceleration(Fix original, Fix speed, Fix direction, Fix reverseTraction) {
            return IsReversing(speed, direction) ? original * reverseTraction : original;
        }
        public static Fix SandSpeed(Fix original, Fix multiplier) { return Fix.Max(Fix.Zero, original * multiplier); }
        /// <summary>
        /// Moves speed toward target by at most acceleration times deltaTime without overshooting,
        /// and negative inputs count as zero. Speed 2, target 5, acceleration 10 and deltaTime .1
        /// give maxStep 1 and return 3.
        /// </summary>
        public static Fix StepTowards(Fix speed, Fix target, Fix acceleration, Fix deltaTime) {
            Fix maxStep = Fix.Max(Fix.Zero, acceleration) * Fix.Max(Fix.Zero, deltaTime);
            if (target < speed) return Fix.Max(target, speed - maxStep);
            return Fix.Min(target, speed + maxStep);
        }
        /// <summary>
        /// Returns the fraction of velocity kept after drag over deltaTime, clamped to 0..1. Drag 2
        /// over .1 keeps .8, and drag 20 keeps 0.
        /// </summary>
        public static Fix Retention(Fix drag, Fix deltaTime) {
            return Fix.Clamp(Fix.One - drag * Fix.Max(deltaTime, Fix.Zero), Fix.Zero, Fix.One);
        }
        public static Fix SlopeDelta(Fix acceleration, Fix normalX, Fix gravityModifier, Fix deltaTime) {
            // A negative deltaTime yields zero, and the sign follows acceleration times normalX.
            return acceleration * normalX * gravityModifier * Fix.Max(deltaTime, Fix.Zero);
        }
    }
}
