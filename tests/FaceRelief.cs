using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino.Geometry;

namespace LMCface.Tests
{
    /// <summary>
    /// A face relief built from Debian's astronaut.png (path in LMCFACE_ASTRONAUT, set by .ci/run), so that the
    /// component's own grey renders show the photo's shading: crop x 150..299, y 40..199, 1.5 mm a pixel, facing +Z,
    /// image up = +Y. Heights by weighted least squares (SOR) on the slopes that give each pixel its grey.
    /// </summary>
    static class FaceRelief
    {
        /// <summary>
        /// This gives 150 × 160 = 24000 vertices and 149 × 159 quads, spanning 223.5 by 238.5 mm.
        /// </summary>
        const int Left = 150, Top = 40, Width = 150, Height = 160;
        const double Pixel = 1.5;
        /// <summary>
        /// It is built once, on first use, because 4000 sweeps over 24000 pixels take a while.
        /// </summary>
        static readonly Lazy<double[,]> Heights = new Lazy<double[,]>(ComputeHeights);

        // Where a pixel of the photo lies on the relief.
        public static Point3d At(int x, int y) => new Point3d((x - Left) * Pixel, -(y - Top) * Pixel, Heights.Value[y - Top, x - Left]);

        public static Mesh Build()
        {
            var mesh = new Mesh();
            for (int y = Top; y < Top + Height; y++)
                for (int x = Left; x < Left + Width; x++)
                {
                    // Vertex index is (y - Top) * Width + (x - Left), which the faces below rely
                    // on.
                    Point3d p = At(x, y);
                    mesh.Vertices.Add(p.X, p.Y, p.Z);
                }
            for (int y = 0; y < Height - 1; y++)
                for (int x = 0; x < Width - 1; x++)
                    mesh.Faces.AddFace(y * Width + x, (y + 1) * Width + x, (y + 1) * Width + x + 1, y * Width + x + 1);
            return mesh;
        }

        static double[,] ComputeHeights()
        {
            string path = Environment.GetEnvironmentVariable("LMCFACE_ASTRONAUT");
            if (path == null || !File.Exists(path)) throw new FileNotFoundException("set LMCFACE_ASTRONAUT to astronaut.png (see README.md)");
            var grey = new double[Height, Width];
            using (var photo = new Bitmap(path))
                for (int y = 0; y < Height; y++)
                    for (int x = 0; x < Width; x++)
                    {
                        Color c = photo.GetPixel(Left + x, Top + y);
                        grey[y, x] = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
                    }
            var sorted = grey.Cast<double>().OrderBy(g => g).ToArray();
            // These are the 2nd and 98th percentiles, indices 479 and 23519 of 24000, so a few
            // extreme pixels clip rather than stretch the range.
            double low = sorted[(int)(0.02 * (sorted.Length - 1))], high = sorted[(int)(0.98 * (sorted.Length - 1))];

            // The renderer's grey is (n.L * 1.2 + 0.01) * 200 + 55, light 30 degrees up from the view: wanted slope along image-up.
            var slope = new double[Height, Width];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    double g = Math.Max(0, Math.Min(1, (grey[y, x] - low) / (high - low)));
                    // At full grey 255 the formula gives n.L = 0.99 / 1.2 = 0.825. The angle from
                    // the light, less its 30 degrees, is the tilt: g = 0 gives tan 60° ≈ 1.73, g =
                    // 1 gives about 0.08.
                    slope[y, x] = Math.Tan(Math.Acos(g * 0.825) - Math.PI / 6);
                }
            // The two rows' slopes are averaged and times 1.5 mm, giving the drop in height
            // between them.
            double Step(int y, int x) => (slope[y, x] + slope[y + 1, x]) / 2 * Pixel; // z(row y) - z(row y + 1)

            // The weak column tie lets each column follow its slopes. An omega between 1 and 2
            // over-relaxes and still converges.
            const double columnWeight = 0.05, omega = 1.9;
            var z = new double[Height, Width];
            for (int sweep = 0; sweep < 4000; sweep++)
                for (int y = 0; y < Height; y++)
                    for (int x = 0; x < Width; x++)
                    {
                        double sum = 0, weight = 0;
                        // From the row above, z(y) = z(y - 1) - Step(y - 1).
                        if (y > 0) { sum += z[y - 1, x] - Step(y - 1, x); weight += 1; }
                        // From the row below, z(y) = z(y + 1) + Step(y).
                        if (y < Height - 1) { sum += z[y + 1, x] + Step(y, x); weight += 1; }
                        if (x > 0) { sum += columnWeight * z[y, x - 1]; weight += columnWeight; }
                        if (x < Width - 1) { sum += columnWeight * z[y, x + 1]; weight += columnWeight; }
                        // Updating in place lets later pixels in the same sweep use the new
                        // values.
                        z[y, x] += omega * (sum / weight - z[y, x]);
                    }
            return z;
        }
    }
}
