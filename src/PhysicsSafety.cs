/*
 * Harmony patches that keep the deterministic physics engine from indexing past its arrays or
 * touching destroyed colliders. Before each Simulate they flush pending terrain and wood work,
 * advance quicksand, remove destroyed colliders and grow scratch buffers. Collider Initialize
 * calls grow the body lists, and the axis sweeps grow the manifold buffer. The thread-static
 * indicesInUse flag blocks RemoveDestroyedColliders while collider indices are live. Simulate
 * raises it, and the finalizer of a Simulate outside any tick lowers it. Inside a tick it stays
 * raised until the tick's finalizer restores the value saved on entry.
 */
using System;
using System.Reflection;
using BoplFixedMath;
using HarmonyLib;

namespace BelteVo
{
    public static class PhysicsSafety
    {
        /// <summary>
        /// These are resolved once, when the class is first used, so a missing private field makes
        /// that first use throw before any patch is applied.
        /// </summary>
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
        /// <summary>
        /// These are per thread. tickDepth counts nested TickSimulation calls, so a Simulate
        /// finalizer inside a tick leaves the flag alone.
        /// </summary>
        [ThreadStatic]private static bool indicesInUse;
        [ThreadStatic]private static int tickDepth;
        private static FieldInfo Field(string name)=>typeof(DetPhysics).GetField(name,BindingFlags.Instance|BindingFlags.NonPublic)??throw new MissingFieldException("DetPhysics",name);
        public static void Install(Harmony harmony)
        {
            // Prefixes at priority 800 run ahead of default-priority prefixes, and finalizers at 0
            // run after the rest, so these patches bracket other patches.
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
        /// <summary>
        /// The flag is saved so the finalizer can put it back whether the tick returns or throws.
        /// </summary>
        public static void TickPrefix(out bool __state)
        {__state=indicesInUse;tickDepth++;}
        public static Exception TickFinalizer(Exception __exception,bool __state)
        {tickDepth--;indicesInUse=__state;return __exception;}
        public static void SimulatePrefix(DetPhysics __instance,Fix deltaTime = default)
        {
            // RemoveDestroyedColliders is called before indicesInUse is set, so it runs in the
            // first Simulate of a tick. A later Simulate in the same tick finds the flag still
            // raised, and that removal is skipped.
            RootTerrain.FlushPending(); WoodPlatform.FlushPending();QuicksandSystem.Tick(deltaTime);__instance.RemoveDestroyedColliders();EnsureScratch(__instance);collisionCount.SetValue(__instance,0);indicesInUse=true;
        }
        public static Exception SimulateFinalizer(Exception __exception)
        {if(tickDepth==0)indicesInUse=false;return __exception;}
        /// <summary>
        /// Returning false skips the original method, so no colliders are removed while indices are
        /// in use.
        /// </summary>
        public static bool RemovePrefix() => !indicesInUse;
        /// <summary>
        /// Answers false without running the original when the collider or its fixed transform is
        /// null or destroyed.
        /// </summary>
        public static bool ActivePrefix(PhysicsParent pp,ref bool __result){if(pp.monobehaviourCollider is null||pp.monobehaviourCollider.IsDestroyed||pp.fixTrans is null||pp.fixTrans.IsDestroyed){__result=false;return false;}return true;}
        /// <summary>
        /// Runs before each shape's Initialize and grows all three body lists to one more than
        /// their current length, whatever kind of shape is being added.
        /// </summary>
        public static void ColliderPrefix()
        {var p=DetPhysics.Get();
            EnsureBodyCapacity(p.roundedRects,p.roundedRects.Length+1);
            EnsureBodyCapacity(p.circles,p.circles.Length+1);
            EnsureBodyCapacity(p.boxes,p.boxes.Length+1);}
        public static void EnsureBodyCapacity<T>(PhysicsBodyList<T> list,int needed)
        {
            // All three arrays end at one shared size: at least needed and the largest current
            // array, reached by doubling the smallest. Example: colliders 4, bodies 16, parents 16
            // and needed 5 give Grow(4, 16) = 16. With 8, 8, 8 and needed 9, all three become 16.
            var declared=Math.Max(needed,Math.Max(list.colliders.Length,Math.Max(list.physicsBodies.Length,list.physicsParents.Length)));
            if(list.colliders.Length>=needed&&list.physicsBodies.Length>=needed&&list.physicsParents.Length>=needed)return;
            // The floor of 1 keeps Grow from looping forever when an array is empty.
            declared=Grow(Math.Max(1,Math.Min(list.colliders.Length,Math.Min(list.physicsBodies.Length,list.physicsParents.Length))),declared);
            Array.Resize(ref list.colliders,declared);Array.Resize(ref list.physicsBodies,declared);Array.Resize(ref list.physicsParents,declared);}
        private static int Grow(int current,int needed)
        {while(current<needed)current=checked(current*2);return current;}
        private static void EnsureArray(DetPhysics physics,FieldInfo field,int needed)
        {var array=(Array)field.GetValue(physics);if(array.Length>=needed)return;
            // Existing elements are copied, the new tail holds default values, and the larger
            // array replaces the field.
            var replacement=Array.CreateInstance(array.GetType().GetElementType(),Grow(Math.Max(1,array.Length),needed));Array.Copy(array,replacement,array.Length);field.SetValue(physics,replacement);}
        public static void EnsureScratch(DetPhysics physics)
        {
            // One bounding box is kept per rounded rect, circle and box, with never fewer than one
            // slot.
            EnsureArray(physics,bounds,Math.Max(1,physics.roundedRects.Length+physics.circles.Length+physics.boxes.Length));
            var ropeCount=physics.ropes is null?0:physics.ropes.ropeBodies.Length;
            // Covers rounded rects plus rope bodies, and a null ropes object counts as zero.
            EnsureArray(physics,ropeBounds,Math.Max(1,physics.roundedRects.Length+ropeCount));
        }
        public static void SweepPostfix(DetPhysics __instance)
        {
            // The manifold buffer must exceed the longest candidate pair list by one. Example:
            // lists of 3, 10 and 0 pairs give needed 11.
            var needed=1;foreach(var f in pairs)needed=Math.Max(needed,((System.Collections.Generic.List<IdPair>)f.GetValue(__instance)).Count+1);
            EnsureArray(__instance,manifolds,needed);}
    }
}
