/*
 * Plays wood and root platforms in the test world and checks how attacks break, carve or move
 * them, then checks grass camouflage. Each test builds a fresh map with World.Map, advances time
 * with "wait" commands, and spawns projectiles or uses abilities. It then inspects the scene or
 * the roots' cell grid.
 */
using System.Linq;
using System.Collections.Generic;
using BoplFixedMath;
using Example;
using UnityEngine;
using Xunit;
using static BelteVo.Tests.World;

namespace BelteVo.Tests
{
    public class WoodRootTests
    {
        /// <summary>
        /// Gives the full width times the full height of a rounded rectangle's bounding box. The
        /// half extents plus the corner radius are doubled on each axis, hence 4 times the product.
        /// </summary>
        private static double Area(StickyRoundedRectangle p)
        {
            Vec2 e = p.DPhysicsShape().CalcExtents(); double r = (double)p.DPhysicsShape().radius;
            return 4 * ((double)e.x + r) * ((double)e.y + r);
        }

        [Fact]
        public void AnArrowBreaksAPlankIntoPieces()
        {
            Host host = Map(MapJson(Platform("madeira_tabua", 0, 0)));
            // Measured before any time passes, as the reference the pieces are compared against.
            double whole = Area(At(0, 0));
            host.Command("wait 0.1");
            // Fires an arrow straight down at 30 from 5 above the plank centre.
            MapMaker.Lua_stuff.LuaSpawner.SpawnArrow(new Vec2((Fix)0, (Fix)5), Fix.One, new Vec2(Fix.Zero, (Fix)(-30)), Color.white);
            host.Command("wait 0.5");
            var pieces = Object.FindObjectsOfType<WoodPlatform>().Select(w => w.Platform).ToList();
            Assert.True(pieces.Count >= 2);
            Assert.All(pieces, p => Assert.True(p.GetComponent<WoodPlatform>().IsFragment));
            double sum = pieces.Sum(Area);
            // The pieces may lose some area in the break but must not add any, so their sum lies
            // between 85 and 100 percent of the whole.
            Assert.InRange(sum, whole * 0.85, whole);
        }

        [Theory]
        [InlineData("ability Spike", "wait 0.3")]
        [InlineData("ability Drill", "move 1 0.3")]
        [InlineData("ability \"Tesla coil\"", "wait 0.3")]
        public void SpikesDrillsAndLightningBreakACrateBesideThePlayer(string use, string then)
        {
            // Places a wide plain ground with a crate at (4, 3) beside player 1 at (0, 3). The
            // half-second wait lets both settle before the single crate is counted.
            Host host = Map(MapJson(Platform(null, 0, 0, 1, 0, 30), Platform("madeira_caixote", 4, 3, 1, 0, 2)), (0, 3));
            host.Command("wait 0.5");
            Assert.Single(Object.FindObjectsOfType<WoodPlatform>());
            host.Command(use);
            host.Command(then);
            Assert.True(Object.FindObjectsOfType<WoodPlatform>().Length >= 2);
        }

        [Fact]
        public void AStompCarvesRoots()
        {
            Host host = Map(MapJson(Platform("raizes_rectangle", 0, 0)), (0, 8));
            RootTerrain roots = Object.FindObjectOfType<RootTerrain>();
            host.Command("wait 0.1");
            int before = roots.Grid.Count;
            host.Command("ability Meteor");
            host.Command("wait 0.5");
            // At least one root cell survives and at least one is gone, and the player who stomped
            // is still alive.
            Assert.InRange(roots.Grid.Count, 1, before - 1);
            Assert.EndsWith("alive", host.Status(host.Player(1)));
        }

        private static Vec2 Roots(string use, string then)
        {
            // Player 1 starts at (3, 8), to the right of the root centre, and gets a second to
            // land before using the ability.
            Host host = Map(MapJson(Platform("raizes_rectangle", 0, 0)), (3, 8));
            host.Command("wait 1");
            host.Command(use);
            host.Command(then);
            return Object.FindObjectOfType<RootTerrain>().GetComponent<FixTransform>().position;
        }

        [Fact]
        public void AGustPushesRootsAwayAndAPushLeavesThem()
        {
            // A gust pushes the roots past -0.5, away from the player, while a push leaves them
            // exactly at the origin.
            Assert.True(Roots("ability Gust", "wait 0.5").x < (Fix)(-0.5));
            Assert.Equal(Vec2.zero, Roots("ability Push", "wait 0.5"));
        }

        [Fact]
        public void APlatformControlDrivesTheRootsUnderThePlayer()
        {
            // Moving right while using Platform must carry the roots past x 1.
            Assert.True(Roots("ability Platform", "move 1 0.3").x > (Fix)1);
        }

        [Fact]
        public void AnExplosionCarvesRootsAndRebuildsTheirCollision()
        {
            Host host = Map(MapJson(Platform("raizes_rectangle", 0, 0)));
            RootTerrain roots = Object.FindObjectOfType<RootTerrain>();
            host.Command("wait 0.1");
            int before = roots.Grid.Count;
            // Sets off an explosion of radius 1 at (0, 2), above the root centre.
            MapMaker.Lua_stuff.LuaSpawner.SpawnNormalExplosion(new Vec2(Fix.Zero, (Fix)2), Fix.One);
            host.Command("wait 0.2");
            Assert.InRange(roots.Grid.Count, 1, before - 1);
            var parts = Object.FindObjectsOfType<RootTerrainPart>();
            Assert.NotEmpty(parts);
            // Each collision part must belong to this roots object, and the cell at (0, 1.5) must
            // no longer be solid.
            Assert.All(parts, p => Assert.Same(roots, p.Owner));
            Assert.False(roots.Grid.SolidAt(roots.Local(new Vec2(Fix.Zero, (Fix)1.5))));
        }

        [Fact]
        public void ABlackHoleSwallowsRoots()
        {
            Host host = Map(MapJson(Platform("raizes_rectangle", 0, 0)));
            host.Command("wait 0.1");
            BlackHole hole = MapMaker.Lua_stuff.LuaSpawner.SpawnBlackHole(Vec2.zero, Fix.One);
            // The mass is read before the wait so that growth shows once the roots are swallowed.
            Fix mass = hole.GetMass();
            host.Command("wait 0.2");
            Assert.Null(Object.FindObjectOfType<RootTerrain>());
            Assert.True(hole.GetMass() > mass);
        }
    }
}

namespace BelteVo.Tests
{
    public class CamouflageTests
    {
        [Fact]
        public void AStillPlayerUnderAPlantFadesOut()
        {
            // Places eleven players from x -6 to 6 in steps of 1.2, all at y 3.3 above the roots.
            var spots = Enumerable.Range(0, 11).Select(i => (-6f + i * 1.2f, 3.3f)).ToArray();
            Host host = Map(MapJson(Platform("raizes_rectangle", 0, 0)), spots);
            host.Command("wait 3.5");
            Assert.DoesNotContain(PlayerHandler.Get().PlayerList(), p => GrassCamouflage.Hidden(p.Id));
            // At 3.5 s no player is hidden yet. After 0.7 s more, 4.2 s in all, at least one is
            // hidden, and hidden sprites are fully transparent.
            host.Command("wait 0.7");
            var hidden = PlayerHandler.Get().PlayerList().Where(p => GrassCamouflage.Hidden(p.Id)).ToList();
            Assert.NotEmpty(hidden);
            Assert.All(hidden, p => Assert.Equal(0f, p.Slime.GetPlayerSprite().color.a));
            host.Command("p" + hidden[0].Id + " move 1 0.1");
            // Moving a hidden player for 0.1 s makes them visible again.
            Assert.False(GrassCamouflage.Hidden(hidden[0].Id));
        }
    }
}
