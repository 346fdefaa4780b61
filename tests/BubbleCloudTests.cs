/*
 * Exercises bubble and cloud platforms through a scripted host. Each test builds a map with the
 * shared World helpers and advances the game clock with wait commands. It then checks the
 * platform's phase, whether the platform can still be collided with, whether it exists at all, or
 * what the player stands on. Arrows come from the Lua spawner, and the grappling hook comes from
 * an ability command.
 */
using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using Example;
using Xunit;
using static BelteVo.Tests.World;

namespace BelteVo.Tests
{
    public class BubbleCloudTests
    {
        /// <summary>
        /// Spawns a white arrow at (x, y) moving horizontally at vx, so a negative x with a
        /// positive vx flies right toward a platform at the origin.
        /// </summary>
        private static void Shoot(Host host, float x, float y, float vx)
        {
            MapMaker.Lua_stuff.LuaSpawner.SpawnArrow(new Vec2((Fix)x, (Fix)y), Fix.One, new Vec2((Fix)vx, Fix.Zero), UnityEngine.Color.white);
        }

        [Fact]
        public void ABubbleUnderAPlayerTremblesBurstsAndComesBack()
        {
            // The player starts on top of the bubble at the origin. The timeline is: trembling by
            // 0.1 s, still solid at 2.1 s, burst by 2.3 s with the player airborne, hidden at 12.0
            // s, and ready again at 12.6 s with its collider back on.
            Host host = Map(MapJson(Platform("bolha_rectangle", 0, 0)), (0, 3.6f));
            BubblePlatform bubble = At(0, 0).GetComponent<BubblePlatform>();
            host.Command("wait 0.1");
            Assert.Equal(BubblePhase.Trembling, bubble.Clock.Phase);
            host.Command("wait 2.0");
            Assert.True(bubble.Clock.Collidable);
            host.Command("wait 0.2");
            Assert.False(bubble.Clock.Collidable);
            Assert.Contains("on=air", host.Status(host.Player(1)));
            host.Command("wait 9.7");
            Assert.Equal(BubblePhase.Hidden, bubble.Clock.Phase);
            host.Command("wait 0.6");
            Assert.Equal(BubblePhase.Ready, bubble.Clock.Phase);
            Assert.True(bubble.GetComponent<DPhysicsRoundedRect>().enabled);
        }

        [Fact]
        public void AnArrowBurstsABubbleAtOnce()
        {
            // No player is placed on this bubble, so nothing but the arrow can burst it within the
            // 0.2 s wait.
            Host host = Map(MapJson(Platform("bolha_rectangle", 0, 0)));
            BubblePlatform bubble = At(0, 0).GetComponent<BubblePlatform>();
            host.Command("wait 0.1");
            Shoot(host, -12, 0, 40);
            host.Command("wait 0.2");
            Assert.False(bubble.Clock.Collidable);
        }

        [Fact]
        public void AGrapplingHookBurstsABubbleInsteadOfHookingIt()
        {
            // The player stands on a plain platform at the origin with the bubble off to the side
            // at (20, 3). After the hook is fired, the bubble must be burst and no RopeHook may
            // remain.
            Host host = Map(MapJson(Platform(null, 0, 0), Platform("bolha_rectangle", 20, 3)), (0, 2.3f));
            host.Command("wait 0.2");
            host.Command("ability \"Grappling hook\"");
            host.Command("wait 0.5");
            Assert.False(At(20, 3).GetComponent<BubblePlatform>().Clock.Collidable);
            Assert.Null(UnityEngine.Object.FindObjectOfType<RopeHook>());
        }

        [Fact]
        public void ACloudWearsOutUnderAPlayer()
        {
            // Still present at 11.5 s, with the sinking visual on the slime, but gone by 12.5 s.
            // This brackets the moment the cloud wears out.
            Host host = Map(MapJson(Platform("nuvem", 0, 0)), (0, 3));
            host.Command("wait 11.5");
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<CloudPlatform>());
            Assert.NotNull(host.Player(1).Slime.GetComponent<CloudSinkingVisual>());
            host.Command("wait 1");
            Assert.Null(UnityEngine.Object.FindObjectOfType<CloudPlatform>());
            Assert.Contains("on=air", host.Status(host.Player(1)));
        }

        [Fact]
        public void AnArrowBreaksACloud()
        {
            Host host = Map(MapJson(Platform("nuvem", 0, 0)));
            host.Command("wait 0.1");
            Shoot(host, -10, 0, 40);
            host.Command("wait 0.3");
            Assert.Null(UnityEngine.Object.FindObjectOfType<CloudPlatform>());
        }

        [Fact]
        public void ACloudPassesThroughFixedPlatforms()
        {
            // The plain platform at 2 overlaps the cloud, while the pair at 30 and 33 lies far
            // from both. With only one candidate pair expected, the cloud must add none while
            // still existing.
            Host host = Map(MapJson(Platform("nuvem", 0, 0), Platform(null, 2, 0), Platform(null, 30, 0), Platform(null, 33, 0)));
            host.Command("wait 0.1");
            // The private field is read by its name through reflection, so renaming it makes
            // GetField return null and this line throw.
            var pairs = (List<IdPair>)typeof(DetPhysics).GetField("potentialColliderIds_RR_RR", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(DetPhysics.Get());
            Assert.Single(pairs);
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<CloudPlatform>());
        }
    }
}
