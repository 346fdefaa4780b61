/*
 * Patches the SceneBounds water-height getter so that, while the desert runtime exists, it reports
 * -10000.
 */
using BoplFixedMath;
using HarmonyLib;

namespace BelteVo
{
    public static class DesertHooks
    {
        public static void Install(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.PropertyGetter(typeof(SceneBounds), "WaterHeight"),
                prefix: new HarmonyMethod(
                    typeof(DesertHooks),
                    nameof(WaterPrefix)
                )
            );
        }

        /// <summary>
        /// Returning false skips the original getter and keeps __result. Returning true lets the
        /// original run.
        /// </summary>
        public static bool WaterPrefix(ref Fix __result)
        {
            if (!DesertRuntime.Enabled)
            {
                return true;
            }

            __result = (Fix)(-10000L);
            return false;
        }
    }
}
