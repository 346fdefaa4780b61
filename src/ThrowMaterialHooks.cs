/*
 * Makes a thrown Boulder take on the material of the surface the player stood on. When the ability
 * starts, EnterPostfix reads the grounded surface (using the root's surface when the ground is
 * root terrain), stores it in a ThrowMaterialSelection on the thrower and reskins the preview. A
 * transpiler inserts a call to Created right after the Boulder is instantiated in SpawnBoulder and
 * Fire, and Created copies the selection onto the ball as MelvolinSurface and MaterialBall.
 * InitPostfix then initializes any MaterialBall when its rounded rect runs ManualInit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace BelteVo
{
    // Guarda o material da superficie em que o jogador estava ao iniciar o arremesso.
    public sealed class ThrowMaterialSelection : MonoBehaviour
    {
        /// <summary>
        /// When this is false, Created leaves the boulder unchanged. EnterPostfix clears it on
        /// every entry.
        /// </summary>
        public bool Active;
        public SurfaceKind Kind;
        public string Model;
        public Material OriginalPreviewMaterial;
        public Sprite OriginalPreviewSprite;
        public Color OriginalPreviewColor;
        /// <summary>
        /// This is true only while the preview renderer holds the replacement sprite. The next
        /// entry restores the originals only when it is set.
        /// </summary>
        public bool PreviewChanged;
        public MelvolinMapData.SurfaceOptions Options;
    }

    // O arremesso usa o material da superficie em que o jogador esta. A escolha e
    // feita ao entrar na habilidade, a previa troca de aparencia e o material e
    // aplicado ao Boulder no instante da criacao.
    public static class ThrowMaterialHooks
    {
        private static readonly FieldInfo physics = typeof(MachoThrow2).GetField("physics", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo preview = typeof(MachoThrow2).GetField("boulderDummy", BindingFlags.Instance | BindingFlags.NonPublic);

        public static void Install(Harmony harmony)
        {
            // Both private fields are checked before any patch is applied.
            if (physics == null || preview == null)
            {
                throw new MissingFieldException("MachoThrow2: physics/boulderDummy");
            }
            harmony.Patch(AccessTools.Method(typeof(MachoThrow2), "OnEnterAbility"),
                postfix: new HarmonyMethod(typeof(ThrowMaterialHooks), "EnterPostfix"));
            // Each of the two methods gets its own transpiler run, and each must contain exactly
            // one Boulder creation.
            foreach (string method in new string[] { "SpawnBoulder", "Fire" })
            {
                harmony.Patch(AccessTools.Method(typeof(MachoThrow2), method),
                    transpiler: new HarmonyMethod(typeof(ThrowMaterialHooks), "CreationTranspiler"));
            }
            harmony.Patch(AccessTools.Method(typeof(DPhysicsRoundedRect), "ManualInit"),
                postfix: new HarmonyMethod(typeof(ThrowMaterialHooks), "InitPostfix"));
        }

        /// <summary>
        /// Runs on every entry: the previous preview material, sprite and color are restored and the
        /// selection cleared before a new choice, so an airborne throw stays plain.
        /// </summary>
        public static void EnterPostfix(MachoThrow2 __instance)
        {
            ThrowMaterialSelection selection = __instance.GetComponent<ThrowMaterialSelection>()
                ?? __instance.gameObject.AddComponent<ThrowMaterialSelection>();
            SpriteRenderer renderer = (SpriteRenderer)preview.GetValue(__instance);
            if (selection.PreviewChanged && renderer != null)
            {
                renderer.sharedMaterial = selection.OriginalPreviewMaterial;
                renderer.sprite = selection.OriginalPreviewSprite;
                renderer.color = selection.OriginalPreviewColor;
            }
            selection.PreviewChanged = false;
            selection.Active = false;
            selection.Model = null;
            selection.Options = null;
            PlayerPhysics player = (PlayerPhysics)physics.GetValue(__instance);
            // Only a grounded player has a ground rectangle, so a throw started in the air leaves
            // the selection inactive.
            StickyRoundedRectangle rectangle = player != null && player.IsGrounded() ? player.getAttachedGround() : null;
            if (rectangle == null || rectangle.IsDestroyed)
            {
                return;
            }
            MelvolinSurface surface = rectangle.GetComponent<MelvolinSurface>();
            // When the rectangle belongs to a root terrain, the surface is read from the root's
            // object, not from the rectangle.
            RootTerrain root = RootTerrain.From(rectangle);
            if (root != null)
            {
                surface = root.GetComponent<MelvolinSurface>();
            }
            if (surface == null)
            {
                return;
            }
            selection.Active = true;
            selection.Kind = surface.Kind;
            selection.Model = surface.ModelName;
            selection.Options = surface.Options;
            if (renderer != null)
            {
                // The original material, sprite and color are saved before they are replaced so
                // the next entry can restore them.
                selection.OriginalPreviewMaterial = renderer.sharedMaterial;
                selection.OriginalPreviewSprite = renderer.sprite;
                selection.OriginalPreviewColor = renderer.color;
                selection.PreviewChanged = true;
                renderer.sprite = MelvolinSprites.Ball(selection.Kind);
                renderer.color = Color.white;
                renderer.sharedMaterial = SurfaceSkin.Material;
            }
        }

        public static IEnumerable<CodeInstruction> CreationTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            int creations = 0;
            MethodInfo created = typeof(ThrowMaterialHooks).GetMethod("Created", BindingFlags.Static | BindingFlags.Public);
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                MethodInfo info = instruction.operand as MethodInfo;
                // Only the generic InstantiateFixed<Boulder> matches; other instantiations pass
                // through unchanged.
                if (info == null || info.DeclaringType != typeof(FixTransform)
                    || info.Name != "InstantiateFixed" || !info.IsGenericMethod
                    || info.GetGenericArguments()[0] != typeof(Boulder))
                {
                    continue;
                }
                creations++;
                // After the call, the stack holds the Boulder. Dup and Ldarg_0 (the MachoThrow2
                // instance) supply the ball and owner arguments, and Created takes only those two,
                // so the original Boulder stays for the game.
                yield return new CodeInstruction(OpCodes.Dup);
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, created);
            }
            if (creations != 1)
            {
                throw new InvalidOperationException("MachoThrow2: esperado exatamente um ponto de criacao de Boulder, recebido " + creations);
            }
        }

        public static void Created(Boulder ball, MachoThrow2 owner)
        {
            if (ball == null || owner == null)
            {
                return;
            }
            ThrowMaterialSelection selection = owner.GetComponent<ThrowMaterialSelection>();
            // A missing or inactive selection leaves the Boulder as the game made it.
            if (selection == null || !selection.Active)
            {
                return;
            }
            MelvolinSurface surface = ball.GetComponent<MelvolinSurface>() ?? ball.gameObject.AddComponent<MelvolinSurface>();
            surface.Kind = selection.Kind;
            // The stored model name goes through MaterialBall.Model along with the kind, and is
            // not copied directly.
            surface.ModelName = MaterialBall.Model(selection.Kind, selection.Model);
            surface.Options = selection.Options;
            MaterialBall materialBall = ball.GetComponent<MaterialBall>() ?? ball.gameObject.AddComponent<MaterialBall>();
            materialBall.Ball = ball;
        }

        public static void InitPostfix(DPhysicsRoundedRect __instance)
        {
            MaterialBall materialBall = __instance.GetComponent<MaterialBall>();
            if (materialBall != null)
            {
                // ManualInit is patched for every rounded rect, but only objects that carry a
                // MaterialBall are initialized.
                materialBall.Initialize();
            }
        }
    }
}
