// Stand-in for the game's fixed-point math: Fix holds a double, Vec2 a pair of Fix.
using System;

namespace BoplFixedMath
{
    /// <summary>
    /// Fix here wraps a double, so sums, products and trigonometry round as floating point and need
    /// not match the game's fixed-point results bit for bit.
    /// </summary>
    public struct Fix : IComparable<Fix>, IEquatable<Fix>
    {
        private readonly double value;
        private Fix(double v) { value = v; }

        public static readonly Fix Zero = new Fix(0), One = new Fix(1), Pi = new Fix(Math.PI), MaxValue = new Fix(2147483647.0);

        public static explicit operator Fix(double v) { return new Fix(v); }
        public static explicit operator Fix(float v) { return new Fix(v); }
        public static explicit operator Fix(long v) { return new Fix(v); }
        public static implicit operator Fix(int v) { return new Fix(v); }
        public static implicit operator Fix(decimal v) { return new Fix((double)v); }
        public static explicit operator double(Fix f) { return f.value; }
        public static explicit operator float(Fix f) { return (float)f.value; }
        public static explicit operator long(Fix f) { return (long)f.value; }
        public static explicit operator int(Fix f) { return (int)f.value; }

        public static Fix operator +(Fix a, Fix b) { return new Fix(a.value + b.value); }
        public static Fix operator -(Fix a, Fix b) { return new Fix(a.value - b.value); }
        public static Fix operator -(Fix a) { return new Fix(-a.value); }
        public static Fix operator *(Fix a, Fix b) { return new Fix(a.value * b.value); }
        public static Fix operator /(Fix a, Fix b) { return new Fix(a.value / b.value); }
        public static Fix operator %(Fix a, Fix b) { return new Fix(a.value % b.value); }
        public static bool operator <(Fix a, Fix b) { return a.value < b.value; }
        public static bool operator >(Fix a, Fix b) { return a.value > b.value; }
        public static bool operator <=(Fix a, Fix b) { return a.value <= b.value; }
        public static bool operator >=(Fix a, Fix b) { return a.value >= b.value; }
        public static bool operator ==(Fix a, Fix b) { return a.value == b.value; }
        public static bool operator !=(Fix a, Fix b) { return a.value != b.value; }
        public bool Equals(Fix other) { return value == other.value; }
        public override bool Equals(object o) { return o is Fix f && f.value == value; }
        public override int GetHashCode() { return value.GetHashCode(); }
        public int CompareTo(Fix other) { return value.CompareTo(other.value); }
        public override string ToString() { return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }

        public static Fix Abs(Fix a) { return new Fix(Math.Abs(a.value)); }
        public static Fix Min(Fix a, Fix b) { return a.value <= b.value ? a : b; }
        public static Fix Max(Fix a, Fix b) { return a.value >= b.value ? a : b; }
        public static Fix Clamp(Fix v, Fix min, Fix max) { return v < min ? min : v > max ? max : v; }
        public static Fix Clamp01(Fix v) { return Clamp(v, Zero, One); }
        public static Fix Lerp(Fix a, Fix b, Fix t) { return a + (b - a) * t; }
        public static Fix Sqrt(Fix a) { return new Fix(Math.Sqrt(a.value)); }
        public static Fix Sin(Fix a) { return new Fix(Math.Sin(a.value)); }
        public static Fix Cos(Fix a) { return new Fix(Math.Cos(a.value)); }
        public static Fix Atan2(Fix y, Fix x) { return new Fix(Math.Atan2(y.value, x.value)); }
        public static Fix Floor(Fix a) { return new Fix(Math.Floor(a.value)); }
        public static Fix Fraction(long numerator, long denominator) { return new Fix((double)numerator / denominator); }
        public static Fix Sign(Fix a) { return new Fix(Math.Sign(a.value)); }
    }
}

public struct Vec2 : IEquatable<Vec2>
{
    public BoplFixedMath.Fix x, y;
    public Vec2(BoplFixedMath.Fix x, BoplFixedMath.Fix y) { this.x = x; this.y = y; }
    /// <summary>The unit vector at an angle in radians.</summary>
    public Vec2(BoplFixedMath.Fix angle) { x = BoplFixedMath.Fix.Cos(angle); y = BoplFixedMath.Fix.Sin(angle); }

    public static Vec2 zero => new Vec2(0, 0);
    public static Vec2 up => new Vec2(0, 1);
    public static Vec2 down => new Vec2(0, -1);
    public static Vec2 right => new Vec2(1, 0);
    public static Vec2 left => new Vec2(-1, 0);

    public static Vec2 operator +(Vec2 a, Vec2 b) { return new Vec2(a.x + b.x, a.y + b.y); }
    public static Vec2 operator -(Vec2 a, Vec2 b) { return new Vec2(a.x - b.x, a.y - b.y); }
    public static Vec2 operator -(Vec2 a) { return new Vec2(-a.x, -a.y); }
    public static Vec2 operator *(Vec2 a, BoplFixedMath.Fix d) { return new Vec2(a.x * d, a.y * d); }
    public static Vec2 operator *(BoplFixedMath.Fix d, Vec2 a) { return new Vec2(a.x * d, a.y * d); }
    public static Vec2 operator /(Vec2 a, BoplFixedMath.Fix d) { return new Vec2(a.x / d, a.y / d); }
    public static bool operator ==(Vec2 a, Vec2 b) { return a.x == b.x && a.y == b.y; }
    public static bool operator !=(Vec2 a, Vec2 b) { return !(a == b); }
    public bool Equals(Vec2 o) { return this == o; }
    public override bool Equals(object o) { return o is Vec2 v && v == this; }
    public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() << 2; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }

    public static explicit operator UnityEngine.Vector2(Vec2 v) { return new UnityEngine.Vector2((float)v.x, (float)v.y); }
    public static explicit operator UnityEngine.Vector3(Vec2 v) { return new UnityEngine.Vector3((float)v.x, (float)v.y, 0f); }

    public static BoplFixedMath.Fix Dot(Vec2 a, Vec2 b) { return a.x * b.x + a.y * b.y; }
    public static BoplFixedMath.Fix Cross(Vec2 a, Vec2 b) { return a.x * b.y - a.y * b.x; }
    public static BoplFixedMath.Fix SqrMagnitude(Vec2 a) { return Dot(a, a); }
    public static BoplFixedMath.Fix Magnitude(Vec2 a) { return BoplFixedMath.Fix.Sqrt(Dot(a, a)); }
    public static BoplFixedMath.Fix Distance(Vec2 a, Vec2 b) { return Magnitude(a - b); }
    public static Vec2 NormalizedSafe(Vec2 a) { BoplFixedMath.Fix m = Magnitude(a); return m > BoplFixedMath.Fix.Zero ? a / m : zero; }
    /// <summary>Complex product: rotates a by the angle of b and scales by its length.</summary>
    public static Vec2 ComplexMul(Vec2 a, Vec2 b) { return new Vec2(a.x * b.x - a.y * b.y, a.x * b.y + a.y * b.x); }
}
