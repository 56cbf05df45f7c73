// Stand-in for the game's fixed-point maths: BoplFixedMath.Fix (32.32 on a long raw value) and Vec2 (only what the plugin uses).
using System;
using BoplFixedMath;
using UnityEngine;

namespace BoplFixedMath
{
    public struct Fix : IEquatable<Fix>
    {
        public long m_rawValue;
        private const int Shift = 32;
        private const long OneRaw = 1L << Shift;

        public static readonly Fix Zero = new Fix();
        public static readonly Fix One = FromRaw(OneRaw);
        public static readonly Fix MaxValue = FromRaw(long.MaxValue);
        public static readonly Fix Pi = (Fix)Math.PI;

        public static Fix FromRaw(long raw) => new Fix { m_rawValue = raw };

        // Saturates instead of wrapping when a product or quotient leaves the long range.
        private static Fix Sat(Int128 v) => FromRaw(v > long.MaxValue ? long.MaxValue : v < long.MinValue ? long.MinValue : (long)v);

        public static Fix operator +(Fix a, Fix b) => FromRaw(a.m_rawValue + b.m_rawValue);
        public static Fix operator -(Fix a, Fix b) => FromRaw(a.m_rawValue - b.m_rawValue);
        public static Fix operator -(Fix a) => FromRaw(-a.m_rawValue);
        public static Fix operator *(Fix a, Fix b) => Sat(((Int128)a.m_rawValue * b.m_rawValue) >> Shift);
        public static Fix operator /(Fix a, Fix b) => Sat(((Int128)a.m_rawValue << Shift) / b.m_rawValue);
        public static Fix operator %(Fix a, Fix b) => FromRaw(a.m_rawValue % b.m_rawValue);
        public static bool operator ==(Fix a, Fix b) => a.m_rawValue == b.m_rawValue;
        public static bool operator !=(Fix a, Fix b) => a.m_rawValue != b.m_rawValue;
        public static bool operator <(Fix a, Fix b) => a.m_rawValue < b.m_rawValue;
        public static bool operator >(Fix a, Fix b) => a.m_rawValue > b.m_rawValue;
        public static bool operator <=(Fix a, Fix b) => a.m_rawValue <= b.m_rawValue;
        public static bool operator >=(Fix a, Fix b) => a.m_rawValue >= b.m_rawValue;

        public static implicit operator Fix(int v) => FromRaw((long)v << Shift);
        public static explicit operator Fix(long v) => FromRaw(v << Shift);
        public static explicit operator Fix(float v) => (Fix)(double)v;
        public static explicit operator Fix(double v) => FromRaw((long)Math.Round(v * OneRaw));
        public static explicit operator float(Fix v) => (float)((double)v.m_rawValue / OneRaw);
        public static explicit operator double(Fix v) => (double)v.m_rawValue / OneRaw;
        public static explicit operator int(Fix v) => (int)(v.m_rawValue >> Shift);
        public static explicit operator long(Fix v) => v.m_rawValue >> Shift;

        public static Fix Abs(Fix v) => v.m_rawValue < 0 ? -v : v;
        public static Fix Max(Fix a, Fix b) => a > b ? a : b;
        public static Fix Min(Fix a, Fix b) => a < b ? a : b;
        public static Fix Clamp(Fix v, Fix min, Fix max) => v < min ? min : v > max ? max : v;
        public static Fix Clamp01(Fix v) => Clamp(v, Zero, One);
        public static Fix Sqrt(Fix v)
        {
            if (v.m_rawValue < 0) throw new ArgumentOutOfRangeException(nameof(v), "negative value");
            return (Fix)Math.Sqrt((double)v);
        }
        public static Fix Sin(Fix v) => (Fix)Math.Sin((double)v);
        public static Fix Cos(Fix v) => (Fix)Math.Cos((double)v);
        public static Fix Atan2(Fix y, Fix x) => (Fix)Math.Atan2((double)y, (double)x);

        public bool Equals(Fix other) => m_rawValue == other.m_rawValue;
        public override bool Equals(object obj) => obj is Fix f && Equals(f);
        public override int GetHashCode() => m_rawValue.GetHashCode();
        public override string ToString() => ((double)this).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
    }
}

// Vec2 is reached from the global namespace (src uses it in files without `using BoplFixedMath`).
public struct Vec2 : IEquatable<Vec2>
{
    public Fix x, y;

    public Vec2(Fix x, Fix y) { this.x = x; this.y = y; }
    // The unit vector at an angle in radians.
    public Vec2(Fix angle) { x = Fix.Cos(angle); y = Fix.Sin(angle); }

    public static readonly Vec2 zero = new Vec2(Fix.Zero, Fix.Zero);
    public static readonly Vec2 up = new Vec2(Fix.Zero, Fix.One);
    public static readonly Vec2 down = new Vec2(Fix.Zero, -Fix.One);
    public static readonly Vec2 right = new Vec2(Fix.One, Fix.Zero);
    public static readonly Vec2 left = new Vec2(-Fix.One, Fix.Zero);

    public static Fix Dot(Vec2 a, Vec2 b) => a.x * b.x + a.y * b.y;
    public static Fix SqrMagnitude(Vec2 v) => Dot(v, v);
    public static Fix Magnitude(Vec2 v) => Fix.Sqrt(SqrMagnitude(v));
    public static Fix Distance(Vec2 a, Vec2 b) => Magnitude(a - b);
    // A zero vector stays zero instead of dividing by zero.
    public static Vec2 NormalizedSafe(Vec2 v)
    {
        Fix m = Magnitude(v);
        return m == Fix.Zero ? zero : v / m;
    }
    // Multiplication by i and -i in the complex plane: quarter turns counter-clockwise and clockwise.
    public static Vec2 MulByI(Vec2 v) => new Vec2(-v.y, v.x);
    public static Vec2 MulByNegI(Vec2 v) => new Vec2(v.y, -v.x);
    public static Vec2 ComplexMul(Vec2 a, Vec2 b) => new Vec2(a.x * b.x - a.y * b.y, a.x * b.y + a.y * b.x);

    public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);
    public static Vec2 operator -(Vec2 a) => new Vec2(-a.x, -a.y);
    public static Vec2 operator *(Vec2 a, Fix s) => new Vec2(a.x * s, a.y * s);
    public static Vec2 operator *(Fix s, Vec2 a) => new Vec2(a.x * s, a.y * s);
    public static Vec2 operator /(Vec2 a, Fix s) => new Vec2(a.x / s, a.y / s);
    public static bool operator ==(Vec2 a, Vec2 b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);

    public static explicit operator Vector2(Vec2 v) => new Vector2((float)v.x, (float)v.y);
    public static explicit operator Vector3(Vec2 v) => new Vector3((float)v.x, (float)v.y, 0f);
    public static explicit operator Vec2(Vector2 v) => new Vec2((Fix)v.x, (Fix)v.y);
    public static explicit operator Vec2(Vector3 v) => new Vec2((Fix)v.x, (Fix)v.y);

    public bool Equals(Vec2 other) => this == other;
    public override bool Equals(object obj) => obj is Vec2 v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x}, {y})";
}
