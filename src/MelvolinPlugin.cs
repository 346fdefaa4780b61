/*
 * Acts as the plugin's entry point. Awake reads the settings into static fields that other classes
 * read, loads sprites and checks reflected fields, then installs Harmony patches on the game's
 * player movement, physics, attack, platform and map-spawn methods. If any step throws, Awake
 * removes every patch made so far and rethrows. OnDestroy removes the patches and releases the
 * loaded art, effects and audio, and Update polls the test kit once per frame.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BelteVo
{
    /// <summary>
    /// The hard dependency makes BepInEx load the core platforms plugin first and skip this one if
    /// it is absent. The soft dependencies only order loading when those plugins are installed.
    /// </summary>
    [BepInPlugin(Guid, "Plataforms+", Version)]
    [BepInDependency("com.MLT.MapLoader", DependencyFlags.SoftDependency)]
    [BepInDependency("com.David_Loves_JellyCar_Worlds.PlatformApi", DependencyFlags.SoftDependency)]
    [BepInDependency("com.torbenia.bopl.moreplatforms.core", DependencyFlags.HardDependency)]
    public sealed class MelvolinPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so UnpatchSelf removes only the patches made
        /// through that id.
        /// </summary>
        public const string Guid = "com.torbenia.bopl.melvolin";
        public const string Version = "1.1.7";
        /// <summary>
        /// Set first in Awake so code that runs during the rest of startup can already log.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// These values are read from the config once in Awake, so editing the file while the game
        /// runs does not change them until the next load.
        /// </summary>
        internal static Fix Traction;
        internal static Fix Drag;
        internal static Fix SlopeAcceleration;
        internal static Fix CookSeconds;
        internal static float SandSinkDepth;
        internal static float SandSoundVolume;
        internal static bool TestKeyEnabled;
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            try
            {
                // Values outside the AcceptableValueRange are clamped by the config entry. For
                // example, 0.01 in the file yields 0.02 before the cast to Fix.
                Traction = (Fix)Config.Bind("Movement", "TractionMultiplier", 0.1,
                    new ConfigDescription("Tracao SOMENTE ao inverter o movimento no MELVOLIN. Avancar e partir do repouso usam aceleracao normal.", new AcceptableValueRange<double>(0.02, 1.0))).Value;
                Drag = (Fix)Config.Bind("Movement", "DragPerSecond", 0.75,
                    new ConfigDescription("Frenagem ao soltar o movimento. Menor = desliza por mais tempo.", new AcceptableValueRange<double>(0.05, 5.0))).Value;
                SlopeAcceleration = (Fix)Config.Bind("Movement", "SlopeAcceleration", 16.0,
                    new ConfigDescription("Aceleracao da descida nas superficies curvas ou inclinadas.", new AcceptableValueRange<double>(0.0, 40.0))).Value;
                // Kept as float rather than Fix, unlike the movement values.
                SandSinkDepth = Config.Bind("Sand", "MaximumSinkDepth", 0.65f,
                    new ConfigDescription("Afundamento visual maximo apos cinco segundos na areia, sem deslocar a colisao.",
                        new AcceptableValueRange<float>(0f, 0.8f))).Value;
                SandSoundVolume = Config.Bind("Sand", "SoundVolume", 0.22f,
                    new ConfigDescription("Volume do atrito da areia; tambem respeita o volume de efeitos do jogo.", new AcceptableValueRange<float>(0f, 1f))).Value;
                CookSeconds = (Fix)Config.Bind("Volcanic", "CookAfterSeconds", 5.0,
                    new ConfigDescription("Tempo acumulado de contato quente antes da morte. Tres segundos afastado da pedra reiniciam.", new AcceptableValueRange<double>(1.0, 30.0))).Value;
                TestKeyEnabled = Config.Bind("Testing", "EnableF8Kit", true,
                    "F8 cria caixote, tabua e nuvem uma vez por rodada local, sem editar os mapas.").Value;

                // Sprite loading and field checks run before the Harmony instance exists. If one
                // of them throws, the catch sees a null harmony and has nothing to undo.
                MelvolinSprites.Load();
                RootArt.Load();
                DesertDecorationArt.Load();
                MelvolinMovement.VerifyFields();
                SurfaceActor.VerifyFields();
                BubblePlatform.VerifyFields();
                SurfaceAttacks.Verify();

                // From here on, a thrown exception leaves some patches applied, and the catch
                // removes them.
                harmony = new Harmony(Guid);
                CloudContactSafety.Install(harmony);
                DecorationRoundSeed.Install(harmony);
                SandDecorationRendering.Install(harmony);
                PhysicsSafety.Install(harmony);
                ThrowMaterialHooks.Install(harmony);
                // Priority.Last makes this postfix run after other postfixes on LateUpdateSim, so
                // it sees their changes to the player.
                harmony.Patch(
                    AccessTools.Method(typeof(PlayerPhysics), "LateUpdateSim"),
                    postfix: new HarmonyMethod(typeof(QuicksandSystem), nameof(QuicksandSystem.UprightPostfix)) { priority = Priority.Last });
                RootControlHooks.Install(harmony);
                DesertHooks.Install(harmony);
                TerrainHooks.Install(harmony);

                // The lookup is by string because the target type belongs to another plugin.
                // AccessTools.Method returns null rather than throwing when nothing matches, so
                // the explicit throw is what turns a missing method into a failed load with full
                // rollback.
                MethodInfo spawnPlatformsFromMap = AccessTools.Method("MapMaker.Plugin:SpawnPlatformsFromMap");
                if (spawnPlatformsFromMap == null)
                    throw new MissingMethodException("MapMaker.Plugin.SpawnPlatformsFromMap nao foi encontrado.");
                // The finalizer runs even when the original or the postfix throws, which gives the
                // map patch a place to handle exceptions that would otherwise skip the postfix.
                harmony.Patch(spawnPlatformsFromMap, new HarmonyMethod(typeof(MelvolinMapPatch), nameof(MelvolinMapPatch.Prefix)),
                    new HarmonyMethod(typeof(MelvolinMapPatch), nameof(MelvolinMapPatch.Postfix)), null,
                    new HarmonyMethod(typeof(MelvolinMapPatch), nameof(MelvolinMapPatch.Finalizer)));
                harmony.Patch(AccessTools.Method(typeof(PlayerPhysics), "Move"),
                    new HarmonyMethod(typeof(MelvolinMovement), nameof(MelvolinMovement.MovePrefix)),
                    new HarmonyMethod(typeof(MelvolinMovement), nameof(MelvolinMovement.MovePostfix)), null,
                    new HarmonyMethod(typeof(MelvolinMovement), nameof(MelvolinMovement.MoveFinalizer)));
                harmony.Patch(AccessTools.Method(typeof(PlayerPhysics), "AttachToGround"),
                    new HarmonyMethod(typeof(MelvolinMovement), nameof(MelvolinMovement.AttachPrefix)),
                    new HarmonyMethod(typeof(MelvolinMovement), nameof(MelvolinMovement.AttachPostfix)));
                harmony.Patch(AccessTools.Method(typeof(PlayerPhysics), "incrementTowards"),
                    prefix: new HarmonyMethod(typeof(MelvolinMovement), nameof(MelvolinMovement.IncrementPrefix)));
                harmony.Patch(AccessTools.Method(typeof(SlimeController), "UpdateSim"), null,
                    new HarmonyMethod(typeof(SurfaceActor), nameof(SurfaceActor.UpdatePostfix)));
                harmony.Patch(AccessTools.Method(typeof(PlayerPhysics), "Jump"),
                    new HarmonyMethod(typeof(MelvolinMovement), nameof(MelvolinMovement.JumpPrefix)),
                    new HarmonyMethod(typeof(MelvolinMovement), nameof(MelvolinMovement.JumpPostfix)), null,
                    new HarmonyMethod(typeof(MelvolinMovement), nameof(MelvolinMovement.JumpFinalizer)));
                // MachoMove has its own prefix but shares MovePostfix and MoveFinalizer with Move,
                // so both paths end in the same cleanup.
                harmony.Patch(AccessTools.Method(typeof(PlayerPhysics), "MachoMove"),
                    new HarmonyMethod(typeof(MelvolinMovement), nameof(MelvolinMovement.MachoPrefix)),
                    new HarmonyMethod(typeof(MelvolinMovement), nameof(MelvolinMovement.MovePostfix)), null,
                    new HarmonyMethod(typeof(MelvolinMovement), nameof(MelvolinMovement.MoveFinalizer)));
                harmony.Patch(AccessTools.Method(typeof(DetPhysics), "Simulate"), null,
                    new HarmonyMethod(typeof(SurfaceActor), nameof(SurfaceActor.SimulatePostfix)));
                harmony.Patch(AccessTools.Method(typeof(DetPhysics), "RaycastBeam", new[] { typeof(int) }), null,
                    new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.BeamPostfix)));
                harmony.Patch(AccessTools.Method(typeof(Explosion), "UpdateSim"), null,
                    new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.ExplosionPostfix)));
                harmony.Patch(AccessTools.Method(typeof(Arrow), "OnCollide"),
                    prefix: new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.ArrowPrefix)));
                harmony.Patch(AccessTools.Method(typeof(RopeHook), "OnCollide"),
                    prefix: new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.HookPrefix)));
                harmony.Patch(AccessTools.Method(typeof(RopeAttachment), "UpdateSim"),
                    prefix: new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.RopeUpdatePrefix)));
                harmony.Patch(AccessTools.Method(typeof(SpikeAttack), "OnCollide"),
                    prefix: new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.SpikePrefix)));
                // Both Shockwave methods get the same prefix, postfix and finalizer trio.
                harmony.Patch(AccessTools.Method(typeof(Shockwave), "UpdateHitObjects"),
                    new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.WindPrefix)),
                    new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.WindPostfix)), null,
                    new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.WindFinalizer)));
                harmony.Patch(AccessTools.Method(typeof(Shockwave), "ActivateShockWave"),
                    new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.WindPrefix)),
                    new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.WindPostfix)), null,
                    new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.WindFinalizer)));
                harmony.Patch(AccessTools.Method(typeof(BlackHole), "OnCollide"),
                    prefix: new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.BlackHolePrefix)));
                harmony.Patch(AccessTools.Method(typeof(BlackHole), "GravityForce"),
                    prefix: new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.BlackHoleGravityPrefix)));
                // AddForce and AddForceAtPosition share ForcePrefix, so both routes for pushing a
                // rounded rect pass through one check.
                harmony.Patch(AccessTools.Method(typeof(DPhysicsRoundedRect), "AddForce"),
                    prefix: new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.ForcePrefix)));
                harmony.Patch(AccessTools.Method(typeof(DPhysicsRoundedRect), "AddForceAtPosition"),
                    prefix: new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.ForcePrefix)));
                // PropertySetter targets the setter of Scale, so the prefix runs on assignment
                // only, not when Scale is read.
                harmony.Patch(AccessTools.PropertySetter(typeof(DPhysicsRoundedRect), "Scale"),
                    prefix: new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.ScalePrefix)));
                // CloudPairPostfix runs after both the X-axis and the Y-axis sweep.
                harmony.Patch(AccessTools.Method(typeof(DetPhysics), "SortAndSweepXAxis"), null,
                    new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.CloudPairPostfix)));
                harmony.Patch(AccessTools.Method(typeof(DetPhysics), "SortAndSweepYAxis"), null,
                    new HarmonyMethod(typeof(SurfaceAttacks), nameof(SurfaceAttacks.CloudPairPostfix)));
                harmony.Patch(AccessTools.Method(typeof(ResizablePlatform), "UpdateSim"), null,
                    new HarmonyMethod(typeof(PlatformPhysics), nameof(PlatformPhysics.ResizePostfix)));
                harmony.Patch(AccessTools.Method(typeof(PlayerPhysics), "MoveAlongCurrentPlatFormSwapIfBlocked"),
                    prefix: new HarmonyMethod(typeof(BubblePlatform), nameof(BubblePlatform.HopPrefix)));
                // Priority.Last on a prefix makes it run after other plugins' prefixes on
                // SpawnPlayers.
                harmony.Patch(AccessTools.Method(typeof(GameSessionHandler), "SpawnPlayers"),
                    new HarmonyMethod(typeof(MapEditorBridge), nameof(MapEditorBridge.SpawnPlayersPrefix)) { priority = Priority.Last });
                // Found by string because the type lives in the map editor's scripting code.
                harmony.Patch(AccessTools.Method("MapMaker.Lua_stuff.LuaMain:SetUpScriptFuncsons"), null,
                    new HarmonyMethod(typeof(MapEditorBridge), nameof(MapEditorBridge.ScriptPostfix)));
                harmony.Patch(AccessTools.Method(typeof(DetPhysics), "RaycastBeam", new[] { typeof(int) }),
                    new HarmonyMethod(typeof(MapEditorBridge), nameof(MapEditorBridge.BeamPrefix)),
                    new HarmonyMethod(typeof(MapEditorBridge), nameof(MapEditorBridge.BeamPostfix)), null,
                    new HarmonyMethod(typeof(MapEditorBridge), nameof(MapEditorBridge.BeamFinalizer)));
                // Reached only when every step above succeeded.
                Log.LogInfo("Plataforms+ " + Version + " loaded.");
            }
            catch (Exception exception)
            {
                // UnpatchSelf undoes the patches made through this Guid, so a half-finished
                // startup leaves the game methods as they were.
                if (harmony != null)
                    harmony.UnpatchSelf();
                Log.LogError("More Platforms Beta nao foi ativado: " + exception);
                // Rethrowing keeps the original stack trace and lets BepInEx record the plugin as
                // failed, instead of running with partial hooks.
                throw;
            }
        }

        private void OnDestroy()
        {
            // Patches are removed before assets are released, so no hook can run against art or
            // audio that has already been freed.
            if (harmony != null)
                harmony.UnpatchSelf();
            MelvolinSprites.Release();
            SandDecorationRendering.Reset();
            DesertDecorationArt.Release();
            RootArt.Release();
            SurfaceEffects.Release();
            SurfaceAudio.Release();
        }

        /// <summary>
        /// Runs every frame on the plugin's GameObject.
        /// </summary>
        private void Update() { PlatformTestKit.Poll(); }
    }
}
