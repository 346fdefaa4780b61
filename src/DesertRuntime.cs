/*
 * Runs one desert session as a singleton. Configure replaces any previous instance, moves the
 * global water height far below, and keeps the old value as the sand floor. The simulation step
 * advances the heat cycle. LateUpdate lazily builds scene visuals and refreshes lighting, backdrop
 * and audio on timers, and OnGUI draws the lighting. Dispose restores the water height and clears
 * quicksand state once, whether it is reached through Configure or OnDestroy.
 */
using BoplFixedMath;
using UnityEngine;

namespace BelteVo
{
    public sealed class DesertRuntime : MonoUpdatable
    {
        static DesertRuntime current;

        readonly DesertCycle cycle = new DesertCycle();
        readonly DesertLighting lighting = new DesertLighting();
        readonly DesertAudio audio = new DesertAudio();
        DesertSceneVisuals visuals;
        Camera cam;
        Fix savedWater;
        Fix floor;
        /// <summary>
        /// Set by Dispose. It stops LateUpdate and turns later Dispose calls into no-ops.
        /// </summary>
        bool restored;
        /// <summary>
        /// Limits logging to the first error. LateUpdate keeps retrying every frame.
        /// </summary>
        bool logged;
        float refresh;
        float backdropRefresh;

        public static bool Enabled
        {
            get { return current != null && !current.IsDestroyed; }
        }

        public static bool HeatActive
        {
            get { return Enabled && current.cycle.Active; }
        }

        public static Fix FloorHeight
        {
            // Without an active desert, this falls back to the current water height.
            get { return Enabled ? current.floor : Constants.WATER_HEIGHT; }
        }

        public float HeatIntensity
        {
            // Zero outside a wave. During a wave, the rescaled visual age drives the fade
            // envelope.
            get { return cycle.Active ? DesertHeatVisual.Intensity((double)cycle.VisualAge) : 0f; }
        }

        public float HeatTime { get { return (float)cycle.Elapsed; } }
        public float Exposure(float u, float v) { return lighting.Exposure(u, v); }
        public float ShadowOpacity(float u, float v)
        {
            // The darkest shade reaches 0.09 opacity at exposure 0.
            return (1f - lighting.Exposure(u, v)) * .09f;
        }

        public static void Configure(bool enabled)
        {
            if (current != null)
            {
                DesertRuntime old = current;
                // The old instance is disposed and flagged destroyed straight away, so Enabled is
                // already false before its object is removed.
                old.Dispose();
                old.IsDestroyed = true;
                Updater.DestroyFix(old.gameObject);
                current = null;
            }
            if (!enabled)
            {
                return;
            }
            GameObject host = new GameObject("_MelvolinDesertRuntime");
            current = host.AddComponent<DesertRuntime>();
            // The floor is set where the water surface was, and the water is then moved far below.
            current.savedWater = Constants.WATER_HEIGHT;
            current.floor = current.savedWater;
            Constants.WATER_HEIGHT = (Fix)(-10000L);
        }

        void Awake() { Updater.RegisterUpdatable(this); }
        public override void Init() { cycle.Reset((uint)Updater.RandomInt(1, int.MaxValue)); }
        public override void UpdateSim(Fix dt)
        {
            if (!GameSessionHandler.GameIsPaused && !GameSessionHandler.HasGameEnded())
            {
                // Time is scaled by the player time scale. The 50 percent roll comes from
                // Updater.RandomInt rather than the cycle's own generator.
                cycle.Tick(
                    dt * GameTime.PlayerTimeScale,
                    () => { return Updater.RandomInt(0, 2) == 0; }
                );
            }
        }


        public static bool Sheltered(Vec2 position)
        {
            // Anything more than 0.1 below the sand floor counts as sheltered.
            if (Enabled && position.y < FloorHeight - (Fix)(0.1))
            {
                return true;
            }
            DetPhysics physics = DetPhysics.Get();
            Vec2 point = position + Vec2.up * (Fix)(0.02);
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
                if (DesertLighting.BelowRoof(point, physics.roundedRects.colliders[i]))
                {
                    return true;
                }
            }
            return false;
        }

        void LateUpdate()
        {
            if (this != current || restored) return;
            try
            {
                if (cam == null) cam = Camera.main;
                if (cam == null || !cam.orthographic) return;
                // Visuals are assigned only after Create succeeds. A failed candidate is disposed
                // and the error rethrown to the outer handler, so the next frame tries again.
                if (visuals == null)
                {
                    DesertSceneVisuals candidate = new DesertSceneVisuals();
                    try
                    {
                        candidate.Create(cam, this);
                        visuals = candidate;
                        refresh = 0f;
                    }
                    catch
                    {
                        candidate.Dispose();
                        throw;
                    }
                }
                refresh -= Time.unscaledDeltaTime;
                // Lighting refreshes about every 0.1 s of unscaled time, whatever the game speed.
                if (refresh <= 0f) { lighting.Update(cam, floor); refresh = .1f; }
                backdropRefresh -= Time.unscaledDeltaTime;
                if (backdropRefresh <= 0f)
                {
                    visuals.HideNativeBackdrop();
                    audio.Refresh();
                    // Backdrop hiding and audio refresh run every 0.75 s of unscaled time.
                    backdropRefresh = .75f;
                }
                visuals.Update(cam, this, floor);
            }
            catch (System.Exception error)
            {
                if (!logged && MelvolinPlugin.Log != null) MelvolinPlugin.Log.LogError("MELVOLIN deserto: " + error);
                logged = true;
            }
        }

        void OnGUI()
        {
            if (this == current && visuals != null) visuals.DrawLighting(this);
        }

        void Dispose()
        {
            // Guarded so restoring happens only once when Configure disposes and OnDestroy
            // follows.
            if (restored) return;
            restored = true;
            QuicksandSystem.Reset();
            Constants.WATER_HEIGHT = savedWater;
            audio.Dispose();
            visuals?.Dispose();
            visuals = null;
        }

        void OnDestroy()
        {
            IsDestroyed = true;
            Dispose();
            // Clears the singleton only if it still points here, so destroying a replaced instance
            // leaves the new one in place.
            if (current == this) current = null;
        }

        public static void ApplyHeatOptions(MelvolinMapData.DesertHeatOptions options)
        {
            if (options != null && current != null) current.cycle.Configure(options);
        }
    }
}
