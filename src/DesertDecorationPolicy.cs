/*
 * Pure helpers for placing desert decorations: seeds, counts, art choice, widths, scale, the
 * top-edge height and floor positions. Callers pass their own Random, so results repeat for the
 * same seed.
 */
using System;

namespace BelteVo {
    public static class DesertDecorationPolicy {
        public const int FloorCount = 10;
        public const int PlatformSlots = 2;
        /// <summary>
        /// Coordinates are rounded to hundredths, multiplied by fixed constants and XORed, so the
        /// same position always gives the same seed.
        /// </summary>
        public static int Seed(float x,float y) { return (int)Math.Round(x*100)*73856093 ^ (int)Math.Round(y*100)*19349663 ^ 5351312; }
        /// <summary>
        /// Below 1.5 wide gives 0, below 7 gives 1, otherwise 2.
        /// </summary>
        public static int PlatformCount(float width) { return width < 1.5f ? 0 : width < 7 ? 1 : PlatformSlots; }
        public static int PlatformCount(Random random) { return PlatformCount(random, true); }
        public static int PlatformCount(Random random,bool desert) {
            int roll = random.Next(100);
            // Rolls 0–99. Outside the desert the odds are 70% none, 25% one and 5% two; in the
            // desert they are 30%, 50% and 20%.
            if(!desert) return roll < 70 ? 0 : roll < 95 ? 1 : PlatformSlots;
            return roll < 30 ? 0 : roll < 80 ? 1 : PlatformSlots;
        }
        public static int Art(Random random,bool quicksand) { return Art(random,quicksand,1); }
        public static int Art(Random random,bool quicksand,int platformCount) { return Art(random, quicksand, platformCount, true); }
        public static int Art(Random random,bool quicksand,int platformCount,bool desert) {
            int roll=random.Next(100), big=quicksand?25:desert?(platformCount==PlatformSlots?50:60):(platformCount==PlatformSlots?85:10), flat=quicksand?60:5;
            // Picks a band base of 8, 4 or 0 and adds a variant 0–3. For quicksand, a roll below
            // 25 gives 8–11, below 85 gives 4–7, and otherwise 0–3.
            return (roll<big?8:roll<big+flat?4:0)+random.Next(4);
        }
        public static float Width(int art,Random random) { return (art>=8?0.6f:art==2?0.65f:0.85f)+(float)random.NextDouble()*0.45f; }
        public static float SizeVariation(Random random) { return 1+(float)random.NextDouble()*0.15f; }
        public static float VisualScale(int art,float spriteWidth,float spriteHeight,float variation) {
            const float standard=0.5f, rock=0.82500005f;
            float targetWidth=art >= 8 ? 2.8f : 4.5f, targetHeight=art >= 8 ? 4.6f : 3.12f;
            // Takes the larger ratio so the sprite covers both targets, e.g. art 0 at 3×2 gives
            // max(1.5, 1.56) × variation × 0.5.
            return Math.Max(targetWidth / Math.Max(0.001f,spriteWidth), targetHeight / Math.Max(0.001f,spriteHeight)) * variation * (art >= 8 ? rock : standard);
        }
        public static float Top(float x,float extentX,float extentY,float radius) {
            // Flat at extentY over the straight span, then follows the corner circle. For example,
            // extents 2 and 0.5 with radius 0.5 at x = 2.3 give 0.5 + 0.4 = 0.9.
            float dx=Math.Max(0,Math.Abs(x)-extentX);return extentY+(float)Math.Sqrt(Math.Max(0,radius*radius-dx*dx));
        }
        /// <summary>
        /// Splits the span into FloorCount equal cells and jitters each slot within the middle 60%
        /// of its cell, e.g. index 0 lands 2–8% of the way across.
        /// </summary>
        public static float FloorX(int index,Random random,float left,float right) { return left+(right-left)*((index+0.2f+(float)random.NextDouble()*0.6f)/FloorCount); }
    }
}
