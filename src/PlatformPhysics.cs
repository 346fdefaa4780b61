/*
 * Sets platform bodies up as pinned or free-moving and lets players off them. Kinematic pins a
 * body with zero gravity and velocity and the controlled inverse mass. Lightweight gives wood a
 * size-based mass and inertia, picks drag by fragment and solid model, copies that drag into the
 * engine's rounded-rect body, then applies editor body settings. ResizePostfix routes a resized
 * platform by its surface. Release, Drop and RadialBurst unground players, moving them along the
 * surface or outward.
 */
using BoplFixedMath;

namespace BelteVo
{
    public static class PlatformPhysics
    {
        public static void DisableHome(StickyRoundedRectangle p)
        {var a=p.GetComponent<AnimateVelocity>();if(a!=null)a.enabled=false;var g=p.GetComponent<GrowOnStart>();if(g!=null)g.enabled=false;}
        public static void Kinematic(StickyRoundedRectangle p)
        {
            // Objects with a MaterialBall are left untouched by both setups.
            if(p!=null&&p.GetComponent<MaterialBall>()!=null)return;
            if(p==null||p.IsDestroyed)return;var shape=p.DPhysicsShape();var ground=p.GetGroundBody();DisableHome(p);
            // The inverse moment of inertia takes the same controlled value as the inverse mass,
            // and gravity is zeroed on both the body and the shape.
            ground.InverseMass=SurfaceRules.ControlledInverseMass;ground.InverseMomentOfInertia=SurfaceRules.ControlledInverseMass;ground.gravityScale=Fix.Zero;shape.SetGravityScale(Fix.Zero);ground.velocity=Vec2.zero;ground.angularVelocity=Fix.Zero;
        }
        public static void Lightweight(StickyRoundedRectangle p)
        {
            if(p!=null&&p.GetComponent<MaterialBall>()!=null)return;
            if(p==null||p.IsDestroyed)return;
            var controlled=p.GetComponent<MapBodyOverride>();
            // A body the editor marks controlled is pinned instead of freed.
            if(controlled!=null&&controlled.Controlled){Kinematic(p);return;}
            var shape=p.DPhysicsShape();var e=shape.CalcExtents();var ground=p.GetGroundBody();
            // Example: extents 2 by 0.5 and radius 0.5 give width 5 and height 2. Then 10 x 0.025
            // = 0.25 beats the 0.18 floor, so density is 0.25 and mass is 2.8125.
            Fix width=(e.x+shape.radius)*(Fix)2,height=(e.y+shape.radius)*(Fix)2,defaultDensity=Fix.Max((Fix)0.18,width*height*(Fix)0.025),defaultMass=defaultDensity*(Fix)11.25;
            DisableHome(p);ground.InverseMass=Fix.One/defaultMass;
            // In the same example, 0.25 x (25 + 4) / 12 is about 0.604, and times 11.25 about 6.8;
            // its reciprocal becomes the inverse inertia.
            ground.InverseMomentOfInertia=Fix.One/(Fix.Max((Fix)0.05,defaultDensity*(width*width+height*height)/(Fix)12)*(Fix)11.25);
            var wood=p.GetComponent<WoodPlatform>();bool fragment=wood!=null&&wood.IsFragment;
            var surface=p.GetComponent<MelvolinSurface>();
            bool solid=surface!=null&&WoodRules.Solid(surface.ModelName);
            // Solid wood models replace the size-based mass with WoodRules, using the platform's
            // own density when it is positive.
            if(solid)
            {var assetDensity=wood!=null&&wood.Density>Fix.Zero?wood.Density:WoodRules.Density(width,height);var mass=WoodRules.Mass(width,height,assetDensity);ground.InverseMass=Fix.One/mass;ground.InverseMomentOfInertia=Fix.One/WoodRules.Inertia(width,height,mass);}
            shape.SetGravityScale(ground.gravityScale=Fix.Zero);
            // Fragments get 0.94 and 0.86 either way. Whole pieces get 0.98 and 0.94, or 0.97 and
            // 0.9 when solid.
            ground.airFriction01=fragment?(Fix)0.94:(Fix)0.98;ground.rotationalDrag01=fragment?(Fix)0.86:(Fix)0.94;
            if(solid){ground.airFriction01=fragment?(Fix)0.94:(Fix)0.97;ground.rotationalDrag01=fragment?(Fix)0.86:(Fix)0.9;}
            var physics=DetPhysics.Get();var index=physics.roundedRects.ColliderIndex(shape.GetPhysicsParent().instanceId);
            // The engine keeps its own drag per body, so the entry at the collider's index is
            // copied out, edited and stored back.
            var body=physics.roundedRects.physicsBodies[index];body.airDrag=ground.airFriction01;body.rotationalDrag=ground.rotationalDrag01;physics.roundedRects.physicsBodies[index]=body;
            // ApplyBody runs last so the editor's body settings lay over the values set above.
            if(fragment) shape.SetBounciness(Fix.Zero);MapEditorBridge.ApplyBody(p);
        }
        public static void SynchronizePose(StickyRoundedRectangle p)
        {
            // Skipped until the ground body is initialized.
            if(p==null||p.IsDestroyed||p.GetGroundBody()==null||!p.GetGroundBody().HasBeenInitialized)return;
            p.DPhysicsShape().UpdatePhysicsPositions();var body=p.GetGroundBody();body.GetFixTransform().SyncTransform();}
        public static void ResizePostfix(ResizablePlatform __instance)
        {var material=__instance.GetComponent<MaterialBall>();if(material!=null)return;
            if(__instance.GetComponent<RootTerrain>()!=null||__instance.GetComponent<RootTerrainPart>()!=null){Kinematic(__instance.GetComponent<StickyRoundedRectangle>());return;}
            var surface=__instance.GetComponent<MelvolinSurface>();var platform=__instance.GetComponent<StickyRoundedRectangle>();
            if(surface==null){MapEditorBridge.ApplyBody(platform);return;}
            // Wood goes to Lightweight, which applies editor body settings itself. Cloud and
            // bubble are pinned, and every kind but wood then gets ApplyBody.
            if(surface.Kind==SurfaceKind.Wood)Lightweight(platform);if(surface.Kind==SurfaceKind.Cloud||surface.Kind==SurfaceKind.Bubble)Kinematic(platform);if(surface.Kind!=SurfaceKind.Wood)MapEditorBridge.ApplyBody(platform);}
        public static void Release(PlayerPhysics physics)
        {if(physics.IsGrounded()){var ground=physics.getAttachedGround();var player=physics.GetPlayerBody();var normal=ground.currentNormal(player);player.selfImposedVelocity=new Vec2(normal.y,-normal.x)*physics.groundedSpeed;physics.UnGround(true,false);}}
        public static void Drop(StickyRoundedRectangle platform)
        {foreach(var player in UnityEngine.Object.FindObjectsOfType<PlayerPhysics>())if(player.IsGrounded()&&player.getAttachedGround()==platform)Release(player);}
        /// <summary>
        /// Players at zero strength are skipped. Within 0.001 of the center, the push goes straight
        /// up.
        /// </summary>
        public static void RadialBurst(Vec2 center,Fix radius,Fix? strength=null)
        {foreach(var player in UnityEngine.Object.FindObjectsOfType<PlayerPhysics>()){var body=player.GetPlayerBody();if(body==null)continue;var offset=body.position-center;var distance=Vec2.Magnitude(offset);var value=LandingPolicy.BurstStrength(distance,radius)*(strength??Fix.One);if(value<=Fix.Zero)continue;Release(player);var direction=distance>(Fix)0.001?offset/distance:Vec2.up;body.selfImposedVelocity+=direction*value;}}
    }
}
