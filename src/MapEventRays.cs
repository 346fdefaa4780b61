using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BelteVo
{
    public sealed class MapEventRays : IDisposable
    {
        private ShootDuplicator duplicator;
        private ShootScaleChange grow, shrink;
        public void Fire(MelvolinMapData.EventSpec e, int hierarchy)
        {
            if(e.Type=="duplicator"){Duplicate(e,hierarchy);return;}
            bool smaller=e.Type=="shrink";
            var gun=EnsureScale(smaller); var prefab=gun.ScaleChangerPrefab;
            // The prefab and gun values are shared, so they are saved here and put back in the
            // finally block even if Shoot throws.
            var oldSelf=prefab.multiplier;var oldPlayer=prefab.PlayerMultiplier;var oldSmall=prefab.smallNonPlayersMultiplier;double direction=smaller?-1:1;var oldInverse=gun.blackHoleGrowthInverse01;
            // A direction of -1 flips every factor for shrinking. The hole value is the inverse of
            // HoleGrowth, so a HoleGrowth of 0 divides by zero in the double math before the cast
            // to Fix. The angle is converted from degrees to radians, so 90 gives (0,1).
            try{prefab.multiplier=(Fix)(direction*e.PlatformFactor);prefab.PlayerMultiplier=(Fix)(direction*e.PlayerFactor);prefab.smallNonPlayersMultiplier=prefab.multiplier;gun.blackHoleGrowthInverse01=(Fix)(direction/e.HoleGrowth);var r=(Fix)e.Angle*Fix.Pi/(Fix)180;bool hit=false;gun.Shoot(new Vec2((Fix)e.X,(Fix)e.Y),new Vec2(Fix.Cos(r),Fix.Sin(r)),ref hit,Constants.ENVIRONMENTAL_PLAYER_ID,true);}
            finally{prefab.multiplier=oldSelf;prefab.PlayerMultiplier=oldPlayer;prefab.smallNonPlayersMultiplier=oldSmall;gun.blackHoleGrowthInverse01=oldInverse;}
        }
        /// <summary>
        /// The object stays inactive while public fields are copied, so the component's Awake and
        /// OnEnable run only after it already holds the source's values. Readonly fields are
        /// skipped because they cannot be set.
        /// </summary>
        private static T CopyGun<T>(T source,string name)where T:MonoBehaviour{var o=new GameObject(name);o.SetActive(false);o.AddComponent<FixTransform>();var c=o.AddComponent<T>();const BindingFlags f=BindingFlags.Public|BindingFlags.Instance;foreach(var field in typeof(T).GetFields(f))if(!field.IsInitOnly)field.SetValue(c,field.GetValue(source));o.SetActive(true);return c;}
        private ShootScaleChange EnsureScale(bool smaller)
        {
            // Each ray copy is built once, on first use, and then cached. It throws when the map
            // maker's prefab field is missing or null.
            var gun=smaller?shrink:grow;if(gun!=null)return gun;var mapType=AccessTools.TypeByName("MapMaker.ShootRay");var field=mapType?.GetField(smaller?"StrinkGameObjectPrefab":"GrowGameObjectPrefab");var prefab=field?.GetValue(null)as GameObject;if(prefab==null)throw new InvalidOperationException("Prefab do raio de escala não encontrado.");gun=CopyGun(prefab.GetComponent<ShootScaleChange>(),smaller?"_MelvolinMapShrinkRay":"_MelvolinMapGrowRay");if(smaller)shrink=gun;else grow=gun;return gun;
        }
        private void EnsureDuplicator()
        {
            if(duplicator!=null)return;
            // Only takes a duplicator that has every particle prefab and the platform effect set,
            // because each of them is used when firing.
            var source=Resources.FindObjectsOfTypeAll<ShootDuplicator>().FirstOrDefault(p=>
                p!=null&&p.RaycastParticlePrefab!=null&&p.OnHitParticlePrefab!=null&&
                p.onSpawnParticlePrefab!=null&&p.platformEffect!=null);
            if(source==null)throw new InvalidOperationException("Prefab do duplicador original não encontrado.");
            duplicator=CopyGun(source,"_MelvolinMapEventDuplicator");
        }
        private void Duplicate(MelvolinMapData.EventSpec e,int hierarchy)
        {
            EnsureDuplicator();
            var radians=(Fix)e.Angle*Fix.Pi/(Fix)180;var origin=new Vec2((Fix)e.X,(Fix)e.Y);var ray=new Vec2(Fix.Cos(radians),Fix.Sin(radians));var physics=DetPhysics.Get();
            // An origin that is already inside a rounded rect counts as a hit without casting a
            // ray.
            var hit=physics.PointCheckAllRoundedRects(origin);
            if(!hit)hit=physics.RaycastToClosestTriple(origin,ray,(Fix)e.Length,duplicator.collisionMaskNoWater,duplicator.tripleRaycastRadius);
            bool target=hit&&hit.pp.fixTrans!=null;
            // The effect is drawn to the hit distance when a target was hit, and to the full
            // length otherwise.
            duplicator.spawnRayCastEffect((UnityEngine.Vector2)origin,(UnityEngine.Vector2)ray,target?(float)hit.nearDist:(float)e.Length,target,false);
            AudioManager.Get().Play("fireRaygun");
            if(!target)return;
            var platform=hit.pp.fixTrans.GetComponent<StickyRoundedRectangle>();
            // Boulders go to the generic duplication branch, not the platform effect.
            if (platform!=null&&platform.GetComponent<Boulder>()==null)
            {
                // For root terrain, the root's own platform is duplicated rather than the part
                // that was hit.
                var terrain=RootTerrain.From(platform);
                if(terrain!=null)platform=terrain.GetComponent<StickyRoundedRectangle>();
                var ground=platform.GetGroundBody();var spawn=ShootDuplicator.PlatformSpawnPos(ray,ground.right,ground.up,ground.position,platform);
                // The seed keeps only the low 20 bits of the event id, giving values from
                // 1400000000 to 1401048575.
                FixTransform.InstantiateFixed<DuplicatePlatformEffect>(duplicator.platformEffect,spawn).Initialize(platform,ray,duplicator.PlatformShakeDuration,1400000000+(e.Id&0xFFFFF));
            }
            else
            {bool handled=false;var host=hit.pp.fixTrans;duplicator.ApplyDuplicationEffect(hit,host.position,hit.nearPos,host.gameObject,ray,origin,hit.layer,Constants.ENVIRONMENTAL_PLAYER_ID,ref handled,false);}
        }
        public void Dispose()
        {if(duplicator!=null)UnityEngine.Object.Destroy(duplicator.gameObject);if(grow!=null)UnityEngine.Object.Destroy(grow.gameObject);if(shrink!=null)UnityEngine.Object.Destroy(shrink.gameObject);duplicator=null;grow=shrink=null;}
    }
    public sealed class MapScope
    {
        public readonly List<SurfaceDefinition> Definitions=new List<SurfaceDefinition>();public readonly HashSet<int> Before=new HashSet<int>();public readonly List<Action> RestoreActions=new List<Action>();public bool DesertEnabled;public bool Restored;
        /// <summary>
        /// Undo actions run in reverse order of registration, and at most once.
        /// </summary>
        public void Restore(){if(Restored)return;for(var i=RestoreActions.Count-1;i>=0;i--)RestoreActions[i]();Restored=true;}
    }
    public sealed class MaterialBall : MonoBehaviour
    {
        public Boulder Ball;
        private bool ready;
        public bool Held=>Ball!=null&&!Ball.IsDestroyed&&!Ball.HasBeenDropped();
        public static string Model(SurfaceKind kind,string source)
        {source=WoodRules.CanonicalModel(source);
            // Every kind without its own model falls back to the wood models. The plank model and
            // solid models are kept as they are, and anything else becomes the crate.
            switch(kind){case SurfaceKind.Ice:return"melvolin_circle";case SurfaceKind.Sand:return"areia_circle";case SurfaceKind.Volcanic:return"vulcanica_circle";case SurfaceKind.Bubble:return"bolha_circle";case SurfaceKind.Cloud:return"nuvem";case SurfaceKind.RootGrass:return"raizes_circle";default:return source=="madeira_tabua"||WoodRules.Solid(source)?source:"madeira_caixote";}}
        public void Initialize()
        {
            if(ready)return;
            // Returns without marking the ball ready until the physics body has been initialized,
            // so a later call can try again.
            var body=GetComponent<DPhysicsRoundedRect>();if(body==null||!body.initHasBeenCalled)return;
            var sticky=GetComponent<StickyRoundedRectangle>();var surface=GetComponent<MelvolinSurface>();if(sticky==null||surface==null)return;
            Ball=GetComponent<Boulder>();ready=true;var renderer=sticky.GetSpriteRenderer();renderer.sprite=MelvolinSprites.Ball(surface.Kind);renderer.color=Color.white;renderer.drawMode=SpriteDrawMode.Simple;
            if(surface.Kind==SurfaceKind.Wood)(GetComponent<WoodPlatform>()??gameObject.AddComponent<WoodPlatform>()).Initialize(renderer.sprite,false);
            if(surface.Kind==SurfaceKind.Bubble)(GetComponent<BubblePlatform>()??gameObject.AddComponent<BubblePlatform>()).Initialize();
            if(surface.Kind==SurfaceKind.Cloud)(GetComponent<CloudPlatform>()??gameObject.AddComponent<CloudPlatform>()).Initialize();
            // Root grass gets its terrain component instead of a skin; every other kind gets a
            // SurfaceSkin.
            if(surface.Kind==SurfaceKind.RootGrass)(GetComponent<RootTerrain>()??gameObject.AddComponent<RootTerrain>()).Initialize();
            else(GetComponent<SurfaceSkin>()??gameObject.AddComponent<SurfaceSkin>()).Initialize();
        }
    }
    public sealed class MoveScope
    {public Fix Acceleration,AirAcceleration,IceRetention,OrdinaryRetention,Speed;public bool Restored;}
    public sealed class OptionalTestInput
    {
        private readonly Func<string,Type> resolve;
        private Func<bool> read;
        private bool initialized, disabled;
        public OptionalTestInput(Func<string,Type> resolver=null){resolve=resolver??(name=>Type.GetType(name,false));}
        public bool Pressed()
        {
            if(disabled)return false;
            // Reflection lookup happens once, lazily. Any exception turns the input off for good,
            // and Pressed then returns false.
            try{if(!initialized){initialized=true;Initialize();}return read!=null&&read();}
            catch(Exception){disabled=true;read=null;return false;}
        }
        private void Initialize()
        {
            // Tries the new Input System's F8 key first, and falls back to the legacy
            // Input.GetKeyDown only when that type is not found.
            var keyboard=resolve("UnityEngine.InputSystem.Keyboard, Unity.InputSystem");
            if(keyboard!=null)
            {
                var current=keyboard.GetProperty("current");var key=keyboard.GetProperty("f8Key");var pressed=key?.PropertyType.GetProperty("wasPressedThisFrame");
                // If the Keyboard type exists but its members do not, read stays null and the
                // legacy fallback is not tried.
                if(current==null||key==null||pressed==null)return;
                read=()=>{var value=current.GetValue(null,null);if(value==null)return false;var button=key.GetValue(value,null);return button!=null&&(bool)pressed.GetValue(button,null);};return;
            }
            var input=resolve("UnityEngine.Input, UnityEngine.InputLegacyModule");
            var method=input?.GetMethod("GetKeyDown",new[]{typeof(string)});
            if(method!=null)read=()=>(bool)method.Invoke(null,new object[]{"f8"});
        }
    }
    public static class PhysicsSafety
    {
        private static readonly FieldInfo bounds=Field("boundingBoxes");
        private static readonly FieldInfo ropeBounds=Field("bb_rope_rr");
        private static readonly FieldInfo manifolds=Field("collisions");
        private static readonly FieldInfo collisionCount=Field("collisionCount");
        private static readonly FieldInfo[] pairs=
        {
            Field("potentialColliderIds_RR_RR"),Field("potentialColliderIds_BoxRR"),
            Field("potentialColliderIds_CircleRR"),Field("potentialColliderIds_CircleCircle"),
            Field("potentialColliderIds_BoxBox"),Field("potentialColliderIds_CircleBox"),
        };
        [ThreadStatic]private static bool indicesInUse;
        [ThreadStatic]private static int tickDepth;
        /// <summary>
        /// Throws at class load when the physics engine lacks one of these private fields, so a
        /// mismatch fails early rather than in the middle of a step.
        /// </summary>
        private static FieldInfo Field(string name)=>typeof(DetPhysics).GetField(name,BindingFlags.Instance|BindingFlags.NonPublic)??throw new MissingFieldException("DetPhysics",name);
        public static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Updater),"TickSimulation"),
                prefix:new HarmonyMethod(typeof(PhysicsSafety),nameof(TickPrefix)){priority=800},
                finalizer:new HarmonyMethod(typeof(PhysicsSafety),nameof(TickFinalizer)){priority=0});
            harmony.Patch(AccessTools.Method(typeof(DetPhysics),"Simulate"),
                prefix:new HarmonyMethod(typeof(PhysicsSafety),nameof(SimulatePrefix)){priority=800},
                finalizer:new HarmonyMethod(typeof(PhysicsSafety),nameof(SimulateFinalizer)){priority=0});
            harmony.Patch(AccessTools.Method(typeof(DetPhysics),"RemoveDestroyedColliders"),
                prefix:new HarmonyMethod(typeof(PhysicsSafety),nameof(RemovePrefix)){priority=800});
            harmony.Patch(AccessTools.Method(typeof(DetPhysics),"IsActive"),
                prefix:new HarmonyMethod(typeof(PhysicsSafety),nameof(ActivePrefix)));
            foreach(var sweep in new[]{"SortAndSweepXAxis","SortAndSweepYAxis"})
                harmony.Patch(AccessTools.Method(typeof(DetPhysics),sweep),
                    postfix:new HarmonyMethod(typeof(PhysicsSafety),nameof(SweepPostfix)){priority=0});
            foreach(var shape in new[] { typeof(DPhysicsRoundedRect), typeof(DPhysicsCircle), typeof(DPhysicsBox) })
                harmony.Patch(AccessTools.Method(shape, "Initialize")
                    ?? throw new MissingMethodException(shape.Name, "Initialize"),
                    prefix:new HarmonyMethod(typeof(PhysicsSafety),nameof(ColliderPrefix)));
        }
        public static void TickPrefix(out bool __state)
        {__state=indicesInUse;tickDepth++;}
        /// <summary>
        /// Restores the flag saved by TickPrefix, so a nested or failing tick leaves the outer
        /// tick's state unchanged; returning __exception passes any failure on untouched.
        /// </summary>
        public static Exception TickFinalizer(Exception __exception,bool __state)
        {tickDepth--;indicesInUse=__state;return __exception;}
        public static void SimulatePrefix(DetPhysics __instance,Fix deltaTime = default)
        {
            // Removes destroyed colliders and grows scratch arrays before the step, then zeroes
            // the collision count and marks the indices as in use; from this point until the step
            // ends, RemovePrefix blocks any further removal.
            RootTerrain.FlushPending(); WoodPlatform.FlushPending();QuicksandSystem.Tick(deltaTime);__instance.RemoveDestroyedColliders();EnsureScratch(__instance);collisionCount.SetValue(__instance,0);indicesInUse=true;
        }
        /// <summary>
        /// Clears the flag only when no tick is running; inside a tick, TickFinalizer puts back the
        /// saved value instead.
        /// </summary>
        public static Exception SimulateFinalizer(Exception __exception)
        {if(tickDepth==0)indicesInUse=false;return __exception;}
        /// <summary>
        /// Returning false skips the original method, so colliders are never removed while the
        /// collision indices from the current step are still being read.
        /// </summary>
        public static bool RemovePrefix() => !indicesInUse;
        public static bool ActivePrefix(PhysicsParent pp,ref bool __result){if(pp.monobehaviourCollider is null||pp.monobehaviourCollider.IsDestroyed||pp.fixTrans is null||pp.fixTrans.IsDestroyed){__result=false;return false;}return true;}
        public static void ColliderPrefix()
        {var p=DetPhysics.Get();
            // Each shape initialization reserves room for one more body in every list, because the
            // prefix cannot tell which list the new collider will join.
            EnsureBodyCapacity(p.roundedRects,p.roundedRects.Length+1);
            EnsureBodyCapacity(p.circles,p.circles.Length+1);
            EnsureBodyCapacity(p.boxes,p.boxes.Length+1);}
        public static void EnsureBodyCapacity<T>(PhysicsBodyList<T> list,int needed)
        {
            // The target size is at least the largest of the three parallel arrays, so the longest
            // one never shrinks when the others catch up.
            var declared=Math.Max(needed,Math.Max(list.colliders.Length,Math.Max(list.physicsBodies.Length,list.physicsParents.Length)));
            if(list.colliders.Length>=needed&&list.physicsBodies.Length>=needed&&list.physicsParents.Length>=needed)return;
            // Doubles from the shortest array, with a floor of 1, until the target is reached. For
            // example, with lengths 4, 4, 4 and needed 5, the result is 8, and all three arrays
            // are resized to 8.
            declared=Grow(Math.Max(1,Math.Min(list.colliders.Length,Math.Min(list.physicsBodies.Length,list.physicsParents.Length))),declared);
            Array.Resize(ref list.colliders,declared);Array.Resize(ref list.physicsBodies,declared);Array.Resize(ref list.physicsParents,declared);}
        private static int Grow(int current,int needed)
        {while(current<needed)current=checked(current*2);return current;}
        private static void EnsureArray(DetPhysics physics,FieldInfo field,int needed)
        {var array=(Array)field.GetValue(physics);if(array.Length>=needed)return;
            var replacement=Array.CreateInstance(array.GetType().GetElementType(),Grow(Math.Max(1,array.Length),needed));Array.Copy(array,replacement,array.Length);field.SetValue(physics,replacement);}
        public static void EnsureScratch(DetPhysics physics)
        {
            // The bounds scratch array has one slot per body of every shape, with at least 1, so
            // an empty world still gets a non-empty array.
            EnsureArray(physics,bounds,Math.Max(1,physics.roundedRects.Length+physics.circles.Length+physics.boxes.Length));
            var ropeCount=physics.ropes is null?0:physics.ropes.ropeBodies.Length;
            EnsureArray(physics,ropeBounds,Math.Max(1,physics.roundedRects.Length+ropeCount));
        }
        public static void SweepPostfix(DetPhysics __instance)
        {
            // The manifold buffer needs one slot more than the longest candidate-pair list. For
            // example, with pair lists of 3, 10 and 0 entries, the buffer needs at least 11 slots.
            var needed=1;foreach(var f in pairs)needed=Math.Max(needed,((System.Collections.Generic.List<IdPair>)f.GetValue(__instance)).Count+1);
            EnsureArray(__instance,manifolds,needed);}
    }
    public static class PlatformPhysics
    {
        public static void DisableHome(StickyRoundedRectangle p)
        {var a=p.GetComponent<AnimateVelocity>();if(a!=null)a.enabled=false;var g=p.GetComponent<GrowOnStart>();if(g!=null)g.enabled=false;}
        public static void Kinematic(StickyRoundedRectangle p)
        {
            // Material balls keep their own physics and are never changed here.
            if(p!=null&&p.GetComponent<MaterialBall>()!=null)return;
            if(p==null||p.IsDestroyed)return;var shape=p.DPhysicsShape();var ground=p.GetGroundBody();DisableHome(p);
            ground.InverseMass=SurfaceRules.ControlledInverseMass;ground.InverseMomentOfInertia=SurfaceRules.ControlledInverseMass;ground.gravityScale=Fix.Zero;shape.SetGravityScale(Fix.Zero);ground.velocity=Vec2.zero;ground.angularVelocity=Fix.Zero;
        }
        public static void Lightweight(StickyRoundedRectangle p)
        {
            if(p!=null&&p.GetComponent<MaterialBall>()!=null)return;
            if(p==null||p.IsDestroyed)return;
            var controlled=p.GetComponent<MapBodyOverride>();
            if(controlled!=null&&controlled.Controlled){Kinematic(p);return;}
            var shape=p.DPhysicsShape();var e=shape.CalcExtents();var ground=p.GetGroundBody();
            // The size includes the corner radius on both sides. Density has a floor of 0.18; for
            // example, a 4 by 2 platform gives a density of max(0.18, 0.2) = 0.2 and a mass of
            // 2.25.
            Fix width=(e.x+shape.radius)*(Fix)2,height=(e.y+shape.radius)*(Fix)2,defaultDensity=Fix.Max((Fix)0.18,width*height*(Fix)0.025),defaultMass=defaultDensity*(Fix)11.25;
            DisableHome(p);ground.InverseMass=Fix.One/defaultMass;
            // The rectangle moment of inertia is floored at 0.05 before scaling, so very thin
            // pieces still turn within limits.
            ground.InverseMomentOfInertia=Fix.One/(Fix.Max((Fix)0.05,defaultDensity*(width*width+height*height)/(Fix)12)*(Fix)11.25);
            var wood=p.GetComponent<WoodPlatform>();bool fragment=wood!=null&&wood.IsFragment;
            var surface=p.GetComponent<MelvolinSurface>();
            bool solid=surface!=null&&WoodRules.Solid(surface.ModelName);
            if(solid)
            {var assetDensity=wood!=null&&wood.Density>Fix.Zero?wood.Density:WoodRules.Density(width,height);var mass=WoodRules.Mass(width,height,assetDensity);ground.InverseMass=Fix.One/mass;ground.InverseMomentOfInertia=Fix.One/WoodRules.Inertia(width,height,mass);}
            shape.SetGravityScale(ground.gravityScale=Fix.Zero);
            ground.airFriction01=fragment?(Fix)0.94:(Fix)0.98;ground.rotationalDrag01=fragment?(Fix)0.86:(Fix)0.94;
            // Solid models override the drag values above, but fragments keep the same values
            // either way.
            if(solid){ground.airFriction01=fragment?(Fix)0.94:(Fix)0.97;ground.rotationalDrag01=fragment?(Fix)0.86:(Fix)0.9;}
            var physics=DetPhysics.Get();var earlyIndex=physics.roundedRects.ColliderIndex(shape.GetPhysicsParent().instanceId);
            // Physics bodies are copied by value, so the changed copy has to be written back into
            // the array.
            var earlyBody=physics.roundedRects.physicsBodies[earlyIndex];earlyBody.airDrag=ground.airFriction01;earlyBody.rotationalDrag=ground.rotationalDrag01;physics.roundedRects.physicsBodies[earlyIndex]=earlyBody;
            // Only the bounciness depends on fragment; ApplyBody always runs.
            if(fragment) shape.SetBounciness(Fix.Zero);MapEditorBridge.ApplyBody(p);
        }
        public static void SynchronizePose(StickyRoundedRectangle p)
        {
            if(p==null||p.IsDestroyed||p.GetGroundBody()==null||!p.GetGroundBody().HasBeenInitialized)return;
            p.DPhysicsShape().UpdatePhysicsPositions();var body=p.GetGroundBody();body.GetFixTransform().SyncTransform();}
        public static void ResizePostfix(ResizablePlatform __instance)
        {var material=__instance.GetComponent<MaterialBall>();if(material!=null)return;
            if(__instance.GetComponent<RootTerrain>()!=null||__instance.GetComponent<RootTerrainPart>()!=null){Kinematic(__instance.GetComponent<StickyRoundedRectangle>());return;}
            var surface=__instance.GetComponent<MelvolinSurface>();var platform=__instance.GetComponent<StickyRoundedRectangle>();
            if(surface==null){MapEditorBridge.ApplyBody(platform);return;}
            // Wood bodies are handled through Lightweight, which already calls ApplyBody, so
            // ApplyBody is skipped here for wood to avoid running it twice.
            if(surface.Kind==SurfaceKind.Wood)Lightweight(platform);if(surface.Kind==SurfaceKind.Cloud||surface.Kind==SurfaceKind.Bubble)Kinematic(platform);if(surface.Kind!=SurfaceKind.Wood)MapEditorBridge.ApplyBody(platform);}
        public static void Release(PlayerPhysics physics)
        {if(physics.IsGrounded()){var ground=physics.getAttachedGround();var player=physics.GetPlayerBody();var normal=ground.currentNormal(player);player.selfImposedVelocity=new Vec2(normal.y,-normal.x)*physics.groundedSpeed;physics.UnGround(true,false);}}
        public static void Drop(StickyRoundedRectangle platform)
        {foreach(var player in UnityEngine.Object.FindObjectsOfType<PlayerPhysics>())if(player.IsGrounded()&&player.getAttachedGround()==platform)Release(player);}
        public static void RadialBurst(Vec2 center,Fix radius,Fix? strength=null)
        {foreach(var player in UnityEngine.Object.FindObjectsOfType<PlayerPhysics>()){var body=player.GetPlayerBody();if(body==null)continue;var offset=body.position-center;var distance=Vec2.Magnitude(offset);var value=LandingPolicy.BurstStrength(distance,radius)*(strength??Fix.One);if(value<=Fix.Zero)continue;Release(player);var direction=distance>(Fix)0.001?offset/distance:Vec2.up;body.selfImposedVelocity+=direction*value;}}
    }
}
