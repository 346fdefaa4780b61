/*
 * Loads map JSON through the shared test world and checks both the platforms it builds and that
 * loading leaves the parsed map dictionary unchanged. Canonical turns the dictionary into a
 * key-sorted string before and after Host.LoadMap, so any edit to the input shows up as a mismatch
 * between the two strings.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Example;
using Xunit;
using static BelteVo.Tests.World;

namespace BelteVo.Tests
{
    public class MapTests
    {
        /// <summary>
        /// Builds an order-independent text form. Dictionary entries are sorted by key and recursed
        /// into, lists keep their order, and null becomes "null", so two maps with the same content
        /// in a different key order compare equal.
        /// </summary>
        private static string Canonical(object value)
        {
            if (value is IDictionary<string, object> map) return "{" + string.Join(",", map.OrderBy(p => p.Key).Select(p => p.Key + ":" + Canonical(p.Value))) + "}";
            if (value is IList list) return "[" + string.Join(",", list.Cast<object>().Select(Canonical)) + "]";
            return value == null ? "null" : value.ToString();
        }

        /// <summary>
        /// Works like World.Map without players, but also captures the canonical form of the map on
        /// each side of LoadMap.
        /// </summary>
        private static (Host host, string before, string after) Load(string json)
        {
            World.Load();
            Host.ClearLevel();
            var map = (Dictionary<string, object>)MiniJSON.Json.Deserialize(json);
            string before = Canonical(map);
            var host = new Host();
            host.LoadMap(map);
            return (host, before, Canonical(map));
        }

        [Fact]
        public void SpecialPlatformsLoadWithTheirKindsAndSizes()
        {
            // The entry with a null preset at (80, 0) gives a platform with no preset, which
            // serves below as the plain case.
            var run = Load(MapJson(Platform("areia_rectangle", 0, 0, 2), Platform("bolha_circle", 40, 0), Platform("nuvem", 0, 30),
                Platform("madeira_tabua", 40, 30), Platform("raizes_square", -40, 30), Platform("madeira_larga", -40, 0), Platform(null, 80, 0)));
            Assert.Equal(run.before, run.after);
            StickyRoundedRectangle sand = At(0, 0);
            Assert.Equal(SurfaceKind.Sand, sand.GetComponent<MelvolinSurface>().Kind);
            // Scale factor 2 on this preset is expected to give an x extent of 13.92 and a corner
            // radius of 0.08, not the 0.5 radius the JSON carries.
            Assert.Equal(13.92, (double)sand.DPhysicsShape().CalcExtents().x, 6);
            Assert.Equal(0.08, (double)sand.DPhysicsShape().radius, 6);
            Assert.NotNull(sand.GetComponent<SurfaceSkin>());
            Assert.NotNull(At(40, 0).GetComponent<BubblePlatform>());
            Assert.NotNull(At(0, 30).GetComponent<CloudPlatform>());
            Assert.NotNull(At(40, 30).GetComponent<WoodPlatform>());
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<RootTerrain>(), r => (double)r.transform.position.x == -40);
            // The "madeira_larga" entry at (-40, 0) is expected to leave no rounded rectangle at
            // that spot.
            Assert.Null(At(-40, 0));
            Assert.Null(At(80, 0).GetComponent<MelvolinSurface>());
        }

        [Theory]
        [InlineData("{\"platforms\":[{\"size\":{\"width\":6,\"height\":1},\"PresetPlatform\":{\"PresetPlatformName\":\"areia_square\"}}]}")]
        [InlineData("{\"platforms\":[{\"transform\":{\"x\":0,\"y\":0},\"PresetPlatform\":{\"PresetPlatformName\":\"areia_square\",\"ScaleFactor\":0}}]}")]
        public void ABadEntryFailsTheLoadAndRestoresTheMap(string json)
        {
            var run = Load(json);
            Assert.Equal(run.before, run.after);
            // Failure is reported on Output, and no platform from the bad entry is left at the
            // origin.
            Assert.Contains(run.host.Output, line => line.StartsWith("Map failed to load"));
            Assert.Null(At(0, 0));
        }
    }
}
