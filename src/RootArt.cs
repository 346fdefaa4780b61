/*
 * Decodes embedded PNG atlases once and cuts them into sprites. These are four root body sprites
 * keyed by model name and 21 plant sprites, twelve from one atlas and nine from another. For each
 * body, Add measures a top-surface height per pixel column from alpha, and TopAt reads that
 * profile back. Every texture created is recorded, so Release can destroy all sprites and textures
 * and clear the caches. After that, Load decodes everything again. Get throws until Load has run,
 * and Plant divides by the count, so it throws while the list is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BelteVo
{
    public static class RootArt
    {
        public sealed class Art
        {
            public Sprite Sprite;
            /// <summary>
            /// Pixel rect inside the sprite's texture, with a bottom-left origin, because Add uses
            /// it to index GetPixels32 rows.
            /// </summary>
            public Rect Body;
            /// <summary>
            /// One value per body column: the normalized top height, about -0.5 to 0.5 of Body's
            /// height, or -0.5 when no top was found.
            /// </summary>
            public float[] TopProfile;
            public float TopAt(float u)
            {
                // Maps u in 0..1 to a column, clamped at both ends. With 438 columns, u=0.5 reads
                // index 219; u=1 gives 438, which clamps to 437; a negative u reads 0.
                return TopProfile[Math.Max(0, Math.Min(TopProfile.Length - 1, (int)(u * TopProfile.Length)))];
            }
        }

        static readonly Dictionary<string, Art> bodies = new Dictionary<string, Art>();
        static readonly List<Sprite> plants = new List<Sprite>();
        static readonly List<Texture2D> textures = new List<Texture2D>();

        public static Art Get(string model)
        {
            return bodies[model];
        }

        public static Sprite Plant(int index)
        {
            // Negative indices wrap through Math.Abs; int.MinValue makes Math.Abs throw
            // OverflowException.
            return plants[Math.Abs(index) % plants.Count];
        }

        public static int PlantCount { get { return plants.Count; } }

        /// <summary>
        /// Resources are looked up under the "BelteVo." prefix; a missing one or undecodable image
        /// throws rather than returning a blank texture.
        /// </summary>
        static Texture2D Decode(string name)
        {
            using (Stream stream = typeof(RootArt).Assembly.GetManifestResourceStream("BelteVo." + name))
            {
                if (stream == null) throw new FileNotFoundException(name);
                byte[] bytes;
                using (MemoryStream copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    bytes = copy.ToArray();
                }
                // The 2x2 size is replaced when LoadImage succeeds.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // The final false argument is LoadImage's markNonReadable, so the pixels stay
                // readable for GetPixels32 in Crop. Type.GetType throws if the module cannot be
                // found.
                bool loaded = (bool)Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true)
                    .GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
                    .Invoke(null, new object[] { texture, bytes, false });
                if (!loaded) throw new InvalidDataException(name);
                // Tracked so Release destroys it.
                textures.Add(texture);
                return texture;
            }
        }

        /// <summary>
        /// left and top are measured from the image's top edge and are converted to Unity's
        /// bottom-up pixel rows.
        /// </summary>
        internal static Sprite Crop(Texture2D source, int left, int top, int width, int height, bool trim = false)
        {
            if (left < 0 || top < 0 || left + width > source.width || top + height > source.height)
                throw new InvalidDataException("Root atlas crop");
            Color32[] pixels = source.GetPixels32();
            if (trim)
            {
                int minX = width, minY = height, maxX = -1, maxY = -1;
                // Bottom-up row of the rect's lowest line: with source height 1024, top 315 and
                // height 299, this gives 410.
                int bottom = source.height - top - height;
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        if (pixels[(bottom + y) * source.width + left + x].a >= 128)
                        {
                            minX = Math.Min(minX, x);
                            minY = Math.Min(minY, y);
                            maxX = Math.Max(maxX, x);
                            maxY = Math.Max(maxY, y);
                        }
                // A region with no pixel of alpha 128 or more keeps its full rect.
                if (maxX >= minX && maxY >= minY)
                {
                    left += minX;
                    // Converts the trimmed region's top row, bottom+maxY, back to a top-origin
                    // coordinate for the copy below.
                    top = source.height - (bottom + maxY + 1);
                    width = maxX - minX + 1;
                    height = maxY - minY + 1;
                }
            }
            Color32[] part = new Color32[width * height];
            int sourceBottom = source.height - top - height;
            for (int row = 0; row < height; row++)
                Array.Copy(pixels, (sourceBottom + row) * source.width + left, part, row * width, width);
            Texture2D cropped = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            cropped.SetPixels32(part);
            cropped.Apply(false, false);
            textures.Add(cropped);
            // Trimmed sprites pivot at bottom centre and others at centre, both at 100 pixels per
            // unit.
            return Sprite.Create(cropped,
                new Rect(0, 0, width, height), new Vector2(0.5f, trim ? 0 : 0.5f), 100);
        }

        public static void Load()
        {
            // Any loaded body means everything is loaded; Release empties bodies so a later call
            // reloads.
            if (bodies.Count != 0) return;
            Texture2D source = Decode("Roots.png");
            Add("raizes_circle", Crop(source, 172, 8, 490, 522), new Rect(24, 85, 438, 353));
            Add("raizes_square", Crop(source, 771, 35, 567, 513), new Rect(46, 134, 476, 324));
            Add("raizes_rounded_square", Crop(source, 151, 514, 503, 494), new Rect(41, 132, 415, 319));
            Add("raizes_rectangle", Crop(source, 651, 568, 866, 432), new Rect(31, 153, 808, 235));

            Texture2D plantsImage = Decode("RootPlants.png");
            // Each row is left, top, width and height in top-origin pixels.
            int[,] plantBoxes = {
                { 53,0,280,314 }, { 382,0,322,314 }, { 742,0,376,314 }, { 1163,0,339,314 },
                { 18,315,324,299 }, { 344,315,390,299 }, { 769,315,268,299 }, { 1058,315,457,299 },
                { 26,615,277,409 }, { 326,615,415,409 }, { 753,615,274,409 }, { 1048,615,466,409 } };
            for (int i = 0; i < 12; i++)
                plants.Add(Crop(plantsImage, plantBoxes[i, 0], plantBoxes[i, 1], plantBoxes[i, 2], plantBoxes[i, 3], true));

            Texture2D flowers = Decode("RootFlowers.png");
            int[] rowTop = { 315, 546, 771 };
            int[] rowBottom = { 545, 770, 1024 };
            // A 3x3 grid of 384-wide cells whose rows are 231, 225 and 253 pixels tall; these
            // sprites follow the twelve above in plants.
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                    plants.Add(Crop(flowers, col * 384, rowTop[row],
                        384, rowBottom[row] - rowTop[row], true));
        }

        static void Add(string name, Sprite sprite, Rect body)
        {
            Color32[] pixels = sprite.texture.GetPixels32();
            int width = sprite.texture.width;
            float[] profile = new float[(int)body.width];
            for (int i = 0; i < profile.Length; i++)
            {
                profile[i] = -.5f;
                // Scans down from the rect's top and takes the first row where it and the two rows
                // below are opaque, so a run thinner than three pixels is skipped. For the circle,
                // with y=85 and height 353, a hit at row 400 gives (400-85)/353-0.5, about 0.392.
                for (int y = (int)body.yMax - 1; y >= (int)body.y + 2; y--)
                    if (pixels[y * width + (int)body.x + i].a >= 128 &&
                        pixels[(y - 1) * width + (int)body.x + i].a >= 128 &&
                        pixels[(y - 2) * width + (int)body.x + i].a >= 128)
                    {
                        profile[i] = (y - body.y) / body.height - .5f;
                        break;
                    }
            }
            bodies[name] = new Art { Sprite = sprite, Body = body, TopProfile = profile };
        }

        public static void Release()
        {
            // Sprites go first, then every decoded and cropped texture; the cleared dictionaries
            // let Load run again.
            foreach (Art art in bodies.Values) Object.Destroy(art.Sprite);
            foreach (Sprite sprite in plants) Object.Destroy(sprite);
            foreach (Texture2D texture in textures) Object.Destroy(texture);
            bodies.Clear(); plants.Clear(); textures.Clear();
        }
    }
}
