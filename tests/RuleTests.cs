/*
 * Drives the rule classes directly with hand-picked inputs and checks exact results, without
 * building a world. Times and distances go in as Fix values through F. The clocks are stepped by
 * explicit Tick calls, so each assertion depends on the sum of the time steps before it, and the
 * order of calls within a test matters.
 */
using System.Collections.Generic;
using BoplFixedMath;
using MelvolinMapData;
using Xunit;

namespace BelteVo.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Casts a double to the fixed-point Fix type. Values such as 1.0 / 60 become the nearest
        /// Fix, so results are compared to a set number of places.
        /// </summary>
        private static Fix F(double v) { return (Fix)v; }

        [Fact]
        public void MotionPingpongWalksBackThroughThePoints()
        {
            var m = new MotionSpec { AnchorX = 0, AnchorY = 0, Mode = "pingpong", Smooth = false, TravelSeconds = 1, PauseSeconds = 0,
                Points = new List<Point> { new Point(10, 0), new Point(10, 10), new Point(0, 10) } };
            // With a TravelSeconds of 1 and no pause, each leg takes one second, so at 0.5 the
            // body is halfway from the anchor (0, 0) to (10, 0), giving X of 5.
            Assert.Equal(5, MotionMath.Position(m, 0.5).X, 6);
            // Leg 4 of 6 runs from point 2 back to point 1.
            Point back = MotionMath.Position(m, 4.5);
            Assert.Equal(10, back.X, 6); Assert.Equal(5, back.Y, 6);
            // After six one-second legs the pingpong is back at the anchor, so X at 6.0 is 0.
            Assert.Equal(0, MotionMath.Position(m, 6.0).X, 6);
            m.Mode = "once";
            // In "once" mode, a time far past the end stays on the last point, (0, 10).
            Assert.Equal(10, MotionMath.Position(m, 99).Y, 6);
        }

        [Fact]
        public void MotionStepsBuildOnEachOtherAndLoopHome()
        {
            var m = new MotionSpec { AnchorX = 1, AnchorY = 1, Mode = "loop", Smooth = false, TravelSeconds = 2,
                Steps = new List<MotionStep> { new MotionStep { Kind = "move", X = 5, Y = 1, Seconds = 2 }, new MotionStep { Kind = "rotate", Degrees = 90, Seconds = 1 } } };
            // The move runs from the anchor (1, 1) to (5, 1) over 2 s, so at t=1 it is halfway, at
            // x 3.
            Assert.Equal(3, MotionMath.Evaluate(m, 1).Position.X, 6);
            MotionState turning = MotionMath.Evaluate(m, 2.5);
            // At 2.5 s the move is done and the 1 s rotate of 90 degrees is half through, giving
            // 45.
            Assert.Equal(5, turning.Position.X, 6); Assert.Equal(45, turning.Degrees, 6);
            MotionState home = MotionMath.Evaluate(m, 4);
            // At t=4 the expected values lie halfway between the end of the steps (x 5, 90
            // degrees) and the anchor (x 1, 0 degrees), one second into a leg as long as the 2 s
            // TravelSeconds.
            Assert.Equal(3, home.Position.X, 6); Assert.Equal(45, home.Degrees, 6);
        }

        [Fact]
        public void EventClockCountsIntervalsAndStops()
        {
            var spec = new EventSpec { Start = 1, Interval = 0.5, Count = 2 };
            var clock = new EventClock(spec);
            // Due is false at 0.9 but true a hair before Start, so the start time is matched with
            // a small tolerance.
            Assert.False(clock.Due(0.9));
            Assert.True(clock.Due(1 - 1e-7));
            clock.Consume(); Assert.True(clock.Due(1.5));
            // Count 2 allows two firings, at 1 and 1.5, and after the second Consume the clock is
            // never due.
            clock.Consume(); Assert.False(clock.Due(100));
            var once = new EventClock(new EventSpec { Start = 0, Interval = 0, Count = 0 });
            // A clock with zero count and zero interval is finished after a single Consume.
            once.Consume(); Assert.False(once.Due(1e9));
        }

        [Fact]
        public void DocumentValidationRefusesWhatCannotRun()
        {
            // An empty document passes, and each document after it breaks a single rule and must
            // throw ArgumentException.
            new ToolDocument().Validate();
            Assert.Throws<System.ArgumentException>(() => new ToolDocument { Events = { new EventSpec { Type = "teleporter" } } }.Validate());
            Assert.Throws<System.ArgumentException>(() => new ToolDocument { Events = { new EventSpec { Type = "grow", HoleGrowth = 0 } } }.Validate());
            Assert.Throws<System.ArgumentException>(() => new ToolDocument { Motions = { new MotionSpec { Points = { new Point(1, 1) }, TravelSeconds = 0 } } }.Validate());
            Assert.Throws<System.ArgumentException>(() => new ToolDocument { Bodies = { new BodyRule { MassFactor = 0 } } }.Validate());
            Assert.Throws<System.ArgumentException>(() => new ToolDocument { PlayerLoadouts = { new PlayerLoadoutSpec { Slot1 = "Laser" } } }.Validate());
            Assert.Throws<System.ArgumentException>(() => new DesertHeatOptions { MinInterval = 8, MaxInterval = 4 }.Validate());
        }

        [Fact]
        public void DesertCycleFollowsItsSeedAndOptions()
        {
            var a = new DesertCycle(); var b = new DesertCycle();
            a.Reset(99); b.Reset(99);
            // Two cycles reset with the same seed and fed the same 7200 steps of 1/60 s (two
            // minutes) must agree on Active at every step, so the outcome depends only on the seed
            // and the time fed in.
            for (int i = 0; i < 120 * 60; i++) { a.Tick(F(1.0 / 60)); b.Tick(F(1.0 / 60)); Assert.Equal(a.Active, b.Active); }
            Assert.InRange(a.Attempts, 6, 12);
            var always = new DesertCycle();
            // With a 100 percent chance, a 1 s interval, a 2 s duration and no delay, heat is
            // active by 1.5 s and still active at 3.5 s, when three attempts have been counted.
            always.Configure(new DesertHeatOptions { ChancePercent = 100, MinInterval = 1, MaxInterval = 1, Duration = 2, StartDelay = 0 });
            always.Tick(F(1.5));
            Assert.True(always.Active);
            always.Tick(F(2));
            Assert.True(always.Active); Assert.Equal(3, always.Attempts);
            var never = new DesertCycle();
            never.Configure(new DesertHeatOptions { Enabled = false });
            // Disabled options keep the cycle inactive however long it runs.
            never.Tick(F(100)); Assert.False(never.Active);
        }

        [Fact]
        public void BubbleClockTremblesBurstsHidesAndReturns()
        {
            var clock = new BubbleClock();
            clock.Tick(F(5), F(2.2), F(10)); Assert.Equal(BubblePhase.Ready, clock.Phase);
            // After Touch, 2.1 s keeps the bubble solid, and 0.2 s more, 2.3 s in all, passes the
            // 2.2 given as the second argument, so the next call bursts it.
            clock.Touch(); clock.Tick(F(2.1), F(2.2), F(10)); Assert.True(clock.Collidable);
            clock.Tick(F(0.2), F(2.2), F(10)); Assert.True(clock.JustBurst); Assert.False(clock.Collidable);
            clock.Tick(F(0.2), F(2.2), F(10)); Assert.True(clock.JustHidden);
            // With -1 as the third argument, 9 s pass without a return; with 10 passed, the bubble
            // returns after 10 s.
            clock.Tick(F(9), F(2.2), F(-1)); Assert.Equal(BubblePhase.Hidden, clock.Phase);
            clock.Tick(F(10), F(2.2), F(10)); Assert.True(clock.JustReturned);
            // Hit bursts the bubble at once, even with a zero time step.
            clock.Hit(); clock.Tick(Fix.Zero, F(2.2), F(10)); Assert.True(clock.JustBurst);
        }

        [Fact]
        public void CloudClockWearsOutOnlyWhileOccupied()
        {
            var clock = new CloudClock();
            // Time spent unoccupied does not wear the cloud.
            clock.Tick(false, F(100)); Assert.False(clock.Destroyed);
            clock.Tick(true, F(9)); Assert.Equal(0.5, (double)clock.Shake(true), 6); Assert.Equal(0, (double)clock.Shake(false));
            // Three more occupied seconds destroy it, and Remaining reads zero.
            clock.Tick(true, F(3)); Assert.True(clock.Destroyed); Assert.Equal(Fix.Zero, clock.Remaining);
        }

        [Fact]
        public void CloudTravelGoesOutPausesAndComesBack()
        {
            var travel = new CloudTravel { Speed = F(1), LegSeconds = F(2) };
            travel.Begin(-1);
            // Speed 1 and a 2 s leg carry the cloud to -2 in direction -1, after which it pauses
            // to turn.
            travel.Tick(F(2)); Assert.Equal(-2, (double)travel.Offset, 6); Assert.Equal(CloudTravelPhase.TurnPause, travel.Phase);
            // The 0.4 + 1 sum is a 0.4 s turn pause followed by one second back at speed 1, from
            // -2 to -1.
            travel.Tick(F(0.4 + 1)); Assert.Equal(-1, (double)travel.Offset, 6);
            // One more second reaches 0, and the extra 0.5 leaves the cloud waiting for a new
            // direction.
            travel.Tick(F(1 + 0.5)); Assert.Equal(0, (double)travel.Offset, 6); Assert.True(travel.NeedsDirection);
        }

        [Fact]
        public void ContactClockHoldsNearAndRecoversAway()
        {
            var clock = new ContactClock();
            clock.Tick(true, true, F(3), F(5), F(4)); Assert.Equal(3, (double)clock.Elapsed);
            // With the first flag false and the second true, Elapsed holds even over 10 s.
            clock.Tick(false, true, F(10), F(5), F(4)); Assert.Equal(3, (double)clock.Elapsed);
            clock.Tick(false, false, F(3.9), F(5), F(4)); Assert.Equal(3, (double)clock.Elapsed);
            // With both flags false, 3.9 s holds Elapsed, and the next 0.1 s, 4 s in all and
            // matching the last argument, resets it to zero.
            clock.Tick(false, false, F(0.1), F(5), F(4)); Assert.Equal(Fix.Zero, clock.Elapsed);
            // Nine seconds near again is clamped at the fourth argument, 5.
            clock.Tick(true, true, F(9), F(5), F(4)); Assert.Equal(5, (double)clock.Elapsed);
        }

        [Fact]
        public void SlipAndSurfaceRules()
        {
            // A zero current velocity never counts as reversing.
            Assert.True(SlipMath.IsReversing(F(3), F(-1))); Assert.False(SlipMath.IsReversing(Fix.Zero, F(-1)));
            Assert.Equal(0.5, (double)SlipMath.Acceleration(F(5), F(3), F(-1), F(0.1)), 6);
            // Stepping 3 towards -10 at rate 60 for 1/60 s moves by 1, ending at 2.
            Assert.Equal(2, (double)SlipMath.StepTowards(F(3), F(-10), F(60), F(1.0 / 60)), 6);
            Assert.Equal(Fix.Zero, SlipMath.Retention(F(100), F(1)));
            Assert.Equal(0.8, (double)SurfaceRules.SandMultiplier(F(1)), 6);
            Assert.Equal(0.65, (double)SurfaceRules.SandMultiplier(F(2.5)), 6);
            Assert.Equal(0.5f, SurfaceRules.SinkFraction(F(3.5)), 5);
            Assert.Equal(5, SurfaceRules.SmokeStage(F(9)));
            Assert.False(SurfaceRules.BubbleTop(new Vec2(Fix.Zero, Fix.One), new Vec2(Fix.One, Fix.Zero)));
        }

        [Fact]
        public void WoodGridCutsCellsAndCoversTheRestWithRegions()
        {
            var grid = new WoodGrid(4, 2, F(4), F(2));
            Assert.Equal(0, grid.Cut(new Vec2(F(10), F(10)), F(0.5)));
            // The grid is centred on the origin with 1-unit cells. So x -1.5 falls in column 0,
            // and y 0 lies on the line between the two rows, cutting both cells of that column.
            Assert.Equal(2, grid.Cut(new Vec2(F(-1.5), Fix.Zero), F(0.1)));
            List<WoodGrid.Region> regions = grid.Regions();
            int cells = 0; foreach (var r in regions) cells += r.Width * r.Height;
            // The six cells left, columns 1 to 3 of both rows, form one rectangle starting at
            // column 1.
            Assert.Equal(6, cells); Assert.Single(regions);
            Assert.Equal(1, regions[0].X);
        }

        [Fact]
        public void QuicksandClockSlowsSinksAndDrowns()
        {
            var clock = new QuicksandClock();
            // Five seconds in give a speed factor of 0.125 but no death yet; another 5 s, 10 in
            // all, drowns.
            clock.Tick(true, F(5)); Assert.Equal(0.125, (double)clock.Factor, 6); Assert.False(clock.Dead);
            Assert.Equal(1.225, (double)clock.Depth(F(1)), 6);
            clock.Tick(true, F(5)); Assert.True(clock.Dead);
            // Leaving the sand resets both the factor and death.
            clock.Tick(false, F(1)); Assert.Equal(Fix.One, clock.Factor); Assert.False(clock.Dead);
        }

        [Fact]
        public void TerrainDamageScalesStompsAndBeams()
        {
            // A stomp radius of 2 is scaled to 1.414, while a laser keeps its radius. Laser
            // strength is tripled, and a drill's strength is 2 for an input of 0.1.
            Assert.Equal(1.414, (double)TerrainDamage.Radius(TerrainAttack.Stomp, F(2)), 3);
            Assert.Equal(2, (double)TerrainDamage.Radius(TerrainAttack.Laser, F(2)), 6);
            Assert.Equal(0.3, (double)TerrainDamage.Strength(TerrainAttack.Laser, F(0.1)), 6);
            Assert.Equal(2, (double)TerrainDamage.Strength(TerrainAttack.Drill, F(0.1)), 6);
        }

        [Fact]
        public void RootGridTrimsCornersWearsCellsAndCoversTheRest()
        {
            var grid = new RootTerrainGrid(4, 4, F(4), F(4), F(2));
            // A grid of 4 by 4 cells over 4 by 4 units keeps 12 cells, with the four corners
            // trimmed.
            Assert.Equal(12, grid.Count);
            Assert.False(grid.Alive(0, 0));
            Assert.Equal(0, grid.Damage(new Vec2(F(-0.5), F(0.5)), F(0.1), F(0.5)));
            // A first hit of strength 0.5 removes no cell. The same hit again plus a strength 1
            // hit elsewhere removes two, so damage builds up per cell.
            Assert.Equal(2, grid.Damage(new Vec2(F(-0.5), F(0.5)), F(0.1), F(0.5)) + grid.Damage(new Vec2(F(1.5), F(-0.5)), F(0.1), F(1)));
            Assert.True(grid.Scarred(0, 1));
            Assert.False(grid.Alive(grid.XAt(F(-2.5)), 1));
            int cells = 0; foreach (var r in grid.Regions()) cells += r.Width * r.Height;
            // The regions must cover exactly the living cells.
            Assert.Equal(grid.Count, cells);
        }

        [Fact]
        public void QuicksandContactCatchesFallsAndLetsJumpsGo()
        {
            var contact = new QuicksandContact();
            // A slow fall of -1 at 0.5 is not caught, but a fall of -30 at 0.3 is.
            Assert.False(contact.Update(F(0.5), Fix.Zero, F(1), F(-1), F(1.0 / 60), false, false));
            Assert.True(contact.Update(F(0.3), Fix.Zero, F(1), F(-30), F(1.0 / 60), false, false));
            // Once caught, it keeps hold while rising at 0.2, lets go at 0.3, and does not catch a
            // slow rise at 0.05.
            Assert.True(contact.Update(F(0.2), Fix.Zero, F(1), F(5), F(1.0 / 60), false, false));
            Assert.False(contact.Update(F(0.3), Fix.Zero, F(1), F(5), F(1.0 / 60), false, false));
            Assert.False(contact.Update(F(0.05), Fix.Zero, F(1), F(1), F(1.0 / 60), false, false));
            // With the sixth argument true, contact holds even at 5 with no velocity.
            Assert.True(contact.Update(F(5), Fix.Zero, F(1), Fix.Zero, F(1.0 / 60), true, false));
        }
    }
}
