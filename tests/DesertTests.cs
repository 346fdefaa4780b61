/*
 * Tests the desert map mode: quicksand beneath the playing area, heat waves set up through the
 * editor's Lua configure call, water removed for the map and restored afterward, and decorations
 * on sand platforms placed by the round seed. Desert maps are built by adding a flag to the
 * ordinary map JSON.
 */
using System.Linq;
using BoplFixedMath;
using Example;
using UnityEngine;
using Xunit;
using static BelteVo.Tests.World;

namespace BelteVo.Tests
{
    public class DesertTests
    {
        /// <summary>
        /// A 100 percent chance with equal minimum and maximum intervals makes the heat wave start
        /// at a fixed time. Its 60 s duration outlasts the 7 s the test waits.
        /// </summary>
        private const string Heat = "MelvolinEditorConfigure([[{\"DesertHeat\":{\"ChancePercent\":100,\"MinInterval\":0.5,\"MaxInterval\":0.5,\"Duration\":60}}]])";

        /// <summary>
        /// TrimEnd drops every trailing brace, so this depends on MapJson ending in a single
        /// closing brace, which the desert flag is then placed before.
        /// </summary>
        private static string DesertMap(params string[] platforms) { return MapJson(platforms).TrimEnd('}') + ",\"MelvolinDesert\":true}"; }

        [Fact]
        public void QuicksandSlowsThePlayerMoreTheLongerAndDrownsAfterTenSeconds()
        {
            // The player spawns at y = -29, far below the platform, in the quicksand. The speed
            // after the second move must have fallen at least 0.2 below the first but stay at or
            // above 0.5. The later waits then bracket the ten-second drowning.
            Host host = Map(DesertMap(Platform(null, 0, 0)), (20, -29));
            host.Command("move 1 1");
            double first = (double)host.Player(1).Slime.playerPhysics.groundedSpeed;
            host.Command("move 1 1");
            Assert.InRange((double)host.Player(1).Slime.playerPhysics.groundedSpeed, 0.5, first - 0.2);
            host.Command("wait 7.8");
            Assert.Contains("on=_MelvolinPlayerOnlyQuicksandSupport", host.Status(host.Player(1)));
            Assert.EndsWith("alive", host.Status(host.Player(1)));
            host.Command("wait 0.4");
            Assert.EndsWith("dead:Drowned", host.Status(host.Player(1)));
        }

        [Fact]
        public void AHeatWaveCooksPlayersInTheOpenOnly()
        {
            // The platform at (0, 8) roofs over player 1 at the origin, while player 2 at x = 40
            // stands in the open and dies with the Lava cause.
            Host host = Map(DesertMap(Platform(null, 0, 0), Platform(null, 0, 8), Platform(null, 40, 0)), (0, 2.3f), (40, 2.3f));
            host.RunLua(Heat);
            host.Command("wait 7");
            Assert.EndsWith("alive", host.Status(host.Player(1)));
            Assert.EndsWith("dead:Lava", host.Status(host.Player(2)));
        }

        [Fact]
        public void TheNextMapBringsTheWaterBack()
        {
            // A normal map is loaded first only to record the usual water height. The desert map
            // must then sink the water more than 1000 below it and disable the waves. Loading a
            // normal map afterward must restore both exactly.
            Map(MapJson(Platform(null, 0, 0)));
            Fix water = SceneBounds.WaterHeight;
            Host host = Map(DesertMap(Platform(null, 0, 0)));
            host.Command("wait 0.1");
            Assert.True(SceneBounds.WaterHeight < water - (Fix)1000);
            Assert.False(Object.FindObjectOfType<WaterWaves>().enabled);
            host.LoadMap((System.Collections.Generic.Dictionary<string, object>)MiniJSON.Json.Deserialize(MapJson(Platform(null, 50, 0))));
            Assert.Equal(water, SceneBounds.WaterHeight);
            Assert.True(Object.FindObjectOfType<WaterWaves>().enabled);
        }

        /// <summary>
        /// The world is reloaded and the seed is set before the map is built, so that placement
        /// reads the seed. The platform's closing brace is cut off so the decoration list lands
        /// inside the platform object. The result joins each enabled decor sprite as
        /// name@localPosition, with f added if flipped, separated by semicolons.
        /// </summary>
        private static string Layout(uint seed, string extra = "", string list = "")
        {
            Load();
            GameSessionHandler.instance.RoundSeed = seed;
            string sand = Platform("areia_rectangle", 0, 0), platform = sand.Substring(0, sand.Length - 1) + list + "}";
            Host host = Map("{\"platforms\":[" + platform + "]" + extra + "}", (40, 40));
            host.Command("wait 0.1");
            return string.Join(";", At(0, 0).GetComponentsInChildren<SpriteRenderer>().Where(r => r.enabled && r.gameObject.name.StartsWith("_MelvolinDesertDecor"))
                .Select(r => r.sprite.name + "@" + r.transform.localPosition + (r.flipX ? "f" : "")));
        }

        [Fact]
        public void DecorationsFollowTheRoundSeedAndTheTestList()
        {
            // Seed 7 twice must match and seed 8 must differ. With the test flag, the listed ids 3
            // and 11 must come first, in that order, and an id of 12 makes the map fail to load.
            string first = Layout(7), again = Layout(7);
            Assert.Equal(first, again);
            Assert.NotEqual(first, Layout(8));
            string test = Layout(7, ",\"MorePlatformsDecorationTest\":true", ",\"MorePlatformsTestDecorations\":[3,11]");
            Assert.Matches("^MELVOLIN desert decor 3@.*;MELVOLIN desert decor 11@", test);
            string sand = Platform("areia_rectangle", 0, 0);
            Host bad = Map("{\"platforms\":[" + sand.Substring(0, sand.Length - 1) + ",\"MorePlatformsTestDecorations\":[12]}],\"MorePlatformsDecorationTest\":true}");
            Assert.Contains(bad.Output, l => l.StartsWith("Map failed to load"));
        }
    }
}
