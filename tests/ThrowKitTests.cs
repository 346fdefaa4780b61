/*
 * Plays a thrown boulder and the F8 test key through a full host. Each helper builds a fresh map
 * with one player, issues commands in order, and then inspects the components left behind. Private
 * members of MachoThrow2 and MelvolinPlugin are reached by reflection.
 */
using System.Linq;
using System.Reflection;
using Example;
using UnityEngine;
using Xunit;
using static BelteVo.Tests.World;

namespace BelteVo.Tests
{
    public class ThrowKitTests
    {
        private static Boulder Throw(string preset, params string[] then)
        {
            // Places one platform of the given preset, scale 2 and width 14, with player 1 above
            // it. The one-second wait lets the player land before throwing.
            Host host = Map(MapJson(Platform(preset, 0, 0, 2, 0, 14)), (0, 8.2f));
            host.Command("wait 1");
            host.Command("throw");
            foreach (string line in then) host.Command(line);
            // Thrown is read from player 1's MachoThrow2, so it holds the last throw made.
            return host.Player(1).Slime.GetComponent<MachoThrow2>().Thrown;
        }

        [Fact]
        public void AThrowFromSandMakesASandBallAndFromPlainGroundABoulder()
        {
            Boulder sand = Throw("areia_rectangle");
            Assert.Equal(SurfaceKind.Sand, sand.GetComponent<MelvolinSurface>().Kind);
            Assert.Equal("areia_circle", sand.GetComponent<MelvolinSurface>().ModelName);
            Assert.Same(MelvolinSprites.Get("areia_circle"), sand.GetComponent<SpriteRenderer>().sprite);
            Assert.True(sand.HasBeenDropped());
            Boulder plain = Throw(null);
            Assert.Null(plain.GetComponent<MelvolinSurface>());
            Assert.Null(plain.GetComponent<MaterialBall>());
            Sprite wood = Throw("madeira_tabua").GetComponent<SpriteRenderer>().sprite;
            Assert.Same(MelvolinSprites.Ball(SurfaceKind.Wood), wood);
            Assert.True(wood.vertices[0] == Vector2.zero);
            // Jumping before the second throw yields a boulder with no surface.
            Assert.Null(Throw("areia_rectangle", "jump", "throw").GetComponent<MelvolinSurface>());
            SpriteRenderer preview = (SpriteRenderer)typeof(MachoThrow2).GetField("boulderDummy", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Object.FindObjectOfType<MachoThrow2>());
            // The aiming preview must not be left showing the sand ball sprite.
            Assert.NotSame(MelvolinSprites.Ball(SurfaceKind.Sand), preview.sprite);
        }

        private static int Spawned(bool enabled)
        {
            // TestKeyEnabled is a private static switch. Its old value is saved and put back in
            // finally, so later tests run with the setting they expect.
            FieldInfo setting = typeof(MelvolinPlugin).GetField("TestKeyEnabled", BindingFlags.Static | BindingFlags.NonPublic);
            bool was = (bool)setting.GetValue(null);
            setting.SetValue(null, enabled);
            try
            {
                Host host = Map(MapJson(Platform(null, 0, 0, 1, 0, 20)), (0, 2.3f));
                host.Command("wait 0.2");
                host.Command("key f8");
                // F8 is pressed twice on the same ground, and a total of 3 wood or cloud platforms
                // shows that the second press adds nothing.
                host.Command("key f8");
                return Object.FindObjectsOfType<StickyRoundedRectangle>().Count(p => p.GetComponent<WoodPlatform>() != null || p.GetComponent<CloudPlatform>() != null);
            }
            finally { setting.SetValue(null, was); }
        }

        [Fact]
        public void F8SpawnsACrateAPlankAndACloudOncePerGround()
        {
            Assert.Equal(3, Spawned(true));
            Assert.Equal(0, Spawned(false));
        }
    }
}
