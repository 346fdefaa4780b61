/*
 * Compares how players move on ice, sand and volcanic rock against plain ground, using the
 * scripted host's move and wait commands, the players' grounded speed and their life status.
 */
using Example;
using Xunit;
using static BelteVo.Tests.World;

namespace BelteVo.Tests
{
    public class GroundTests
    {
        /// <summary>
        /// The player drops from y = 13 onto the platform and settles for 1 s, then moves right for
        /// a short burst. The result is the distance drifted in the 2 s after the input is
        /// released.
        /// </summary>
        private static double Slide(string preset)
        {
            Host host = Map(MapJson(Platform(preset, 0, 0, 4, 0, 28)), (0, 13));
            host.Command("wait 1");
            host.Command("move 1 0.5");
            double released = X(host);
            host.Command("wait 2");
            return X(host) - released;
        }

        [Fact]
        public void IceKeepsAReleasedPlayerSliding()
        {
            // Plain ground must stop the player within 2 units, while ice must carry them 10 to 40
            // units.
            double plain = Slide(null), ice = Slide("melvolin_rectangle");
            Assert.InRange(plain, 0, 2);
            Assert.InRange(ice, 10, 40);
        }

        [Fact]
        public void IceTurnsSlowlyAndPullsDownhill()
        {
            // Player 1 reverses on flat ice but must still be moving right. Player 2, given no
            // input, rests on the second ice platform (the one passed the extra 15), whose speed
            // must exceed 1 to the left.
            Host host = Map(MapJson(Platform("melvolin_rectangle", 0, 0, 4), Platform("melvolin_rectangle", 100, 0, 4, 15)), (0, 13), (100, 25));
            host.Command("move 1 0.5");
            host.Command("move -1 0.3");
            Assert.True((double)host.Player(1).Slime.playerPhysics.groundedSpeed > 0);
            Assert.True((double)host.Player(2).Slime.playerPhysics.groundedSpeed < -1);
        }

        [Fact]
        public void SandSlowsThePlayerTheLongerTheyStay()
        {
            // After the first move the speed is exactly 14.4. After two more moves on the sand it
            // is 9, and a sinking visual is attached.
            Host host = Map(MapJson(Platform("areia_rectangle", 0, 0, 4)), (-20, 12.6f));
            host.Command("move 1 1");
            double first = (double)host.Player(1).Slime.playerPhysics.groundedSpeed;
            host.Command("move -1 1.5");
            host.Command("move 1 1.5");
            double later = (double)host.Player(1).Slime.playerPhysics.groundedSpeed;
            Assert.Equal(14.4, first, 3);
            Assert.Equal(9, later, 3);
            Assert.NotNull(host.Player(1).Slime.GetComponent<SandSinkingVisual>());
        }

        [Fact]
        public void VolcanicRockKillsAfterFiveSecondsOfContact()
        {
            // Alive after 4 s of contact and dead with the Lava cause by 5.05 s, bracketing the
            // five-second limit.
            Host host = Map(MapJson(Platform("vulcanica_rectangle", 0, 0)), (0, 3.604f));
            host.Command("wait 4");
            Assert.EndsWith("alive", host.Status(host.Player(1)));
            host.Command("wait 1.05");
            Assert.EndsWith("dead:Lava", host.Status(host.Player(1)));
        }
    }
}
