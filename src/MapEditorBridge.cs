/*
 * Applies a map document's per-player ability loadouts and round timer to a game session and later
 * undoes them, and connects the map editor to the game through Harmony patch methods. Configure
 * parses JSON with the MapMaker assembly's MiniJSON parser, maps the result onto the document type
 * with Decode, and replaces any running MapEditorRuntime with a new one; SpawnPlayersPrefix then
 * passes each session to that runtime. ApplyBody reshapes physics bodies that carry a
 * MapBodyOverride. The beam hooks cap DetPhysics.maxBeamDistance for listed beam bodies only while
 * one patched call runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BelteVo
{
/// <summary>
/// Swaps player ability lists and the sudden-death timer for a session; Prepare and Restore must be
/// paired, because Restore puts back exactly what Prepare saved.
/// </summary>
public sealed class MapAbilityRuntime
{
 /// <summary>
 /// Keeps the list objects a player had before Prepare replaced them, so Restore reassigns those
 /// same references.
 /// </summary>
 sealed class Original{public List<GameObject> Abilities;public List<Sprite> Icons;}
 /// <summary>
 /// Null when SteamManager has no such non-public field, in which case Resolve falls back to the
 /// public abilityIcons list.
 /// </summary>
 static readonly FieldInfo FullIcons=typeof(SteamManager).GetField("abilityIconsFull",BindingFlags.Instance|BindingFlags.NonPublic);
 readonly MelvolinMapData.ToolDocument document;
 GameSessionHandler session;
 BoplFixedMath.Fix originalTimer;
 /// <summary>
 /// Set once the timer is overridden, so a second Prepare call cannot overwrite originalTimer with
 /// an already-changed value.
 /// </summary>
 bool timerChanged;
 /// <summary>
 /// A player already in this map is skipped by Prepare until Restore clears it.
 /// </summary>
 readonly Dictionary<Player,Original> originals=new Dictionary<Player,Original>();

 public MapAbilityRuntime(MelvolinMapData.ToolDocument doc){document=doc;}

 /// <summary>
 /// Finds the catalog entry for key, then returns the first game icon that has a GameObject and
 /// whose icon name or object name equals the native name, or whose icon name equals key, ignoring
 /// case; any failure throws instead of returning null.
 /// </summary>
 public static NamedSprite Resolve(string key)
 {
  var def=MelvolinMapData.AbilityCatalog.Find(key);
  if(def==null)throw new ArgumentException("Habilidade desconhecida: "+key);
  var steam=SteamManager.instance;
  var list=steam==null?null:FullIcons==null?steam.abilityIcons:
   (NamedSpriteList)FullIcons.GetValue(steam);
  if(list==null&&steam!=null)list=steam.abilityIcons;
  if(list==null)throw new InvalidOperationException("Catálogo de habilidades do jogo ainda não está disponível.");
  foreach(var icon in list.sprites)
   if(icon.associatedGameObject!=null&&(string.Equals(icon.name,def.NativeName,StringComparison.OrdinalIgnoreCase)||
    string.Equals(icon.associatedGameObject.name,def.NativeName,StringComparison.OrdinalIgnoreCase)||
    string.Equals(icon.name,key,StringComparison.OrdinalIgnoreCase))) return icon;
  throw new InvalidOperationException("Habilidade original não encontrada: "+def.Label+" ("+def.NativeName+").");
 }

 public void Prepare(GameSessionHandler current)
 {
  if(current!=null&&document.OverrideRoundTimer&&!timerChanged)
  {
   session=current;originalTimer=session.TimeBeforeSuddenDeath;
   session.TimeBeforeSuddenDeath=(BoplFixedMath.Fix)document.RoundSeconds;timerChanged=true;
  }
  foreach(var player in PlayerHandler.Get().PlayerList())
  {
   // Players without an overriding loadout keep their lists untouched.
   var spec=document.PlayerLoadouts.Find(p=>p.Player==player.Id&&p.HasOverride());
   if(spec==null||originals.ContainsKey(player))continue;
   var abilities=new List<GameObject>(player.Abilities);var icons=new List<Sprite>(player.AbilityIcons);
   // Slots are 0 to 2. A player with one ability and an override only in slot 2 gets Random
   // padding at indices 1 and 2, then index 2 is replaced, so slot 1 stays Random.
   for(int s=0;s<3;s++)
   {
    string key=spec.Get(s);if(key==MelvolinMapData.AbilityCatalog.Keep)continue;
    while(abilities.Count<=s){var random=Resolve("Random");abilities.Add(random.associatedGameObject);icons.Add(random.sprite);}
    while(icons.Count<abilities.Count)icons.Add(null);
    var named=Resolve(key);abilities[s]=named.associatedGameObject;icons[s]=named.sprite;
   }
   // The new lists are copies, so the saved originals are never modified.
   originals.Add(player,new Original{Abilities=player.Abilities,Icons=player.AbilityIcons});
   player.Abilities=abilities;player.AbilityIcons=icons;
  }
 }

 public void Restore()
 {
  foreach(var pair in originals){pair.Key.Abilities=pair.Value.Abilities;pair.Key.AbilityIcons=pair.Value.Icons;}
  originals.Clear();
  if(timerChanged&&session!=null)session.TimeBeforeSuddenDeath=originalTimer;
  timerChanged=false;
 }
}

/// <summary>
/// Per-platform physics settings read by ApplyBody.
/// </summary>
public sealed class MapBodyOverride:MonoBehaviour
{
 public bool Controlled;
 public bool OverrideGravity;
 public BoplFixedMath.Fix Gravity;
 /// <summary>
 /// One leaves mass and inertia unchanged.
 /// </summary>
 public BoplFixedMath.Fix MassFactor=BoplFixedMath.Fix.One;
}

public static class MapEditorBridge
{
 /// <summary>
 /// The single runtime currently running; Configure stops and destroys it before creating the next.
 /// </summary>
 static MapEditorRuntime active;
 /// <summary>
 /// Adds two functions to the returned object's Globals table: a configure entry that calls
 /// Configure, and a version entry that returns a fixed number.
 /// </summary>
 public static void ScriptPostfix(object __result)
 {
  if(__result==null)return;
  var globals=__result.GetType().GetProperty("Globals").GetValue(__result,null);
  globals.GetType().GetProperty("Item",new[]{typeof(object)})
   .SetValue(globals,(Func<string,bool>)Configure,new object[]{"MelvolinEditorConfigure"});
  globals.GetType().GetProperty("Item",new[]{typeof(object)})
   .SetValue(globals,(Func<int>)(()=>140),new object[]{"MorePlatformsEditorVersion"});
 }

 public static bool Configure(string json)
 {
  // Parsing first means a malformed document throws before the running runtime is stopped.
  var doc=ReadDocument(json);
  if(active!=null){active.Stop();Updater.DestroyFix(active.gameObject);}
  active=new GameObject("MELVOLIN MapMaker Runtime").AddComponent<MapEditorRuntime>();
  try{active.Configure(doc);}
  catch{active.Stop();Updater.DestroyFix(active.gameObject);active=null;throw;}
  if(MelvolinPlugin.Log!=null)
   MelvolinPlugin.Log.LogInfo("MELVOLIN Editor: "+doc.Events.Count+" eventos e "+doc.Motions.Count+" trajetos configurados.");
  return true;
 }

 public static void SpawnPlayersPrefix(GameSessionHandler __instance)
 {
  if(active!=null)active.PreparePlayers(__instance);
 }

 internal static MelvolinMapData.ToolDocument ReadDocument(string json)
 {
  var main=HarmonyLib.AccessTools.TypeByName("MapMaker.Lua_stuff.LuaMain");
  var jsonType=(main==null?null:main.Assembly.GetType("MiniJSON.Json",false));
  if(jsonType==null)throw new InvalidOperationException("Parser JSON do MapMaker ausente.");
  var decoded=jsonType.GetMethod("Deserialize",BindingFlags.Public|BindingFlags.Static).Invoke(null,new object[]{json});
  var document=(MelvolinMapData.ToolDocument)Decode(typeof(MelvolinMapData.ToolDocument),decoded);
  document.Validate();return document;
 }

 /// <summary>
 /// Recursively builds an object of type from parsed JSON: strings and primitives are converted
 /// with the invariant culture, List&lt;T&gt; is filled item by item, and any other type must
 /// arrive as a string-keyed dictionary whose entries fill public instance fields of the same name.
 /// </summary>
 public static object Decode(Type type,object value)
 {
  if(type==typeof(string))return Convert.ToString(value,CultureInfo.InvariantCulture);
  if(type.IsPrimitive||type==typeof(decimal))return Convert.ChangeType(value,type,CultureInfo.InvariantCulture);
  if(type.IsGenericType&&type.GetGenericTypeDefinition()==typeof(List<>))
  {
   var list=(IList)Activator.CreateInstance(type);
   foreach(var item in (IEnumerable)value)list.Add(Decode(type.GetGenericArguments()[0],item));
   return list;
  }
  var result=Activator.CreateInstance(type);
  var table=value as System.Collections.Generic.IDictionary<string,object>;
  if(table==null)throw new ArgumentException("Configuração inválida: "+type.Name);
  foreach(var field in type.GetFields(BindingFlags.Instance|BindingFlags.Public))
  {
   object v;
   // Absent or null keys leave the field at the value its constructor set.
   if(table.TryGetValue(field.Name,out v)&&v!=null)field.SetValue(result,Decode(field.FieldType,v));
  }
  return result;
 }

 /// <summary>
 /// Maximum beam length per beam body id; bodies not listed keep the DetPhysics limit.
 /// </summary>
 public static readonly Dictionary<int,BoplFixedMath.Fix> BeamLengths=new Dictionary<int,BoplFixedMath.Fix>();

 public struct BeamLimitState
 {
  public bool Changed;
  public BoplFixedMath.Fix Previous;
 }

 public static void ApplyBody(StickyRoundedRectangle p)
 {
  if(p==null||p.IsDestroyed)return;
  var o=p.GetComponent<MapBodyOverride>();if(o==null)return;
  // Controlled bodies only become kinematic; mass and gravity are left as they are.
  if(o.Controlled){PlatformPhysics.Kinematic(p);return;}
  var surface=p.GetComponent<MelvolinSurface>();
  if(surface!=null&&(surface.Kind==SurfaceKind.Cloud||surface.Kind==SurfaceKind.Bubble))return;
  var body=p.GetGroundBody();
  // Dividing inverse mass multiplies mass: a MassFactor of 2 halves InverseMass, doubling the mass
  // and the moment of inertia.
  body.InverseMass/=o.MassFactor;body.InverseMomentOfInertia/=o.MassFactor;
  if(o.OverrideGravity)
  {
   PlatformPhysics.DisableHome(p);
   // Gravity is set on both the body and its shape, after the home behaviour is disabled.
   body.gravityScale=o.Gravity;p.DPhysicsShape().SetGravityScale(o.Gravity);
  }
 }

 /// <summary>
 /// Lowers the limit only, never raising it: a current limit of 10 and a stored length of 6 give 6
 /// for this call; __state carries the old value to the postfix or finalizer.
 /// </summary>
 public static void BeamPrefix(DetPhysics __instance,int ind,out BeamLimitState __state)
 {
  __state=new BeamLimitState();BoplFixedMath.Fix length;
  if(ind>=0&&ind<__instance.beamBodies.Length&&BeamLengths.TryGetValue(__instance.beamBodies[ind].id,out length))
  {
   __state=new BeamLimitState{Changed=true,Previous=__instance.maxBeamDistance};
   __instance.maxBeamDistance=BoplFixedMath.Fix.Min(__instance.maxBeamDistance,length);
  }
 }

 public static void BeamPostfix(DetPhysics __instance,BeamLimitState __state)
 {
  if(__state.Changed)__instance.maxBeamDistance=__state.Previous;
 }

 /// <summary>
 /// Restores the limit when the patched call throws as well, then returns the exception so it is
 /// rethrown unchanged.
 /// </summary>
 public static Exception BeamFinalizer(Exception __exception,DetPhysics __instance,BeamLimitState __state)
 {
  if(__state.Changed)__instance.maxBeamDistance=__state.Previous;
  return __exception;
 }
}
}
