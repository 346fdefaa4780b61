/*
 * Provides one static world shared by all tests. It is built and its plugins are loaded once, then
 * it is cleared and refilled for each map, with helpers that write map JSON and find platforms and
 * players. Because every test uses the same static scene, the assembly attribute turns off xUnit's
 * parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelteVo.Tests
{
    /// <summary>The one stand-in world every test plays in: built and loaded once, cleared per map.</summary>
    public static class World
    {
        /// <summary>
        /// The gate and loaded fields make Load run the build at most once even if several threads
        /// call it. Because loaded is set before building, a build that throws is not retried.
        /// </summary>
        private static readonly object gate = new object();
        private static bool loaded;

        public static void Load()
        {
            lock (gate)
            {
                if (loaded) return;
                loaded = true;
                Host.BuildWorld();
                Host.LoadPlugins(true);
            }
        }

        /// <summary>A fresh level with the given map JSON and players, ready to play.</summary>
        public static Host Map(string json, params (float x, float y)[] players)
        {
            Load();
            Host.ClearLevel();
            var host = new Host();
            host.LoadMap((Dictionary<string, object>)MiniJSON.Json.Deserialize(json));
            // Invariant formatting keeps '.' as the decimal separator whatever the current
            // culture, so the player command reads the same numbers everywhere.
            foreach (var p in players) host.Command(FormattableString.Invariant($"player {p.x} {p.y}"));
            return host;
        }

        public static string Platform(string preset, float x, float y, float scale = 1, float rotation = 0, float width = 6)
        {
            // A null preset leaves out PresetPlatform entirely; otherwise the preset name and
            // scale factor are embedded.
            string presetJson = preset == null ? "" : FormattableString.Invariant($",\"PresetPlatform\":{{\"PresetPlatformName\":\"{preset}\",\"ScaleFactor\":{scale}}}");
            // Doubled braces emit literal JSON braces, and every platform gets height 1 and radius
            // 0.5.
            return FormattableString.Invariant($"{{\"transform\":{{\"x\":{x},\"y\":{y}}},\"size\":{{\"width\":{width},\"height\":1}},\"radius\":0.5,\"rotation\":{rotation}{presetJson}}}");
        }

        public static string MapJson(params string[] platforms) { return "{\"platforms\":[" + string.Join(",", platforms) + "]}"; }

        public static StickyRoundedRectangle At(float x, float y)
        {
            // Returns the first platform whose ground body lies within 0.5 of (x, y) on each axis,
            // or null if none does.
            return UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>().FirstOrDefault(p =>
                Math.Abs((double)p.GetGroundBody().position.x - x) < 0.5 && Math.Abs((double)p.GetGroundBody().position.y - y) < 0.5);
        }

        /// <summary>
        /// Gives the player body's x as a double, for player 1 by default.
        /// </summary>
        public static double X(Host host, int id = 1) { return (double)host.Player(id).Slime.GetComponent<PlayerBody>().position.x; }
    }
}
