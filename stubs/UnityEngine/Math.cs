// Stand-in for Unity's UnityEngine math types (the real ones ship with the Unity engine, which is not available here).
using System;

namespace UnityEngine
{
    /// <summary>A 2D vector.</summary>
    [Serializable]
    public struct Vector2
    {
        /// <summary>Components.</summary>
        public float x, y;

        /// <summary>Makes a vector.</summary>
        public Vector2(float _x, float _y) { x = _x; y = _y; }
    }

    /// <summary>A 3D vector.</summary>
    [Serializable]
    public struct Vector3
    {
        /// <summary>Components.</summary>
        public float x, y, z;

        /// <summary>Makes a vector.</summary>
        public Vector3(float _x, float _y, float _z) { x = _x; y = _y; z = _z; }

        /// <summary>(0,0,0).</summary>
        public static Vector3 zero => new Vector3(0, 0, 0);
        /// <summary>(1,1,1).</summary>
        public static Vector3 one => new Vector3(1, 1, 1);
        /// <summary>(0,1,0).</summary>
        public static Vector3 up => new Vector3(0, 1, 0);
        /// <summary>(1,0,0).</summary>
        public static Vector3 right => new Vector3(1, 0, 0);

        /// <summary>Length.</summary>
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        /// <summary>Approximate equality, as Unity compares vectors.</summary>
        public static bool operator ==(Vector3 _a, Vector3 _b) => new Vector3(_a.x - _b.x, _a.y - _b.y, _a.z - _b.z).magnitude < 1e-5f;
        /// <summary>Approximate inequality.</summary>
        public static bool operator !=(Vector3 _a, Vector3 _b) => !(_a == _b);
        /// <summary>Equality.</summary>
        public override bool Equals(object _o) => _o is Vector3 v && v == this;
        /// <summary>Hash.</summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        /// <summary>Text form.</summary>
        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    /// <summary>A rotation.</summary>
    [Serializable]
    public struct Quaternion
    {
        /// <summary>Components.</summary>
        public float x, y, z, w;

        /// <summary>Makes a quaternion.</summary>
        public Quaternion(float _x, float _y, float _z, float _w) { x = _x; y = _y; z = _z; w = _w; }

        /// <summary>No rotation.</summary>
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>Rotation of angle degrees about an axis.</summary>
        public static Quaternion AngleAxis(float _angle, Vector3 _axis)
        {
            float m = _axis.magnitude;
            double h = _angle * Mathf.Deg2Rad / 2;
            float s = m < 1e-6f ? 0 : (float)Math.Sin(h) / m;
            return m < 1e-6f ? identity : new Quaternion(_axis.x * s, _axis.y * s, _axis.z * s, (float)Math.Cos(h));
        }

        /// <summary>Rotation from Euler angles in degrees (z, then x, then y, as Unity applies them).</summary>
        public static Quaternion Euler(float _x, float _y, float _z) =>
            AngleAxis(_y, Vector3.up) * AngleAxis(_x, Vector3.right) * AngleAxis(_z, new Vector3(0, 0, 1));

        /// <summary>Rotation from Euler angles.</summary>
        public static Quaternion Euler(Vector3 _e) => Euler(_e.x, _e.y, _e.z);

        /// <summary>The opposite rotation.</summary>
        public static Quaternion Inverse(Quaternion _q)
        {
            float n = _q.x * _q.x + _q.y * _q.y + _q.z * _q.z + _q.w * _q.w;
            return n < 1e-12f ? identity : new Quaternion(-_q.x / n, -_q.y / n, -_q.z / n, _q.w / n);
        }

        /// <summary>Composition.</summary>
        public static Quaternion operator *(Quaternion _a, Quaternion _b) => new Quaternion(
            _a.w * _b.x + _a.x * _b.w + _a.y * _b.z - _a.z * _b.y,
            _a.w * _b.y + _a.y * _b.w + _a.z * _b.x - _a.x * _b.z,
            _a.w * _b.z + _a.z * _b.w + _a.x * _b.y - _a.y * _b.x,
            _a.w * _b.w - _a.x * _b.x - _a.y * _b.y - _a.z * _b.z);

        /// <summary>Euler angles in degrees, each in [0, 360); a zero quaternion gives zeros.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                double n = Math.Sqrt(x * x + y * y + z * z + w * w);
                if (n < 1e-6)
                {
                    return Vector3.zero;
                }
                double qx = x / n, qy = y / n, qz = z / n, qw = w / n;
                return new Vector3(Deg(Math.Asin(Math.Clamp(2 * (qw * qx - qy * qz), -1, 1))),
                    Deg(Math.Atan2(2 * (qw * qy + qx * qz), 1 - 2 * (qx * qx + qy * qy))),
                    Deg(Math.Atan2(2 * (qw * qz + qx * qy), 1 - 2 * (qx * qx + qz * qz))));
            }
        }

        static float Deg(double _rad) => (float)((_rad * Mathf.Rad2Deg % 360 + 360) % 360);
    }

    /// <summary>An RGBA colour.</summary>
    [Serializable]
    public struct Color
    {
        /// <summary>Channels in 0..1.</summary>
        public float r, g, b, a;

        /// <summary>Makes a colour.</summary>
        public Color(float _r, float _g, float _b, float _a = 1f) { r = _r; g = _g; b = _b; a = _a; }

        /// <summary>Opaque white.</summary>
        public static Color white => new Color(1, 1, 1, 1);

        /// <summary>The colour converted from gamma to linear space.</summary>
        public Color linear => new Color(Lin(r), Lin(g), Lin(b), a);

        static float Lin(float _c) => _c <= 0.04045f ? _c / 12.92f : (float)Math.Pow((_c + 0.055f) / 1.055f, 2.4f);
    }

    /// <summary>A rectangle.</summary>
    [Serializable]
    public struct Rect
    {
        /// <summary>Position and size.</summary>
        public float x, y, width, height;

        /// <summary>Makes a rectangle.</summary>
        public Rect(float _x, float _y, float _w, float _h) { x = _x; y = _y; width = _w; height = _h; }

        /// <summary>(width, height).</summary>
        public Vector2 size => new Vector2(width, height);
    }

    /// <summary>Maths helpers.</summary>
    public static class Mathf
    {
        /// <summary>Degrees to radians.</summary>
        public const float Deg2Rad = (float)(Math.PI / 180);
        /// <summary>Radians to degrees.</summary>
        public const float Rad2Deg = (float)(180 / Math.PI);

        /// <summary>Clamps a float.</summary>
        public static float Clamp(float _v, float _min, float _max) => _v < _min ? _min : _v > _max ? _max : _v;
        /// <summary>Clamps an int.</summary>
        public static int Clamp(int _v, int _min, int _max) => _v < _min ? _min : _v > _max ? _max : _v;
    }

    /// <summary>Random numbers (the app only names the class in a using alias).</summary>
    public static class Random { }
}
