/*
 * Prepares a loaded map dictionary so special preset platforms load as ordinary rounded platforms,
 * and then turns the spawned platforms back into special surfaces. The loader prefix strips
 * retired presets, turns each known preset into plain size, radius and white colour, records an
 * undo step for every edit in a MapScope, and takes a snapshot of the platforms that already
 * exist. The postfix matches each definition to a newly spawned platform by position and
 * configures it. Every edit to the dictionary is undone in the postfix or the finalizer. Spawn
 * takes a separate path that builds one platform directly through PlatformApi and then runs the
 * same Configure step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PlatformApi;
using UnityEngine;

namespace BelteVo
{
    // Plataforma escalada continua a partir das bordas originais da imagem.
    // O raio 4,5 com circulo escalado cobre
    // toda a imagem e corrige o quadrado, em vez de recortar os cantos.
    public static class MelvolinMapPatch
    {
        /// <summary>
        /// Lookups ignore case. The first four kinds take the enum values 0 to 3 in array order,
        /// and later assignments overwrite two bubble shapes. That gives 23 entries in total.
        /// </summary>
        static readonly Dictionary<string, SurfaceModel> Models = CreateModels();
        static Dictionary<string, SurfaceModel> CreateModels()
        {
            // Circles use near-zero width and height and put the whole size into the radius. A 4.5
            // radius therefore gives a disc of diameter 9.
            Dictionary<string, SurfaceModel> d = new Dictionary<string, SurfaceModel>(StringComparer.OrdinalIgnoreCase);
            string[] standard = { "melvolin", "areia", "vulcanica", "bolha" };
            for (int i = 0; i < standard.Length; i++)
            {
                string k = standard[i];
                d.Add(k + "_circle", new SurfaceModel(k + "_circle", 0.002D, 0.002D, 4.5D, (SurfaceKind)i));
                d.Add(k + "_rectangle", new SurfaceModel(k + "_rectangle", 6.96D, 2.80375D, 0.04D, (SurfaceKind)i));
                d.Add(k + "_square", new SurfaceModel(k + "_square", 5.96D, 5.96D, 0.04D, (SurfaceKind)i));
                d.Add(k + "_rounded_square", new SurfaceModel(k + "_rounded_square", 4.65D, 4.65D, 1.35D, (SurfaceKind)i));
            }
            d["bolha_rectangle"] = new SurfaceModel("bolha_rectangle", 6.2D, 2D, 0.8D, SurfaceKind.Bubble);
            d["bolha_square"] = new SurfaceModel("bolha_square", 5.85D, 5.85D, 0.15D, SurfaceKind.Bubble);
            d["madeira_caixote"] = new SurfaceModel("madeira_caixote", 2.92D, 2.92D, 0.08D, SurfaceKind.Wood);
            d["madeira_tabua"] = new SurfaceModel("madeira_tabua", 6.96D, 0.56D, 0.04D, SurfaceKind.Wood);
            d["nuvem"] = new SurfaceModel("nuvem", 4.85D, 0.65D, 1.15D, SurfaceKind.Cloud);
            d["raizes_circle"] = new SurfaceModel("raizes_circle", 0.002D, 0.002D, 4.2D, SurfaceKind.RootGrass);
            d["raizes_square"] = new SurfaceModel("raizes_square", 3.75D, 3.75D, 0.25D, SurfaceKind.RootGrass);
            d["raizes_rounded_square"] = new SurfaceModel("raizes_rounded_square", 3.00D, 3.00D, 1.00D, SurfaceKind.RootGrass);
            d["raizes_rectangle"] = new SurfaceModel("raizes_rectangle", 6.00D, 1.65D, 0.80D, SurfaceKind.RootGrass);
            return d;
        }

        public static SurfaceModel FindModel(string name)
        {
            // The name is first mapped through WoodRules.CanonicalModel. A null canonical name or
            // an unknown key yields null, not an exception.
            name = WoodRules.CanonicalModel(name); SurfaceModel d; return name != null && Models.TryGetValue(name, out d) ? d : null;
        }

        static double Number(IDictionary<string, object> map, string key, double fallback)
        {
            object value; return map.TryGetValue(key, out value) ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : fallback;
        }

        static void Replace(IDictionary<string, object> map, string key, object value, MapScope scope)
        {
            // The undo step is recorded before the write, so it captures the pre-edit state. A key
            // that did not exist is removed on restore instead of being set to null.
            object old; bool existed = map.TryGetValue(key, out old);
            scope.RestoreActions.Add(delegate { if (existed) map[key] = old; else map.Remove(key); });
            map[key] = value;
        }

        public static MapScope Prepare(IDictionary<string, object> root)
        {
            MapScope scope = new MapScope();
            object desert;
            // This is true only when the key holds a boxed bool that is true. Any other type or
            // value turns desert mode off.
            scope.DesertEnabled = root != null && root.TryGetValue("MelvolinDesert", out desert) && desert is bool && (bool)desert;
            try
            {
                object list;
                if (root == null || !root.TryGetValue("platforms", out list))
                    return scope;
                List<object> kept = new List<object>();
                bool retirementChanged = false;
                // First pass: drop platforms whose preset name WoodRules marks as retired. A list
                // that is not enumerable throws here and falls into the restoring catch.
                foreach (object raw in (System.Collections.IEnumerable)list)
                {
                    IDictionary<string, object> item = raw as IDictionary<string, object>;
                    object presetObject;
                    if (item != null && item.TryGetValue("PresetPlatform", out presetObject))
                    {
                        IDictionary<string, object> preset = presetObject as IDictionary<string, object>;
                        object retiredName;
                        if (preset != null && preset.TryGetValue("PresetPlatformName", out retiredName) && WoodRules.RetiredModel(Convert.ToString(retiredName, CultureInfo.InvariantCulture)))
                        {
                            retirementChanged = true;
                            continue;
                        }
                    }
                    kept.Add(raw);
                }
                // The root list is swapped, with an undo step, only when something was removed.
                // When nothing was removed, the original list object stays in place.
                if (retirementChanged)
                    Replace(root, "platforms", kept, scope);
                // Second pass: the items are the same dictionary objects as in the original list,
                // so the edits below also show through the restored list until they are undone.
                foreach (object raw in kept)
                {
                    object presetObject;

                    IDictionary<string, object> item = raw as IDictionary<string, object>;
                    if (item == null || !item.TryGetValue("PresetPlatform", out presetObject))
                        continue;
                    IDictionary<string, object> preset = presetObject as IDictionary<string, object>;
                    object name;
                    if (preset == null || !preset.TryGetValue("PresetPlatformName", out name))
                        continue;
                    SurfaceModel model = FindModel(Convert.ToString(name, CultureInfo.InvariantCulture));
                    if (model == null)
                        continue;
                    object transformObject;
                    // A known preset without a transform is treated as corrupt map data. The
                    // thrown exception rolls back all edits made so far.
                    if (!item.TryGetValue("transform", out transformObject))
                        throw new ArgumentException("Uma plataforma MELVOLIN esta sem transform.");
                    // A transform that is not a string-keyed dictionary throws
                    // InvalidCastException, which also triggers the rollback.
                    IDictionary<string, object> transform = (IDictionary<string, object>)transformObject;
                    double factor = Number(preset, "ScaleFactor", 1D);
                    double widthFactor = Number(preset, "WidthFactor", 1D);
                    double heightFactor = Number(preset, "HeightFactor", 1D);
                    double x = Number(transform, "x", Double.NaN);
                    double y = Number(transform, "y", Double.NaN);
                    double degrees = Number(item, "rotation", 0D);
                    // Missing coordinates default to NaN, so an absent x or y fails this check.
                    // Scale factors must be finite and strictly positive.
                    if (Double.IsNaN(x) || Double.IsInfinity(x) || Double.IsNaN(y) || Double.IsInfinity(y)
                        || Double.IsNaN(degrees) || Double.IsInfinity(degrees)
                        || Double.IsNaN(factor) || Double.IsInfinity(factor) || factor <= 0D
                        || Double.IsNaN(widthFactor) || Double.IsInfinity(widthFactor) || widthFactor <= 0D
                        || Double.IsNaN(heightFactor) || Double.IsInfinity(heightFactor) || heightFactor <= 0D)
                        throw new ArgumentException("Posicao ou escala MELVOLIN invalida.");
                    // The corner radius uses the smaller axis factor so that the rounding still
                    // fits after a non-uniform stretch. For melvolin_circle with factor 2, width
                    // factor 1 and height factor 0.5, the radius is 4.5*2*0.5 = 4.5.
                    double shapeRadius = model.Radius * factor * Math.Min(widthFactor, heightFactor);
                    // The full scaled extent (core plus radius) minus the new radius gives the new
                    // core. Continuing the example, width is 4.502*2*1 - 4.5 = 4.504, and height
                    // is 4.502*2*0.5 - 4.5 = 0.002, the floor.
                    double baseWidth = Math.Max(0.002D, (model.Width + model.Radius) * factor * widthFactor - shapeRadius);
                    double baseHeight = Math.Max(0.002D, (model.Height + model.Radius) * factor * heightFactor - shapeRadius);
                    scope.Definitions.Add(new SurfaceDefinition
                    {
                        Model = model,
                        DecorationTest = DecorationTestSpec.Read(root, item, model.Kind),
                        X = x,
                        Y = y,
                        Scale = factor,
                        Width = baseWidth,
                        Height = baseHeight,
                        Radius = shapeRadius,
                        Rotation = degrees * Math.PI / 180D
                    });
                    // The preset is captured per iteration and re-inserted on restore. Removing it
                    // makes the stock loader treat the item as a plain platform.
                    scope.RestoreActions.Add(delegate { item["PresetPlatform"] = presetObject; });
                    item.Remove("PresetPlatform");
                    Replace(item, "size", new Dictionary<string, object> { { "width", baseWidth }, { "height", baseHeight } }, scope);
                    Replace(item, "radius", shapeRadius, scope);
                    // White, fully opaque tint. The real look comes from the sprite that Configure
                    // assigns later.
                    Replace(item, "Red", 1D, scope); Replace(item, "Green", 1D, scope); Replace(item, "Blue", 1D, scope);
                    Replace(item, "Opacity", 1D, scope);
                }
                return scope;
            }
            catch
            {
                scope.Restore();
                throw;
            }
        }

        /// <summary>
        /// Harmony prefix. The parameter name Dict must match the patched method's parameter, and
        /// __state carries the scope to the postfix and the finalizer.
        /// </summary>
        public static void Prefix(Dictionary<string,object> Dict, out MapScope __state)
        {
            // Decoration seed and sand rendering are reset before Prepare, so a failed preparation
            // still starts the next map from a clean state.
            DecorationRoundSeed.BeginMap(); SandDecorationRendering.Reset(); __state = Prepare(Dict);
            // Instance IDs of every existing platform, inactive ones included, are recorded so
            // that the postfix considers only platforms spawned by this load.
            if (__state.Definitions.Count > 0)
                foreach (StickyRoundedRectangle platform in UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>(true))
                    __state.Before.Add(platform.GetInstanceID());
        }

        public static void Postfix(MapScope __state)
        {
            if (__state == null) return;
            try
            {
                // Desert mode is applied even when the map has no special platforms.
                DesertRuntime.Configure(__state.DesertEnabled);
                // Returning here still runs the finally block, so the dictionary is restored.
                if (__state.Definitions.Count == 0) return;
                List<StickyRoundedRectangle> unclaimed = UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>(true)
                    .Where(p => p != null && !__state.Before.Contains(p.GetInstanceID())).ToList();
                int loaded = 0;
                foreach (SurfaceDefinition definition in __state.Definitions)
                {
                    StickyRoundedRectangle found = null;
                    foreach (StickyRoundedRectangle platform in unclaimed)
                    {
                        AnimateVelocity animate = platform.GetComponent<AnimateVelocity>();
                        Vec2 actual = animate != null ? animate.HomePosition : platform.GetGroundBody().position;
                        // A platform matches when either its home or body position or its
                        // transform position lies within 0.025 of the definition on both axes.
                        // Animated platforms use their home position rather than the current body
                        // position.
                        bool ownerMatch = Math.Abs((double)actual.x - definition.X) < .025D && Math.Abs((double)actual.y - definition.Y) < .025D;
                        Vector3 current = platform.transform.position;
                        bool initialMatch = Math.Abs(current.x - definition.X) < .025D && Math.Abs(current.y - definition.Y) < .025D;
                        if (ownerMatch || initialMatch)
                        {
                            found = platform;
                            break;
                        }
                    }
                    if (found == null) { MelvolinPlugin.Log.LogError("MELVOLIN nao encontrou plataforma " + definition.Model.Name + " em " + definition.X + ", " + definition.Y); continue; }
                    // A claimed platform is removed from the pool, so two definitions at the same
                    // point bind to two different platforms.
                    unclaimed.Remove(found);
                    // Failures are logged per platform, so one bad surface does not stop the rest.
                    // Only successes count toward the loaded total.
                    try { Configure(found, definition, null, false); loaded++; }
                    catch (Exception ex) { MelvolinPlugin.Log.LogError("MELVOLIN nao concluiu " + definition.Model.Name + " em " + definition.X + ", " + definition.Y + ": " + ex); }
                }
            MelvolinPlugin.Log.LogInfo("Mapa MELVOLIN carregado: " + loaded + "/" + __state.Definitions.Count + " plataformas especiais, incluindo bolhas.");
            }
            finally { __state.Restore(); }
        }

        /// <summary>
        /// Returning the incoming exception unchanged lets Harmony rethrow it. The finalizer only
        /// ensures the dictionary edits are undone when the patched method throws.
        /// </summary>
        public static Exception Finalizer(Exception __exception, MapScope __state)
        {
            if (__state != null)
                __state.Restore();
            return __exception;
        }

        public static void Configure(StickyRoundedRectangle found, SurfaceDefinition definition, Sprite piece = null, bool leaf = false)
        {
            // An existing MelvolinSurface is reused, so calling Configure again on the same
            // platform overwrites its data instead of stacking components.
            MelvolinSurface surface = found.GetComponent<MelvolinSurface>() ?? found.gameObject.AddComponent<MelvolinSurface>();
            surface.ModelName = definition.Model.Name;
            surface.Kind = definition.Model.Kind;
            surface.DecorationTest = definition.DecorationTest;
            // Only the slippery Melvolin surface is typed as a wall. Every other kind is typed as
            // ground.
            found.platformType = surface.Kind == SurfaceKind.Melvolin ? PlatformType.Wall : PlatformType.Ground;
            SpriteRenderer renderer = found.GetSpriteRenderer() ?? found.GetComponent<SpriteRenderer>();
            renderer.sprite = piece ?? MelvolinSprites.Get(surface.ModelName);
            renderer.color = Color.white; renderer.drawMode = SpriteDrawMode.Simple;
            // Rotation is treated as radians here, matching the conversion in Prepare.
            found.GetGroundBody().rotation = (BoplFixedMath.Fix)definition.Rotation;
            // Height is passed before width, and the radius is passed separately from the core
            // extents.
            found.GetComponent<ResizablePlatform>().ResizePlatform((BoplFixedMath.Fix)definition.Height, (BoplFixedMath.Fix)definition.Width, (BoplFixedMath.Fix)definition.Radius, true);
            // Root terrain returns early, so it gets no SurfaceSkin and none of the other kind
            // components.
            if (surface.Kind == SurfaceKind.RootGrass)
            {
                (found.GetComponent<RootTerrain>() ?? found.gameObject.AddComponent<RootTerrain>()).Initialize();
                return;
            }
            if (surface.Kind == SurfaceKind.Bubble)
                (found.GetComponent<BubblePlatform>() ?? found.gameObject.AddComponent<BubblePlatform>()).Initialize();
            if (surface.Kind == SurfaceKind.Cloud)
                (found.GetComponent<CloudPlatform>() ?? found.gameObject.AddComponent<CloudPlatform>()).Initialize();
            if (surface.Kind == SurfaceKind.Wood)
                (found.GetComponent<WoodPlatform>() ?? found.gameObject.AddComponent<WoodPlatform>()).Initialize(piece, leaf);
            if (surface.Kind == SurfaceKind.Volcanic)
                LavaAmbient.Register(found);
            (found.GetComponent<SurfaceSkin>() ?? found.gameObject.AddComponent<SurfaceSkin>()).Initialize();
        }

        public static StickyRoundedRectangle Spawn(string model, Vec2 position, BoplFixedMath.Fix rotation = default, Sprite piece = null, bool leaf = false, BoplFixedMath.Fix width = default, BoplFixedMath.Fix height = default)
        {
            // Unlike FindModel, an unknown model throws here.
            SurfaceModel definition = FindModel(model); if (definition == null) throw new ArgumentException("Modelo desconhecido: " + model);
            // O cerne da forma canonica nao depende da escala do preset.
            // largura e altura salvas pela UI sao o tamanho total final.
            BoplFixedMath.Fix shapeRadius = piece == null ? (BoplFixedMath.Fix)definition.Radius : (BoplFixedMath.Fix)0.025D;
            // A positive width is taken as the full outer size, so it is halved and the radius is
            // subtracted. For example, 4 with radius 0.04 gives 1.96, and the result is floored at
            // 0.002. A zero or default width falls back to the model's core width.
            BoplFixedMath.Fix clippedWidth = width > BoplFixedMath.Fix.Zero ? BoplFixedMath.Fix.Max((BoplFixedMath.Fix).002D, width / (BoplFixedMath.Fix)2L - shapeRadius) : (BoplFixedMath.Fix)definition.Width;
            BoplFixedMath.Fix clippedHeight = height > BoplFixedMath.Fix.Zero ? BoplFixedMath.Fix.Max((BoplFixedMath.Fix).002D, height / (BoplFixedMath.Fix)2L - shapeRadius) : (BoplFixedMath.Fix)definition.Height;
            // The platform is spawned static, typed as ground and tinted white. Configure then
            // sets the real type, sprite and behaviour.
            StickyRoundedRectangle platform = PlatformApi.PlatformApi.SpawnPlatform(position.x, position.y, clippedWidth, clippedHeight, shapeRadius, rotation, 0.01D, new[] { new UnityEngine.Vector4(1f, 1f, 1f, 1f) }, PlatformType.Ground, false, piece ?? MelvolinSprites.Get(model), PlatformApi.PlatformApi.PathType.Static, 1D, null, 1D, 100D, 100D, null, 1D, 1D, 1D, 5D, 1D).GetComponent<StickyRoundedRectangle>();
            // The definition has no DecorationTest and uses scale 1, since the sizes here are
            // already final.
            Configure(platform, new SurfaceDefinition { Model = definition, X=(double)position.x, Y=(double)position.y, Scale=1D, Width=(double)clippedWidth, Height=(double)clippedHeight, Radius=(double)shapeRadius, Rotation=(double)rotation }, piece, leaf); return platform;
        }
    }

    /// <summary>
    /// Name, core width and height, corner radius and kind of one preset shape. These are unscaled
    /// values that Prepare and Spawn scale or override.
    /// </summary>
    public sealed class SurfaceModel
    {
        public string Name; public double Width; public double Height; public double Radius; public SurfaceKind Kind;
        public SurfaceModel(string name,double width,double height,double radius,SurfaceKind kind){Name=name;Width=width;Height=height;Radius=radius;Kind=kind;}
    }
}
