/*
 * Drives the map editor's Lua configure call against loaded maps. It checks timed grenade events,
 * platform motions, per-player loadouts with the round timer, and the refusal of bad documents. It
 * also checks the bridge's reflective decoding of JSON into the tool document type.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using MelvolinMapData;
using UnityEngine;
using Xunit;
using static BelteVo.Tests.World;

namespace BelteVo.Tests
{
    public class EditorTests
    {
        /// <summary>
        /// The map is loaded before the configuration runs, so the document refers to platforms and
        /// players that already exist.
        /// </summary>
        private static Host Configure(string document, string map, params (float, float)[] players)
        {
            Host host = Map(map, players);
            host.RunLua("MelvolinEditorConfigure([[" + document + "]])");
            return host;
        }

        [Fact]
        public void AGrenadeEventFiresOnItsClock()
        {
            // The first grenade drops at 0.5 s, then at 1.5 and 2.5, so one exists at 1.4 s and
            // three at 4.4 s. The Count of 3 stops any further drops, and the 9 s fuse keeps them
            // all unexploded until the count.
            Host host = Configure("{\"Events\":[{\"Id\":1,\"Type\":\"grenade\",\"X\":0,\"Y\":20,\"Start\":0.5,\"Interval\":1,\"Count\":3,\"Fuse\":9}]}", MapJson(Platform(null, 0, 0)), (10, 3));
            host.Command("wait 1.4");
            Assert.Single(Object.FindObjectsOfType<Grenade>());
            host.Command("wait 3");
            Assert.Equal(3, Object.FindObjectsOfType<Grenade>().Length);
        }

        [Fact]
        public void AMotionMovesItsPlatform()
        {
            // A non-smooth two-second move from y = 10 to y = 20 places the platform near y = 15
            // after 1 s. The once mode leaves it at (30, 20) after 3 s.
            Host host = Configure("{\"Motions\":[{\"Id\":2,\"AnchorX\":30,\"AnchorY\":10,\"Points\":[{\"X\":30,\"Y\":20}],\"TravelSeconds\":2,\"Mode\":\"once\",\"Smooth\":false}]}",
                MapJson(Platform(null, 30, 10)), (0, 40));
            host.Command("wait 1");
            Assert.InRange((double)At(30, 15).GetGroundBody().position.y, 14.5, 15.5);
            host.Command("wait 2");
            Assert.NotNull(At(30, 20));
        }

        [Fact]
        public void ALoadoutReplacesAbilitiesWhenPlayersSpawn()
        {
            // Player 2's unlisted slot 2 is filled with Random. Player 1 has no loadout and ends
            // with no abilities. The round timer override sets 30 s before sudden death.
            Host host = Configure("{\"PlayerLoadouts\":[{\"Player\":2,\"Slot1\":\"Bow\",\"Slot3\":\"Dash\"}],\"OverrideRoundTimer\":true,\"RoundSeconds\":30}", MapJson(Platform(null, 0, 0)), (0, 3), (5, 3));
            host.Command("wait 0.1");
            Assert.Equal(new[] { "Bow", "Random", "Dash" }, host.Player(2).Abilities.Select(a => a.name));
            Assert.Empty(host.Player(1).Abilities);
            Assert.Equal(30, (double)GameSessionHandler.instance.TimeBeforeSuddenDeath);
        }

        [Fact]
        public void AnInvalidDocumentIsRefused()
        {
            // An unknown event type raises a Lua error and creates no runtime object. Truncated
            // JSON produces a second error.
            Host host = Configure("{\"Events\":[{\"Type\":\"volcano\"}]}", MapJson(Platform(null, 0, 0)));
            Assert.Contains(host.Output, l => l.StartsWith("Lua error"));
            Assert.Null(GameObject.Find("MELVOLIN MapMaker Runtime"));
            host.RunLua("MelvolinEditorConfigure('{\"Events\":[')");
            Assert.Equal(2, host.Output.Count(l => l.StartsWith("Lua error")));
        }

        [Fact]
        public void DecodeFillsFieldsByNameAndKeepsDefaults()
        {
            // The unknown key is ignored, while fields not in the JSON keep their defaults:
            // Duration 8 and PlayerGravity 1. Input that is not a dictionary throws an
            // ArgumentException.
            var json = (Dictionary<string, object>)MiniJSON.Json.Deserialize("{\"Events\":[{\"Type\":\"arrow\",\"Count\":2,\"X\":1.5}],\"PlayerJump\":2,\"Unknown\":1}");
            var document = (ToolDocument)MapEditorBridge.Decode(typeof(ToolDocument), json);
            Assert.Equal("arrow", document.Events[0].Type);
            Assert.Equal(2, document.Events[0].Count);
            Assert.Equal(1.5, document.Events[0].X);
            Assert.Equal(8, document.Events[0].Duration);
            Assert.Equal(2, document.PlayerJump);
            Assert.Equal(1, document.PlayerGravity);
            Assert.Throws<System.ArgumentException>(() => MapEditorBridge.Decode(typeof(ToolDocument), new List<object>()));
        }
    }
}
