/*
 * Drives a saved map document during a live round: it applies the desert heat options, binds each
 * surface, motion and body rule to an already-loaded platform by position, then advances
 * everything from the fixed-step simulation tick. Configure must run first; UpdateSim does nothing
 * until a document is set, and only starts work once the session's private in-progress flag reads
 * true. Each tick scales dt by the player time scale, fires due event clocks, moves bound
 * platforms, manages spawned objects and sustained fields, and only then advances the shared age.
 * Once the round is seen ending, or any tick throws, Stop restores player values and ability
 * rules, removes beam lengths and field visuals, and the object is destroyed.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using MelvolinMapData;

namespace BelteVo
{
    // Executa o modelo salvo depois que as plataformas vanilla e MapMaker
    // já foram carregadas. Cada plataforma é vinculada pela posição salva
    // no documento; não usa seleção visual, câmera ou etapas do editor.
    public sealed class MapEditorRuntime : MonoUpdatable
    {
        /// <summary>
        /// Reflected once for the private in-progress flag; if the field cannot be found this stays
        /// null and UpdateSim treats the round as never live.
        /// </summary>
        private static readonly FieldInfo Running = typeof(GameSessionHandler)
            .GetField("gameInProgress", BindingFlags.NonPublic | BindingFlags.Instance);
        private MelvolinMapData.ToolDocument document;
        /// <summary>
        /// Motions resolved to platforms in Configure, each with the rotation captured at bind time
        /// as the base for later angles.
        /// </summary>
        private readonly List<BoundMotion> motions = new List<BoundMotion>();
        /// <summary>
        /// One clock per document event, in the same order as document.Events, so index i in both
        /// lists refers to the same event.
        /// </summary>
        private readonly List<EventClock> clocks = new List<EventClock>();
        private readonly List<ActiveEffect> effects = new List<ActiveEffect>();
        /// <summary>
        /// Spawned objects still tracked for hold, release, gravity and expiry handling.
        /// </summary>
        private readonly List<Expiry> spawned = new List<Expiry>();
        /// <summary>
        /// Original gravity and jump per player, captured the first time each player is seen so
        /// scaling never compounds.
        /// </summary>
        private readonly Dictionary<PlayerPhysics, PlayerBase> players = new Dictionary<PlayerPhysics, PlayerBase>();
        private readonly MapEventRays rays = new MapEventRays();
        /// <summary>
        /// Event ids disabled after throwing; they stay disabled for the life of this component.
        /// </summary>
        private readonly HashSet<int> failedEvents = new HashSet<int>();
        private BoplFixedMath.Fix age;
        /// <summary>
        /// Starting value for ids of sustained effects; each new effect takes the next value, which
        /// keys its entry in MapEditorBridge.BeamLengths.
        /// </summary>
        private int nextBeamId = 1000000000;
        private bool stopped;
        /// <summary>
        /// Set on the first live tick, so a runtime configured before the round begins waits
        /// instead of tearing itself down.
        /// </summary>
        private bool observedRunning;
        private GameSessionHandler session;
        private MapAbilityRuntime abilityRules;
        private static System.Type spawnerType;

        private void Awake()
        {
            HierarchyNumber = 1000000000;
            Updater.RegisterUpdatable(this);
        }

        public override void Init()
        {
        }

        /// <summary>
        /// Heat options are applied before anything else, and the spawner type is resolved here
        /// because Emit, Spawn and SpawnPickup all depend on it.
        /// </summary>
        public void Configure(MelvolinMapData.ToolDocument doc)
        {
            DesertRuntime.ApplyHeatOptions(doc.DesertHeat);
            document = doc;
            abilityRules = new MapAbilityRuntime(doc);
            session = FindObjectOfType<GameSessionHandler>();
            spawnerType = AccessTools.TypeByName("MapMaker.Lua_stuff.LuaSpawner");
            if (spawnerType == null) throw new InvalidOperationException("LuaSpawner do MapMaker ausente.");
            // Clocks are built in document order; UpdateSim relies on this to pair clocks[i] with
            // document.Events[i].
            foreach (MelvolinMapData.EventSpec spec in doc.Events) clocks.Add(new EventClock(spec));
            foreach (MelvolinMapData.SurfaceOptions spec in doc.Surfaces)
            {
                if (!spec.Enabled) continue;
                // Disabled surfaces are skipped before binding, so they never claim a platform.
                StickyRoundedRectangle platform = Bind(spec.Id, spec.X, spec.Y);
                if (platform == null) continue;
                MelvolinSurface surface = platform.GetComponent<MelvolinSurface>();
                if (surface != null) surface.Options = spec;
            }
            foreach (MelvolinMapData.MotionSpec motion in doc.Motions)
            {
                // Motions bind at their anchor; if the same id was already bound by a surface, the
                // cached platform is returned and this position is ignored.
                StickyRoundedRectangle platform = Bind(motion.Id, motion.AnchorX, motion.AnchorY);
                if (platform == null) continue;
                (platform.GetComponent<MapBodyOverride>() ?? platform.gameObject.AddComponent<MapBodyOverride>()).Controlled = true;
                PlatformPhysics.Kinematic(platform);
                CloudPlatform cloud = platform.GetComponent<CloudPlatform>();
                if (cloud != null) cloud.EditorMotion = true;
                BubblePlatform bubble = platform.GetComponent<BubblePlatform>();
                if (bubble != null) bubble.EditorMotion = true;
                // The current ground-body rotation becomes the base that motion degrees are added
                // to each tick.
                motions.Add(new BoundMotion { Spec = motion, Platform = platform, Rotation = platform.GetGroundBody().rotation });
            }
            foreach (MelvolinMapData.BodyRule rule in doc.Bodies)
            {
                StickyRoundedRectangle platform = Bind(rule.Id, rule.X, rule.Y);
                if (platform == null) continue;
                MapBodyOverride body = platform.GetComponent<MapBodyOverride>() ?? platform.gameObject.AddComponent<MapBodyOverride>();
                body.OverrideGravity = rule.OverrideGravity;
                body.Gravity = (BoplFixedMath.Fix)rule.Gravity;
                body.MassFactor = (BoplFixedMath.Fix)rule.MassFactor;
                // Gravity and mass factor are set on the override before ApplyBody reads them.
                MapEditorBridge.ApplyBody(platform);
            }
        }

        /// <summary>
        /// Id-to-platform cache; it also stops one platform from being bound to two different ids.
        /// </summary>
        private readonly Dictionary<int, StickyRoundedRectangle> bound = new Dictionary<int, StickyRoundedRectangle>();

        /// <summary>
        /// Finds the nearest unbound, live platform within 0.3 units of the saved point, comparing
        /// squared distances against 0.09. Example: target (1, 0) and a platform at (1.2, 0) gives
        /// 0.04, which is accepted and becomes the new bound; because of the &lt;= test, a later
        /// platform at an equal distance replaces the earlier one. Returns null and logs when
        /// nothing is close enough.
        /// </summary>
        private StickyRoundedRectangle Bind(int id, double x, double y)
        {
            StickyRoundedRectangle found;
            if (bound.TryGetValue(id, out found)) return found;
            BoplFixedMath.Fix best = (BoplFixedMath.Fix)0.3 * (BoplFixedMath.Fix)0.3;
            Vec2 target = new Vec2((BoplFixedMath.Fix)x, (BoplFixedMath.Fix)y);
            foreach (StickyRoundedRectangle platform in FindObjectsOfType<StickyRoundedRectangle>())
            {
                if (platform.IsDestroyed || platform.GetGroundBody() == null || bound.ContainsValue(platform)) continue;
                // Distance is measured from CloudPlatform.EditorBindingPosition rather than the
                // raw body position.
                BoplFixedMath.Fix distance = Vec2.SqrMagnitude(CloudPlatform.EditorBindingPosition(platform) - target);
                if (distance <= best) { best = distance; found = platform; }
            }
            if (found == null)
            {
                if (MelvolinPlugin.Log != null) MelvolinPlugin.Log.LogError("MELVOLIN Editor: plataforma " + id + " não encontrada em " + x + ", " + y);
                return null;
            }
            bound.Add(id, found);
            return found;
        }

        public override void UpdateSim(BoplFixedMath.Fix dt)
        {
            // While paused, the tick returns before age advances, so event and motion timing
            // resumes where it stopped.
            if (stopped || document == null || GameSessionHandler.GameIsPaused) return;
            if (session == null) session = FindObjectOfType<GameSessionHandler>();
            bool live = session != null && Running != null && (bool)Running.GetValue(session);
            if (!live)
            {
                // Only a round that was seen running and has since ended triggers teardown; before
                // the first live tick the runtime just waits.
                if (observedRunning) { Stop(); Updater.DestroyFix(gameObject); }
                return;
            }
            observedRunning = true;
            dt *= GameTime.PlayerTimeScale;
            // A zero or negative scaled step skips the tick entirely, leaving age unchanged.
            if (dt <= BoplFixedMath.Fix.Zero) return;
            try
            {
                ApplyPlayers();
                for (int i = 0; i < clocks.Count; i++)
                    for (int loop = 0; loop < 8 && clocks[i].Due((double)age); loop++)
                    {
                        // Emitted is read before Consume, so the first emission of an event
                        // receives the count as it stood before this firing.
                        MelvolinMapData.EventSpec spec = document.Events[i]; int repeat = clocks[i].Emitted; clocks[i].Consume();
                        // A disabled event still consumes its clock, so it does not stay due and
                        // retry every tick.
                        if (failedEvents.Contains(spec.Id)) continue;
                        // A failure inside one event disables only that event; failures elsewhere
                        // in the tick reach the outer catch and stop the whole runtime.
                        try { Emit(spec, repeat); } catch (System.Exception failure)
                        {
                            failedEvents.Add(spec.Id);
                            if (MelvolinPlugin.Log != null) MelvolinPlugin.Log.LogError("MELVOLIN evento desativado nesta rodada: " + spec.Name + " (" + spec.Type + "): " + failure);
                        }
                    }
                foreach (BoundMotion motion in motions)
                {
                    StickyRoundedRectangle platform = motion.Platform;
                    if (platform == null || platform.IsDestroyed) continue;
                    // Motion is evaluated at the age from before this tick's dt is added.
                    MelvolinMapData.MotionState state = MelvolinMapData.MotionMath.Evaluate(motion.Spec, (double)age);
                    Vec2 target = new Vec2((BoplFixedMath.Fix)state.Position.X, (BoplFixedMath.Fix)state.Position.Y);
                    CloudPlatform cloud = platform.GetComponent<CloudPlatform>();
                    BubblePlatform bubble = platform.GetComponent<BubblePlatform>();
                    // Cloud and bubble platforms take the position through their own editor hooks;
                    // plain platforms get the ground body position written directly.
                    if (cloud != null) cloud.ApplyEditorPosition(target);
                    else if (bubble != null) bubble.ApplyEditorPosition(target);
                    else platform.GetGroundBody().position = target;
                    // Clouds are held at zero rotation; other platforms get the base rotation plus
                    // the motion angle in radians, so 90 degrees adds pi/2.
                    platform.GetGroundBody().rotation = cloud != null ? BoplFixedMath.Fix.Zero
                        : motion.Rotation + (BoplFixedMath.Fix)state.Degrees * BoplFixedMath.Fix.Pi / (BoplFixedMath.Fix)180L;
                    PlatformPhysics.Kinematic(platform);
                    PlatformPhysics.SynchronizePose(platform);
                }
                // Iterates backwards so RemoveAt does not skip the following entry.
                for (int i = spawned.Count - 1; i >= 0; i--)
                {
                    Expiry expiry = spawned[i];
                    // Objects that have been destroyed or deactivated are dropped from tracking
                    // without further handling.
                    if (expiry.Object == null || !expiry.Object.gameObject.activeInHierarchy)
                    { spawned.RemoveAt(i); continue; }
                    if (expiry.Body != null && expiry.Body.HasBeenInitialized)
                    {
                        // Until ReleaseAt, a holdable object is pinned at its spawn point with no
                        // linear or angular velocity.
                        bool held = !expiry.Released && age < expiry.ReleaseAt;
                        if (held)
                        {
                            expiry.Body.position = new Vec2((BoplFixedMath.Fix)expiry.Spec.X, (BoplFixedMath.Fix)expiry.Spec.Y);
                            expiry.Body.velocity = Vec2.zero; expiry.Body.angularVelocity = BoplFixedMath.Fix.Zero;
                        }
                        else if (!expiry.Released)
                        {
                            expiry.Released = true; expiry.Body.velocity = new Vec2((BoplFixedMath.Fix)expiry.Spec.VelocityX, (BoplFixedMath.Fix)expiry.Spec.VelocityY);
                            expiry.Body.angularVelocity = (BoplFixedMath.Fix)expiry.Spec.AngularVelocity * BoplFixedMath.Fix.Pi / (BoplFixedMath.Fix)180L;
                        }
                        // Gravity stays zero while held and always for ability pickups; otherwise
                        // the spec gravity saved at spawn is used.
                        BoplFixedMath.Fix gravity = held || expiry.Spec.Type == "ability" ? BoplFixedMath.Fix.Zero : expiry.Gravity;
                        expiry.Body.gravityScale = gravity;
                        IPhysicsCollider collider = expiry.Body.GetComponent<IPhysicsCollider>();
                        // SetGravityScale is looked up by reflection on the collider's runtime
                        // type and only called when such a method exists.
                        var method = collider == null ? null : collider.GetType().GetMethod("SetGravityScale", new[] { typeof(BoplFixedMath.Fix) });
                        if (method != null) method.Invoke(collider, new object[] { gravity });
                    }
                    // An Until of zero means the object never expires here.
                    if (expiry.Until > BoplFixedMath.Fix.Zero && age >= expiry.Until)
                    { Updater.DestroyFix(expiry.Object.gameObject); spawned.RemoveAt(i); }
                }
                for (int i = effects.Count - 1; i >= 0; i--)
                {
                    ActiveEffect runtime = effects[i];
                    // An effect whose Until is reached gets its beam length entry and visual
                    // removed; Until zero means it runs until Stop.
                    if (runtime.Until > BoplFixedMath.Fix.Zero && age >= runtime.Until)
                    { MapEditorBridge.BeamLengths.Remove(runtime.BeamId); if (runtime.Visual != null) UnityEngine.Object.Destroy(runtime.Visual); effects.RemoveAt(i); continue; }
                    // Effects are created at emit time but stay idle until their charge time has
                    // passed.
                    if (age < runtime.Start) continue;
                    if (runtime.Spec.Type == "laser") Laser(runtime);
                    else if (runtime.Spec.Type == "magnet") Magnet(runtime, dt);
                    else Wind(runtime);
                }
                // Age advances only after all work for the tick, so everything above sees the same
                // time value.
                age += dt;
            }
            catch (System.Exception failure)
            { if (MelvolinPlugin.Log != null) MelvolinPlugin.Log.LogError("MELVOLIN Editor runtime: " + failure); Stop(); }
        }

        public void PreparePlayers(GameSessionHandler current)
        {
            // Ability rules are prepared only after Configure and only while the runtime is still
            // active.
            if (!stopped && abilityRules != null) abilityRules.Prepare(current);
        }

        private static Component SpawnPickup(MelvolinMapData.EventSpec spec, Vec2 pos, Vec2 velocity)
        {
            // Copiamos o prefab registrado do orbe de habilidade e definimos
            // a habilidade concedida.
            var prefabField = spawnerType.GetField("AbilityPickup", BindingFlags.NonPublic | BindingFlags.Static);
            // The ability orb prefab comes from a private static field on the MapMaker spawner; a
            // missing field or a value of another type both end in the exception below.
            var prefab = prefabField == null ? null : prefabField.GetValue(null) as DynamicAbilityPickup;
            if (prefab == null) throw new InvalidOperationException("Prefab de orbe de habilidade ausente no MapLoader.");
            DynamicAbilityPickup obj = FixTransform.InstantiateFixed(prefab, pos);
            // "Random" initialises with no ability and then swaps to a random one; any other name
            // is resolved to a specific ability, which is then kept.
            if (spec.Ability == "Random")
            {
                obj.InitPickup(null, null, Vec2.zero);
                obj.SwapToRandomAbility();
            }
            else
            {
                NamedSprite ability = MapAbilityRuntime.Resolve(spec.Ability);
                obj.InitPickup(ability.associatedGameObject, ability.sprite, Vec2.zero);
                obj.SwapAbilityPeriod = (BoplFixedMath.Fix)36000L; // 10 h
            }
            // The pickup's own gravity is multiplied by the spec factor, while the body's gravity
            // scale starts at zero and is kept at zero by UpdateSim for ability events.
            obj.gravity *= (BoplFixedMath.Fix)spec.Gravity;
            var body = obj.GetComponent<BoplBody>(); body.Scale = (BoplFixedMath.Fix)spec.Scale;
            body.StartVelocity = velocity; body.velocity = velocity; body.gravityScale = BoplFixedMath.Fix.Zero;
            return obj;
        }

        /// <summary>
        /// Scan cache shared by every active magnet, so several magnets reuse one scene search per
        /// quarter second.
        /// </summary>
        private BoplBody[] magnetBodies = new BoplBody[0];
        private BoplFixedMath.Fix nextMagnetScan;

        // Campo físico: todo corpo ativo, exceto jogadores, recebe força.
        // A força escala por dt e decai até zero na borda.
        private void Magnet(ActiveEffect effect, BoplFixedMath.Fix dt)
        {
            // Reescaneia a cena a cada 0,25 s em vez de a cada tick.
            if (age >= nextMagnetScan)
            {
                magnetBodies = FindObjectsOfType<BoplBody>();
                nextMagnetScan = age + (BoplFixedMath.Fix)0.25;
            }
            Vec2 center = new Vec2((BoplFixedMath.Fix)effect.Spec.X, (BoplFixedMath.Fix)effect.Spec.Y);
            // The field radius is the spec radius multiplied by its scale.
            BoplFixedMath.Fix radius = (BoplFixedMath.Fix)(effect.Spec.Radius * effect.Spec.Scale);
            foreach (BoplBody body in magnetBodies)
            {
                if (body == null || !body.HasBeenInitialized || body.IsDestroyed || !body.gameObject.activeInHierarchy) continue;
                if (body.GetComponent<PlayerPhysics>() != null) continue; // jogadores ficam de fora
                Vec2 delta = center - body.position;
                BoplFixedMath.Fix distance = Vec2.Magnitude(delta);
                // Bodies closer than 0.1 are skipped, which keeps the division by distance away
                // from zero.
                if (distance > radius || distance < (BoplFixedMath.Fix)0.1) continue;
                // Strength falls off linearly to zero at the edge and is scaled by dt. Example:
                // strength 10, radius 4, distance 1, dt 1/60 gives 10 × 0.75 / 60 = 0.125 along
                // the unit direction toward the centre.
                Vec2 push = delta / distance * (BoplFixedMath.Fix)effect.Spec.Strength * (BoplFixedMath.Fix.One - distance / radius) * dt;
                StickyRoundedRectangle colliderOwner = body.GetComponent<StickyRoundedRectangle>();
                if (colliderOwner != null)
                {
                    BubblePlatform bubble = colliderOwner.GetComponent<BubblePlatform>();
                    if (bubble != null) bubble.PushWind(push);
                    else if (colliderOwner.GetComponent<CloudPlatform>() == null) colliderOwner.DPhysicsShape().AddForce(push / GameTime.FixedTimeStep);
                }
                else
                    body.velocity += push;
            }
            if (effect.Visual != null)
            {
                effect.Visual.transform.position = new Vector3((float)center.x, (float)center.y, 0f);
                // The ring pulses between 0.84 and 1.0 of the radius at 4 radians per second of
                // effect time.
                float pulse = 0.92f + 0.08f * Mathf.Sin((float)(age - effect.Start) * 4f);
                effect.Visual.transform.localScale = Vector3.one * (float)radius * pulse;
            }
        }

        /// <summary>
        /// Draws a unit circle in local space, so scaling the root by the radius in Magnet sizes
        /// the ring.
        /// </summary>
        private static GameObject MagnetPicture(MelvolinMapData.EventSpec spec)
        {
            var root = new GameObject("More Platforms magnetic field");
            var line = root.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.positionCount = 49;
            line.startWidth = line.endWidth = 0.018f;
            line.startColor = line.endColor = new Color(0.4f, 0.8f, 1f, 0.3f);
            line.sharedMaterial = SurfaceSkin.Material;
            line.sortingOrder = 5;
            for (int i = 0; i < 49; i++)
            {
                // Dividing by 48 across 49 points makes the last point equal the first, closing
                // the ring.
                float angle = i * Mathf.PI * 2f / 48f;
                line.SetPosition(i, new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0));
            }
            return root;
        }

        private struct PlayerBase { public BoplFixedMath.Fix Gravity, Jump; }

        // Gravidade e pulo são relativos aos valores originais salvos do vanilla.
        private void ApplyPlayers()
        {
            // With both factors at 1, players are left untouched and never recorded, so Stop has
            // nothing to restore.
            if (document.PlayerGravity == 1d && document.PlayerJump == 1d) return;
            foreach (PlayerPhysics player in FindObjectsOfType<PlayerPhysics>())
            {
                PlayerBase original;
                if (!players.TryGetValue(player, out original))
                {
                    original = new PlayerBase { Gravity = player.gravity_accel, Jump = player.jumpStrength };
                    players.Add(player, original);
                }
                // Scaling always starts from the saved original. Example: original gravity 2 and
                // factor 0.5 give 1 on every tick, never 0.5 and then 0.25.
                player.gravity_accel = original.Gravity * (BoplFixedMath.Fix)document.PlayerGravity;
                player.jumpStrength = original.Jump * (BoplFixedMath.Fix)document.PlayerJump;
            }
        }

        /// <summary>
        /// Invokes a public static spawner method by name; the argument types must match its
        /// signature, and a missing method throws, which Emit's caller turns into disabling that
        /// event.
        /// </summary>
        private static object Spawn(string method, params object[] args)
        {
            MethodInfo info = spawnerType.GetMethod(method, BindingFlags.Public | BindingFlags.Static);
            if (info == null) throw new MissingMethodException(spawnerType.FullName, method);
            return info.Invoke(null, args);
        }

        /// <summary>
        /// Links a motion spec to its bound platform and the base rotation captured in Configure.
        /// </summary>
        private sealed class BoundMotion { public MelvolinMapData.MotionSpec Spec; public StickyRoundedRectangle Platform; public BoplFixedMath.Fix Rotation; }
        /// <summary>
        /// Tracks one spawned object: its body, spec gravity, expiry age (zero means none), and
        /// hold state, where Released is already true for objects that are not held.
        /// </summary>
        private class Expiry { public Component Object; public BoplFixedMath.Fix Until; public BoplBody Body; public BoplFixedMath.Fix Gravity; public MelvolinMapData.EventSpec Spec; public BoplFixedMath.Fix ReleaseAt; public bool Released; }
        /// <summary>
        /// A running sustained field: Start is emit age plus charge time, Until zero means no end,
        /// and BeamId keys its beam length.
        /// </summary>
        private class ActiveEffect { public MelvolinMapData.EventSpec Spec; public BoplFixedMath.Fix Start, Until; public int BeamId; public GameObject Visual; }

        private void Emit(MelvolinMapData.EventSpec e, int sequence)
        {
            // Raios de crescimento, encolhimento e duplicação usam o disparador próprio.
            if (e.Type == "grow" || e.Type == "shrink" || e.Type == "duplicator")
            {
                // These ray types are handed to the ray helper and are not tracked as effects or
                // spawned objects.
                rays.Fire(e, HierarchyNumber);
                return;
            }
            if (MelvolinMapData.EventTiming.Sustained(e))
            {
                // Sustained fields are capped at 32 at once; emissions over the cap are logged and
                // dropped rather than queued.
                if (effects.Count >= 32)
                { if (MelvolinPlugin.Log != null) MelvolinPlugin.Log.LogError("MELVOLIN Editor: limite de 32 campos simultâneos."); return; }
                int beamId = nextBeamId++;
                double activeFor = MelvolinMapData.EventTiming.ActiveSeconds(e);
                ActiveEffect runtime = new ActiveEffect
                {
                    Spec = e, Start = age + (BoplFixedMath.Fix)e.ChargeSeconds,
                    Until = activeFor == 0 ? BoplFixedMath.Fix.Zero
                        : age + (BoplFixedMath.Fix)(e.ChargeSeconds + activeFor),
                    BeamId = beamId
                };
                if (e.Type == "wind") runtime.Visual = WindPicture(e);
                if (e.Type == "magnet") runtime.Visual = MagnetPicture(e);
                effects.Add(runtime);
                return;
            }
            Vec2 pos = new Vec2((BoplFixedMath.Fix)e.X, (BoplFixedMath.Fix)e.Y);
            // A holdable object with a hold time spawns motionless and receives its velocity when
            // UpdateSim releases it.
            Vec2 vel = e.HoldSeconds > 0 && EventTiming.Holdable(e)
                ? Vec2.zero : new Vec2((BoplFixedMath.Fix)e.VelocityX, (BoplFixedMath.Fix)e.VelocityY);
            BoplFixedMath.Fix scale = (BoplFixedMath.Fix)e.Scale; object obj = null; Color color = Color.white;
            switch (e.Type)
            {
                case "arrow": obj = Spawn("SpawnArrow", pos, scale, vel, color); break;
                case "grenade": obj = Spawn("SpawnGrenade", pos, BoplFixedMath.Fix.Zero, scale, vel, (BoplFixedMath.Fix)e.AngularVelocity * BoplFixedMath.Fix.Pi / (BoplFixedMath.Fix)180L, (BoplFixedMath.Fix)e.Fuse); break;
                case "blackhole": obj = Spawn("SpawnBlackHole", pos, scale); break;
                // A white hole is spawned as a black hole with negative scale.
                case "whitehole": obj = Spawn("SpawnBlackHole", pos, -scale); break;
                case "mine": obj = Spawn("SpawnMine", pos, scale, vel, (BoplFixedMath.Fix)e.Radius, true); break;
                case "missile": obj = Spawn("SpawnMissile", pos, scale, vel, color); break;
                case "smoke": obj = Spawn("SpawnSmokeGrenade", pos, BoplFixedMath.Fix.Zero, scale, vel, (BoplFixedMath.Fix)e.AngularVelocity * BoplFixedMath.Fix.Pi / (BoplFixedMath.Fix)180L); break;
                // The explosion result is not kept, so it is never tracked and the method returns
                // at the null check below.
                case "explosion": Spawn("SpawnNormalExplosion", pos, scale); break;
                case "ability": obj = SpawnPickup(e, pos, vel); break;
                // Boulders use a separate LuaMain entry point that takes plain doubles, angular
                // velocity already in radians, and a fixed material and set of factors.
                case "boulder": obj = AccessTools.TypeByName("MapMaker.Lua_stuff.LuaMain")
                        .GetMethod("SpawnBoulderDouble", BindingFlags.Public | BindingFlags.Static)
                        .Invoke(null, new object[] { e.X, e.Y, e.Scale, e.VelocityX, e.VelocityY, e.AngularVelocity * Math.PI / 180d, "grass", 1f, 1f, 1f, 1f }); break;
            }
            Component created = obj as Component;
            // Types that produce no component, including unrecognised ones, end here without
            // tracking.
            if (created == null) return;
            BoplBody createdBody = created.GetComponent<BoplBody>();
            if (createdBody != null)
                createdBody.gravityScale = e.Type == "ability" || EventTiming.Holdable(e) && e.HoldSeconds > 0 ? BoplFixedMath.Fix.Zero : (BoplFixedMath.Fix)e.Gravity;
            if (e.Type == "blackhole" || e.Type == "whitehole")
                created.GetComponent<BlackHole>().GetComponent<FixTransform>().position = pos;
            spawned.Add(new Expiry { Object = created, Body = createdBody, Gravity = (BoplFixedMath.Fix)e.Gravity,
                Until = e.Duration == 0 ? BoplFixedMath.Fix.Zero : age + (BoplFixedMath.Fix)e.Duration, Spec = e,
                ReleaseAt = age + (BoplFixedMath.Fix)e.HoldSeconds, Released = !EventTiming.Holdable(e) || e.HoldSeconds <= 0 });

            // Buracos negros e brancos recebem a velocidade por reflexão, como campo ou propriedade.
            if (e.Type == "blackhole" || e.Type == "whitehole")
            {
                // A field named velocity is tried first, then a public property of that name; if
                // neither exists the hole keeps its default velocity.
                FieldInfo field = obj.GetType().GetField("velocity", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                PropertyInfo property = obj.GetType().GetProperty("velocity", BindingFlags.Public | BindingFlags.Instance);
                if (field != null) field.SetValue(obj, vel); else if (property != null) property.SetValue(obj, vel, null);
            }
        }

        /// <summary>
        /// Re-registers the beam with physics on every tick the effect is active, refreshing its
        /// length entry and passing the time since the effect started.
        /// </summary>
        private void Laser(ActiveEffect e)
        {
            BoplFixedMath.Fix angle = (BoplFixedMath.Fix)e.Spec.Angle * BoplFixedMath.Fix.Pi / (BoplFixedMath.Fix)180L;
            DetPhysics physics = DetPhysics.Get();
            MapEditorBridge.BeamLengths[e.BeamId] = (BoplFixedMath.Fix)e.Spec.Length;
            physics.AddBeamBody(new DetPhysics.BeamBody { position = new Vec2((BoplFixedMath.Fix)e.Spec.X, (BoplFixedMath.Fix)e.Spec.Y),
                direction = new Vec2(BoplFixedMath.Fix.Cos(angle), BoplFixedMath.Fix.Sin(angle)), scale = (BoplFixedMath.Fix)e.Spec.Scale,
                timePassed = age - e.Start,
                id = e.BeamId, ownerId = Constants.ENVIRONMENTAL_PLAYER_ID,
                colors = new DetPhysics.BeamColors { white = Color.white, yellow = new Color(1f, 0.9f, .2f, 1), orange = new Color(1f, .45f, .05f, 1), red = new Color(1f, .15f, .08f, 1) }});
        }

        private void Wind(ActiveEffect e)
        {
            // Wind uses radius times scale for reach and converts the angle from degrees to a unit
            // direction.
            Vec2 center = new Vec2((BoplFixedMath.Fix)e.Spec.X, (BoplFixedMath.Fix)e.Spec.Y);
            BoplFixedMath.Fix radius = (BoplFixedMath.Fix)e.Spec.Radius * (BoplFixedMath.Fix)e.Spec.Scale;
            BoplFixedMath.Fix angle = (BoplFixedMath.Fix)e.Spec.Angle * BoplFixedMath.Fix.Pi / (BoplFixedMath.Fix)180L;
            Vec2 direction = new Vec2(BoplFixedMath.Fix.Cos(angle), BoplFixedMath.Fix.Sin(angle));
            foreach (PlayerPhysics player in FindObjectsOfType<PlayerPhysics>())
            {
                if (player.GetPlayerBody() == null) continue;
                BoplFixedMath.Fix distance = Vec2.Distance(center, player.GetPlayerBody().position);
                if (distance > radius) continue;
                // Players in range are released from their platform before the force is added;
                // force falls off linearly to zero at the edge of the radius.
                PlatformPhysics.Release(player);
                player.AddForce(direction * (BoplFixedMath.Fix)e.Spec.Strength * (BoplFixedMath.Fix.One - distance / radius));
            }
            // Circle cast results go into a fixed buffer of 256, so at most that many hits are
            // handled per tick.
            PhysicsParent[] hits = new PhysicsParent[256];
            int count = DetPhysics.Get().circleCastRoundedRect(center, radius, ref hits);
            for (int i = 0; i < count; i++)
            {
                FixTransform fix = hits[i].fixTrans; if (fix == null) continue; StickyRoundedRectangle sticky = fix.GetComponent<StickyRoundedRectangle>();
                if (sticky == null || sticky.IsDestroyed) continue;
                // Clouds inside the field receive a hit through SurfaceAttacks instead of a push.
                if (sticky.GetComponent<CloudPlatform>() != null) { SurfaceAttacks.Hit(sticky, center, (BoplFixedMath.Fix)0.25); continue; }
                BubblePlatform bubble = sticky.GetComponent<BubblePlatform>();
                // Bubbles get a per-tick push scaled by time scale and fixed step; other platforms
                // get the full strength as a force with no distance falloff.
                if (bubble != null) bubble.PushWind(direction * (BoplFixedMath.Fix)e.Spec.Strength * GameTime.PlayerTimeScale * GameTime.FixedTimeStep);
                else sticky.DPhysicsShape().AddForce(direction * (BoplFixedMath.Fix)e.Spec.Strength);
            }
            if (e.Visual != null)
            {
                int lead = 0;
                foreach (LineRenderer line in e.Visual.GetComponentsInChildren<LineRenderer>())
                {
                    // Each of the five streaks cycles three times per second, offset by 0.31 per
                    // lane. Example: lane 0 at 0.1 s has phase 0.3, putting its head 0.2 radius
                    // behind the centre.
                    float phase = ((float)(age - e.Start) * 3f + lead * .31f) % 1f; float r = (float)radius;
                    Vector3 heading = new Vector3((float)direction.x, (float)direction.y, 0);
                    Vector3 across = new Vector3(-heading.y, heading.x, 0);
                    // Lanes sit from −0.34 to +0.34 of the radius across the wind and slide from
                    // −0.5 to +0.5 radius along it, each drawn 0.16 radius long.
                    Vector3 head = new Vector3((float)center.x, (float)center.y, 0) + across * ((lead - 2) * r * .17f) + heading * ((phase - .5f) * r);
                    line.SetPosition(0, head); line.SetPosition(1, head + heading * r * .16f);
                    lead++;
                }
            }
        }

        /// <summary>
        /// Builds five two-point world-space lines whose positions are set on every tick by Wind.
        /// </summary>
        private static GameObject WindPicture(MelvolinMapData.EventSpec spec)
        {
            var root = new GameObject("MELVOLIN Wind Field");
            for (int i = 0; i < 5; i++)
            {
                var carrier = new GameObject("wind"); carrier.transform.SetParent(root.transform, false);
                var line = carrier.AddComponent<LineRenderer>();
                line.positionCount = 2;
                line.useWorldSpace = true;
                line.startWidth = line.endWidth = .045f; line.startColor = line.endColor = new Color(.85f, .95f, 1, .42f);
                line.sharedMaterial = SurfaceSkin.Material;
                line.sortingOrder = 5;
            }
            return root;
        }

        public void Stop()
        {
            // Stop can be called more than once; only the first call restores state.
            if (stopped) return;
            stopped = true;
            rays.Dispose();
            if (abilityRules != null) abilityRules.Restore();
            foreach (KeyValuePair<PlayerPhysics, PlayerBase> original in players)
                if (original.Key != null) { original.Key.gravity_accel = original.Value.Gravity; original.Key.jumpStrength = original.Value.Jump; }
            foreach (ActiveEffect runtime in effects) { MapEditorBridge.BeamLengths.Remove(runtime.BeamId); if (runtime.Visual != null) UnityEngine.Object.Destroy(runtime.Visual); }
            effects.Clear();
        }
        /// <summary>
        /// Stopping on destroy ensures restoration happens even when the object is removed without
        /// passing through UpdateSim's teardown.
        /// </summary>
        private void OnDestroy() { Stop(); IsDestroyed = true; }
    }
}
