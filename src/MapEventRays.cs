/*
 * Fires map-event rays from a given origin and angle by reusing the game's own ray guns. Fire
 * sends duplicator events to Duplicate and every other type to a grow or shrink ray. Each gun is
 * copied once on first use, cached in a field and reused until Dispose destroys it. Scale shots
 * overwrite the prefab multipliers for one shot and restore them afterwards, while duplicator
 * shots do their own raycast and then either copy a platform or apply the gun's generic
 * duplication effect.
 */
using System;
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
        /// <summary>
        /// Lazily created copies; null until first needed and null again after Dispose.
        /// </summary>
        private ShootDuplicator duplicator;
        private ShootScaleChange grow, shrink;
        public void Fire(MelvolinMapData.EventSpec e, int hierarchy)
        {
            if(e.Type=="duplicator"){Duplicate(e,hierarchy);return;}
            // Any type other than duplicator or shrink, including an unknown one, is fired as a
            // grow ray.
            bool smaller=e.Type=="shrink";
            var gun=EnsureScale(smaller); var prefab=gun.ScaleChangerPrefab;
            // The sign flips every factor for shrink, so PlatformFactor 0.5 becomes a multiplier
            // of -0.5 and HoleGrowth 2 becomes an inverse of -0.5.
            var oldSelf=prefab.multiplier;var oldPlayer=prefab.PlayerMultiplier;var oldSmall=prefab.smallNonPlayersMultiplier;double direction=smaller?-1:1;var oldInverse=gun.blackHoleGrowthInverse01;
            // Degrees are converted to radians, so Angle 90 aims along (0,1); the finally block
            // restores the prefab values even if Shoot throws, so the next shot starts from the
            // earlier values.
            try{prefab.multiplier=(Fix)(direction*e.PlatformFactor);prefab.PlayerMultiplier=(Fix)(direction*e.PlayerFactor);prefab.smallNonPlayersMultiplier=prefab.multiplier;gun.blackHoleGrowthInverse01=(Fix)(direction/e.HoleGrowth);var r=(Fix)e.Angle*Fix.Pi/(Fix)180;bool hit=false;gun.Shoot(new Vec2((Fix)e.X,(Fix)e.Y),new Vec2(Fix.Cos(r),Fix.Sin(r)),ref hit,Constants.ENVIRONMENTAL_PLAYER_ID,true);}
            finally{prefab.multiplier=oldSelf;prefab.PlayerMultiplier=oldPlayer;prefab.smallNonPlayersMultiplier=oldSmall;gun.blackHoleGrowthInverse01=oldInverse;}
        }
        /// <summary>
        /// The component is added to an inactive object, and the object is activated only after the
        /// public, writable instance fields are copied from the source; readonly fields keep their
        /// defaults.
        /// </summary>
        private static T CopyGun<T>(T source,string name)where T:MonoBehaviour{var o=new GameObject(name);o.SetActive(false);o.AddComponent<FixTransform>();var c=o.AddComponent<T>();const BindingFlags f=BindingFlags.Public|BindingFlags.Instance;foreach(var field in typeof(T).GetFields(f))if(!field.IsInitOnly)field.SetValue(c,field.GetValue(source));o.SetActive(true);return c;}
        private ShootScaleChange EnsureScale(bool smaller)
        {
            // The prefab is read from a static field found by reflection; a missing type, field or
            // value all end in the exception.
            var gun=smaller?shrink:grow;if(gun!=null)return gun;var mapType=AccessTools.TypeByName("MapMaker.ShootRay");var field=mapType?.GetField(smaller?"StrinkGameObjectPrefab":"GrowGameObjectPrefab");var prefab=field?.GetValue(null)as GameObject;if(prefab==null)throw new InvalidOperationException("Prefab do raio de escala não encontrado.");gun=CopyGun(prefab.GetComponent<ShootScaleChange>(),smaller?"_MelvolinMapShrinkRay":"_MelvolinMapGrowRay");if(smaller)shrink=gun;else grow=gun;return gun;
        }
        private void EnsureDuplicator()
        {
            if(duplicator!=null)return;
            // Takes the first loaded duplicator whose four effect prefabs are all set, because the
            // copy uses them to draw the ray and to duplicate platforms.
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
            // An origin inside a rounded rectangle counts as a hit without casting; otherwise the
            // ray is cast up to Length.
            var hit=physics.PointCheckAllRoundedRects(origin);
            if(!hit)hit=physics.RaycastToClosestTriple(origin,ray,(Fix)e.Length,duplicator.collisionMaskNoWater,duplicator.tripleRaycastRadius);
            // Only a hit with a fix transform is a target; the drawn ray ends at the hit distance
            // or runs the full Length.
            bool target=hit&&hit.pp.fixTrans!=null;
            duplicator.spawnRayCastEffect((UnityEngine.Vector2)origin,(UnityEngine.Vector2)ray,target?(float)hit.nearDist:(float)e.Length,target,false);
            AudioManager.Get().Play("fireRaygun");
            if(!target)return;
            var platform=hit.pp.fixTrans.GetComponent<StickyRoundedRectangle>();
            // Boulders take the generic duplication path even though they carry a rounded
            // rectangle.
            if (platform!=null&&platform.GetComponent<Boulder>()==null)
            {
                var terrain=RootTerrain.From(platform);
                // When the hit part belongs to a terrain root, the root's rectangle is duplicated
                // instead.
                if(terrain!=null)platform=terrain.GetComponent<StickyRoundedRectangle>();
                var ground=platform.GetGroundBody();var spawn=ShootDuplicator.PlatformSpawnPos(ray,ground.right,ground.up,ground.position,platform);
                // The id keeps the low 20 bits of the event Id on a fixed base, so Id 5 gives
                // 1400000005.
                FixTransform.InstantiateFixed<DuplicatePlatformEffect>(duplicator.platformEffect,spawn).Initialize(platform,ray,duplicator.PlatformShakeDuration,1400000000+(e.Id&0xFFFFF));
            }
            else
            {bool handled=false;var host=hit.pp.fixTrans;duplicator.ApplyDuplicationEffect(hit,host.position,hit.nearPos,host.gameObject,ray,origin,hit.layer,Constants.ENVIRONMENTAL_PLAYER_ID,ref handled,false);}
        }
        /// <summary>
        /// Nulling the fields lets a later Fire rebuild the guns.
        /// </summary>
        public void Dispose()
        {if(duplicator!=null)UnityEngine.Object.Destroy(duplicator.gameObject);if(grow!=null)UnityEngine.Object.Destroy(grow.gameObject);if(shrink!=null)UnityEngine.Object.Destroy(shrink.gameObject);duplicator=null;grow=shrink=null;}
    }
}
