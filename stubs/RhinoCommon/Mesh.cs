// Stand-in for Rhino's RhinoCommon (Rhino.Geometry.Mesh and its lists, MeshRay): only the members LMCface calls, with Rhino's meaning.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public struct MeshFace
    {
        public int A, B, C, D;
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsQuad => C != D;
        public int this[int corner] => corner == 0 ? A : corner == 1 ? B : corner == 2 ? C : D;
    }

    public class MeshPoint
    {
        public int FaceIndex;
        public double[] T = new double[4];
    }

    public class Mesh
    {
        public Mesh()
        {
            Normals = new MeshVertexNormalList(this);
            FaceNormals = new MeshFaceNormalList(this);
        }

        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        public MeshVertexNormalList Normals { get; }
        public MeshFaceNormalList FaceNormals { get; }

        public bool IsValid =>
            Vertices.Count > 0 && Faces.Count > 0 &&
            (Normals.Count == 0 || Normals.Count == Vertices.Count) &&
            Faces.All(f => new[] { f.A, f.B, f.C, f.D }.All(i => i >= 0 && i < Vertices.Count));

        public Mesh DuplicateMesh()
        {
            var copy = new Mesh();
            copy.Vertices.AddRange(Vertices);
            copy.Faces.AddRange(Faces);
            copy.Normals.AddRange(Normals);
            copy.FaceNormals.AddRange(FaceNormals);
            return copy;
        }

        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices.Select(v => (Point3d)v));

        public bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                Point3d p = Vertices[i];
                p.Transform(xform);
                Vertices[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
            }
            TransformDirections(Normals, xform);
            TransformDirections(FaceNormals, xform);
            _triangles = null;
            return true;
        }

        private static void TransformDirections(List<Vector3f> directions, Transform xform)
        {
            for (int i = 0; i < directions.Count; i++)
            {
                Vector3d d = directions[i];
                var t = new Vector3d(xform[0, 0] * d.X + xform[0, 1] * d.Y + xform[0, 2] * d.Z,
                                     xform[1, 0] * d.X + xform[1, 1] * d.Y + xform[1, 2] * d.Z,
                                     xform[2, 0] * d.X + xform[2, 1] * d.Y + xform[2, 2] * d.Z);
                t.Unitize();
                directions[i] = new Vector3f((float)t.X, (float)t.Y, (float)t.Z);
            }
        }

        // Quads are split into the triangles A-B-C and A-C-D.
        internal static readonly int[][] TriangleCorners = { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } };
        private double[] _triangles;
        private int[] _triangleSources;
        private (int, int) _trianglesFor;

        /// <summary>Corner coordinates, 9 a triangle, kept until Transform, Reduce or a change in counts.
        /// sources holds face index * 2 + which half of the face.</summary>
        internal double[] Triangles(out int[] sources)
        {
            // The cache is rebuilt only when it was cleared or a count changed, so a vertex moved
            // in place through the Vertices indexer keeps its old position for ClosestMeshPoint
            // and MeshRay; Rhino's queries always use the current vertices.
            if (_triangles == null || _trianglesFor != (Vertices.Count, Faces.Count))
            {
                var coordinates = new List<double>();
                var from = new List<int>();
                for (int f = 0; f < Faces.Count; f++)
                    for (int half = 0; half < (Faces[f].IsQuad ? 2 : 1); half++)
                    {
                        foreach (int corner in TriangleCorners[half])
                        {
                            Point3f v = Vertices[Faces[f][corner]];
                            coordinates.AddRange(new double[] { v.X, v.Y, v.Z });
                        }
                        from.Add(f * 2 + half);
                    }
                _triangles = coordinates.ToArray();
                _triangleSources = from.ToArray();
                _trianglesFor = (Vertices.Count, Faces.Count);
            }
            sources = _triangleSources;
            return _triangles;
        }

        /// <summary>Closest point on the mesh; maximumDistance 0 means no limit. Null when none is found.</summary>
        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            MeshPoint best = null;
            double bestSquared = maximumDistance > 0 ? maximumDistance * maximumDistance : double.MaxValue;
            double[] t = Triangles(out int[] sources);
            for (int i = 0; i < t.Length; i += 9)
            {
                double gx = Gap(testPoint.X, t[i], t[i + 3], t[i + 6]), gy = Gap(testPoint.Y, t[i + 1], t[i + 4], t[i + 7]), gz = Gap(testPoint.Z, t[i + 2], t[i + 5], t[i + 8]);
                if (gx * gx + gy * gy + gz * gz >= bestSquared) continue;

                Point3d a = new Point3d(t[i], t[i + 1], t[i + 2]), b = new Point3d(t[i + 3], t[i + 4], t[i + 5]), c = new Point3d(t[i + 6], t[i + 7], t[i + 8]);
                double[] w = ClosestOnTriangle(testPoint, a, b, c);
                Point3d q = a * w[0] + b * w[1] + c * w[2];
                double squared = (q - testPoint) * (q - testPoint);
                if (squared >= bestSquared) continue;
                bestSquared = squared;
                int source = sources[i / 9];
                best = new MeshPoint { FaceIndex = source / 2 };
                for (int k = 0; k < 3; k++) best.T[TriangleCorners[source % 2][k]] = w[k];
            }
            return best;
        }

        private static double Gap(double p, double a, double b, double c) =>
            Math.Max(0, Math.Max(Math.Min(a, Math.Min(b, c)) - p, p - Math.Max(a, Math.Max(b, c))));

        // Barycentric weights of the point of triangle abc closest to p (Voronoi regions of the corners and edges).
        private static double[] ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a, bp = p - b, cp = p - c;
            double d1 = ab * ap, d2 = ac * ap, d3 = ab * bp, d4 = ac * bp, d5 = ab * cp, d6 = ac * cp;
            if (d1 <= 0 && d2 <= 0) return new[] { 1.0, 0, 0 };
            if (d3 >= 0 && d4 <= d3) return new[] { 0, 1.0, 0 };
            if (d6 >= 0 && d5 <= d6) return new[] { 0, 0, 1.0 };
            double vc = d1 * d4 - d3 * d2, vb = d5 * d2 - d1 * d6, va = d3 * d6 - d5 * d4;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { double v = d1 / (d1 - d3); return new[] { 1 - v, v, 0 }; }
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { double w = d2 / (d2 - d6); return new[] { 1 - w, 0, w }; }
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { double w = (d4 - d3) / ((d4 - d3) + (d5 - d6)); return new[] { 0, 1 - w, w }; }
            double sum = va + vb + vc;
            return new[] { va / sum, vb / sum, vc / sum };
        }

        /// <summary>Vertex normals interpolated at the mesh point.</summary>
        public Vector3d NormalAt(MeshPoint meshPoint)
        {
            MeshFace face = Faces[meshPoint.FaceIndex];
            var n = new Vector3d(0, 0, 0);
            for (int i = 0; i < 4; i++) n += (Vector3d)Normals[face[i]] * meshPoint.T[i];
            n.Unitize();
            return n;
        }

        /// <summary>
        /// Decimates by vertex clustering: the finest grid whose clustered mesh has at most desiredPolygonCount
        /// triangles. With allowDistortion a cluster sits at its vertices' mean, else at its first vertex.
        /// accuracy and normalizeSize change nothing here. False when the mesh already has few enough faces.
        /// </summary>
        public bool Reduce(int desiredPolygonCount, bool allowDistortion, int accuracy, bool normalizeSize)
        {
            if (Faces.Count <= desiredPolygonCount) return false;
            BoundingBox box = GetBoundingBox(true);
            double fine = 0, coarse = box.Diagonal.Length;
            Mesh best = null;
            for (int step = 0; step < 24; step++)
            {
                double cell = (fine + coarse) / 2;
                Mesh clustered = Cluster(cell, box.Min, allowDistortion);
                if (clustered.Faces.Count <= desiredPolygonCount) { best = clustered; coarse = cell; }
                else fine = cell;
            }
            if (best == null) return false;
            Vertices.Clear(); Vertices.AddRange(best.Vertices);
            Faces.Clear(); Faces.AddRange(best.Faces);
            Normals.Clear(); FaceNormals.Clear();
            _triangles = null;
            return true;
        }

        private Mesh Cluster(double cell, Point3d origin, bool average)
        {
            var result = new Mesh();
            var clusterOf = new int[Vertices.Count];
            var cells = new Dictionary<(long, long, long), int>();
            var sums = new List<Vector3d>();
            var counts = new List<int>();
            for (int i = 0; i < Vertices.Count; i++)
            {
                Vector3d offset = (Point3d)Vertices[i] - origin;
                var key = ((long)(offset.X / cell), (long)(offset.Y / cell), (long)(offset.Z / cell));
                if (!cells.TryGetValue(key, out int index))
                {
                    cells[key] = index = sums.Count;
                    sums.Add(new Vector3d(0, 0, 0));
                    counts.Add(0);
                }
                clusterOf[i] = index;
                if (average || counts[index] == 0) { sums[index] += offset; counts[index]++; }
            }
            for (int i = 0; i < sums.Count; i++)
            {
                Point3d p = origin + sums[i] * (1.0 / counts[i]);
                result.Vertices.Add(p.X, p.Y, p.Z);
            }
            var seen = new HashSet<(int, int, int)>();
            foreach (MeshFace face in Faces)
                for (int half = 0; half < (face.IsQuad ? 2 : 1); half++)
                {
                    int[] v = TriangleCorners[half].Select(i => clusterOf[face[i]]).ToArray();
                    if (v[0] == v[1] || v[1] == v[2] || v[0] == v[2]) continue;
                    int[] sorted = v.OrderBy(i => i).ToArray();
                    if (seen.Add((sorted[0], sorted[1], sorted[2]))) result.Faces.AddFace(v[0], v[1], v[2]);
                }
            return result;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList : List<Point3f>
    {
        public int Add(double x, double y, double z)
        {
            Add(new Point3f((float)x, (float)y, (float)z));
            return Count - 1;
        }
    }

    public class MeshFaceList : List<MeshFace>
    {
        public int AddFace(int a, int b, int c) => AddFace(a, b, c, c);

        public int AddFace(int a, int b, int c, int d)
        {
            Add(new MeshFace(a, b, c, d));
            return Count - 1;
        }
    }

    public class MeshVertexNormalList : List<Vector3f>
    {
        private readonly Mesh _mesh;
        internal MeshVertexNormalList(Mesh mesh) { _mesh = mesh; }

        /// <summary>Each vertex normal is the unit sum of its faces' area-weighted normals.</summary>
        public bool ComputeNormals()
        {
            var sums = new Vector3d[_mesh.Vertices.Count];
            foreach (MeshFace face in _mesh.Faces)
            {
                Vector3d n = MeshFaceNormalList.AreaNormal(_mesh, face);
                for (int i = 0; i < (face.IsQuad ? 4 : 3); i++) sums[face[i]] += n;
            }
            Clear();
            foreach (Vector3d s in sums)
            {
                Vector3d n = s;
                n.Unitize();
                Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
            }
            return true;
        }
    }

    public class MeshFaceNormalList : List<Vector3f>
    {
        private readonly Mesh _mesh;
        internal MeshFaceNormalList(Mesh mesh) { _mesh = mesh; }

        // Twice the face's area along its normal (the cross product of the diagonals for a quad).
        internal static Vector3d AreaNormal(Mesh mesh, MeshFace face) => face.IsQuad
            ? Vector3d.CrossProduct((Point3d)mesh.Vertices[face.C] - mesh.Vertices[face.A], (Point3d)mesh.Vertices[face.D] - mesh.Vertices[face.B])
            : Vector3d.CrossProduct((Point3d)mesh.Vertices[face.B] - mesh.Vertices[face.A], (Point3d)mesh.Vertices[face.C] - mesh.Vertices[face.A]);

        public bool ComputeFaceNormals()
        {
            Clear();
            foreach (MeshFace face in _mesh.Faces)
            {
                Vector3d n = AreaNormal(_mesh, face);
                n.Unitize();
                Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
            }
            return true;
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>Ray parameter of the first hit on the mesh (either side of a face); negative when there is none.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            double first = -1;
            double[] t = mesh.Triangles(out _);
            Point3d o = ray.Position;
            Vector3d d = ray.Direction;
            for (int i = 0; i < t.Length; i += 9)
            {
                var e1 = new Vector3d(t[i + 3] - t[i], t[i + 4] - t[i + 1], t[i + 5] - t[i + 2]);
                var e2 = new Vector3d(t[i + 6] - t[i], t[i + 7] - t[i + 1], t[i + 8] - t[i + 2]);
                Vector3d pv = Vector3d.CrossProduct(d, e2);
                double det = e1 * pv;
                if (Math.Abs(det) < 1e-12) continue;
                var tv = new Vector3d(o.X - t[i], o.Y - t[i + 1], o.Z - t[i + 2]);
                double u = (tv * pv) / det;
                if (u < 0 || u > 1) continue;
                Vector3d qv = Vector3d.CrossProduct(tv, e1);
                double v = (d * qv) / det;
                if (v < 0 || u + v > 1) continue;
                double hit = (e2 * qv) / det;
                if (hit >= 0 && (first < 0 || hit < first)) first = hit;
            }
            return first;
        }
    }
}
