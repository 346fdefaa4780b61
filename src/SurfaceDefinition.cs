/*
 * Plain data for one surface: its model plus position, scale, width, height, radius and rotation
 * as doubles.
 */
using BoplFixedMath;

namespace BelteVo
{
    public sealed class SurfaceDefinition
    {
        public SurfaceModel Model;
        public double X;
        public double Y;
        public double Scale;
        public double Width;
        public double Height;
        public double Radius;
        public double Rotation;
        internal int[] DecorationTest;
    }
}
