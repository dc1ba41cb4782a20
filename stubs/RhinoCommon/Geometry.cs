// Stand-in for Rhino's RhinoCommon (Rhino.Geometry points, vectors, planes, transforms): only the members LMCface calls, with Rhino's meaning.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public double DistanceTo(Point3d other) => (this - other).Length;

        public void Transform(Transform xform)
        {
            double w = xform[3, 0] * X + xform[3, 1] * Y + xform[3, 2] * Z + xform[3, 3];
            this = new Point3d(
                (xform[0, 0] * X + xform[0, 1] * Y + xform[0, 2] * Z + xform[0, 3]) / w,
                (xform[1, 0] * X + xform[1, 1] * Y + xform[1, 2] * Z + xform[1, 3]) / w,
                (xform[2, 0] * X + xform[2, 1] * Y + xform[2, 2] * Z + xform[2, 3]) / w);
        }

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Point3d operator *(Point3d p, double t) => new Point3d(p.X * t, p.Y * t, p.Z * t);
        public static Point3d operator /(Point3d p, double t) => new Point3d(p.X / t, p.Y / t, p.Z / t);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
        public override bool Equals(object obj) => obj is Point3d p && p == this;
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public bool Unitize()
        {
            double length = Length;
            if (length <= 0 || double.IsNaN(length) || double.IsInfinity(length)) return false;
            X /= length; Y /= length; Z /= length;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator *(double t, Vector3d v) => v * t;
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);
        public override bool Equals(object obj) => obj is Vector3d v && v == this;
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
    }

    public struct Point3f
    {
        public float X, Y, Z;
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Vector3f
    {
        public float X, Y, Z;
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;

        public BoundingBox(IEnumerable<Point3d> points)
        {
            Min = new Point3d(double.MaxValue, double.MaxValue, double.MaxValue);
            Max = new Point3d(double.MinValue, double.MinValue, double.MinValue);
            foreach (var p in points)
            {
                Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
                Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
            }
        }

        public Point3d Center => (Min + Max) / 2;
        public Vector3d Diagonal => Max - Min;
    }

    public struct Ray3d
    {
        public Point3d Position;
        public Vector3d Direction;
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        public Point3d PointAt(double t) => Position + Direction * t;
    }

    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;

        // Rhino's Plane(origin, xDirection, yDirection): X unitized, Y made orthogonal to X in the XY plane they span.
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XAxis = xDirection; XAxis.Unitize();
            ZAxis = Vector3d.CrossProduct(xDirection, yDirection); ZAxis.Unitize();
            YAxis = Vector3d.CrossProduct(ZAxis, XAxis); YAxis.Unitize();
        }
    }

    public struct Transform
    {
        /// <summary>
        /// The matrix lives in an array, so copies of a Transform share it and a change through one
        /// shows in all, whereas Rhino's Transform holds its sixteen values by value. A default
        /// Transform has no array, so indexing it throws, whereas Rhino's is all zeros.
        /// </summary>
        private double[,] _m;

        public double this[int row, int column]
        {
            get => _m[row, column];
            set => _m[row, column] = value;
        }

        public static Transform Identity
        {
            get
            {
                var t = new Transform { _m = new double[4, 4] };
                for (int i = 0; i < 4; i++) t._m[i, i] = 1;
                return t;
            }
        }

        public bool IsIdentity
        {
            get
            {
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 4; c++)
                        if (this[r, c] != (r == c ? 1 : 0)) return false;
                return true;
            }
        }

        // a * b applies b first, then a.
        public static Transform operator *(Transform a, Transform b)
        {
            var t = Identity;
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++) sum += a[r, k] * b[k, c];
                    t[r, c] = sum;
                }
            return t;
        }

        private static Transform FromAxes(Vector3d x, Vector3d y, Vector3d z, Point3d origin)
        {
            var t = Identity;
            Vector3d[] axes = { x, y, z };
            for (int c = 0; c < 3; c++)
            {
                t[0, c] = axes[c].X; t[1, c] = axes[c].Y; t[2, c] = axes[c].Z;
            }
            t[0, 3] = origin.X; t[1, 3] = origin.Y; t[2, 3] = origin.Z;
            return t;
        }

        // Maps plane0's origin and axes onto plane1's.
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            var toWorld = FromAxes(plane0.XAxis, plane0.YAxis, plane0.ZAxis, plane0.Origin);
            var fromWorld = Identity;
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    fromWorld[r, c] = toWorld[c, r];
            for (int r = 0; r < 3; r++)
                fromWorld[r, 3] = -(fromWorld[r, 0] * plane0.Origin.X + fromWorld[r, 1] * plane0.Origin.Y + fromWorld[r, 2] * plane0.Origin.Z);
            return FromAxes(plane1.XAxis, plane1.YAxis, plane1.ZAxis, plane1.Origin) * fromWorld;
        }

        // Right-handed rotation by angleRadians about the axis through center.
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            Vector3d u = rotationAxis; u.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians);
            Vector3d Rotate(Vector3d v) => v * c + Vector3d.CrossProduct(u, v) * s + u * ((u * v) * (1 - c));
            Point3d moved = rotationCenter - Rotate(rotationCenter - Point3d.Origin);
            return FromAxes(Rotate(Vector3d.XAxis), Rotate(Vector3d.YAxis), Rotate(Vector3d.ZAxis), moved);
        }
    }
}
