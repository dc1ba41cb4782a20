// Replaces DlibDotNet (not served here): the members LMCface calls, handing the work to Debian's dlib through
// libDlibDotNetNative.so, which the build compiles from shim.cpp.
using System;
using System.Runtime.InteropServices;

namespace DlibDotNet
{
    internal static class Native
    {
        private const string Library = "DlibDotNetNative";

        [DllImport(Library)] internal static extern IntPtr array2d_rgb_new(byte[] rgb, long width, long height);
        [DllImport(Library)] internal static extern void array2d_rgb_delete(IntPtr image);
        [DllImport(Library)] internal static extern IntPtr frontal_face_detector_new();
        [DllImport(Library)] internal static extern void frontal_face_detector_delete(IntPtr detector);
        [DllImport(Library)] internal static extern int frontal_face_detector_operator(IntPtr detector, IntPtr image, long[] ltrb, int max);
        [DllImport(Library)] internal static extern IntPtr shape_predictor_deserialize(string path);
        [DllImport(Library)] internal static extern void shape_predictor_delete(IntPtr predictor);
        [DllImport(Library)] internal static extern int shape_predictor_detect(IntPtr predictor, IntPtr image, long left, long top, long right, long bottom, long[] xy, int max);
    }

    public abstract class DlibObject : IDisposable
    {
        protected DlibObject(IntPtr ptr) { NativePtr = ptr; }
        internal IntPtr NativePtr { get; private set; }
        protected abstract void DisposeUnmanaged();

        public void Dispose()
        {
            if (NativePtr != IntPtr.Zero) DisposeUnmanaged();
            NativePtr = IntPtr.Zero;
        }
    }

    public struct RgbPixel { }

    public struct Point
    {
        public Point(int x, int y) { X = x; Y = y; }
        public int X { get; }
        public int Y { get; }
    }

    public struct Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }

    /// <summary>An image in dlib's memory; only RGB pixels are supported.</summary>
    public class Array2D<T> : DlibObject where T : struct
    {
        internal Array2D(byte[] rgb, int width, int height) : base(Native.array2d_rgb_new(rgb, width, height)) { }
        protected override void DisposeUnmanaged() => Native.array2d_rgb_delete(NativePtr);
    }

    public static class Dlib
    {
        public static FrontalFaceDetector GetFrontalFaceDetector() => new FrontalFaceDetector();
    }

    public class FrontalFaceDetector : DlibObject
    {
        /// <summary>
        /// Detections past the 256th are dropped here, whereas dlib's detector returns every face
        /// it finds.
        /// </summary>
        private const int MaxFaces = 256;
        internal FrontalFaceDetector() : base(Native.frontal_face_detector_new()) { }
        protected override void DisposeUnmanaged() => Native.frontal_face_detector_delete(NativePtr);

        /// <summary>dlib's HOG face detector over the image: the faces it finds.</summary>
        public Rectangle[] Operator(Array2D<RgbPixel> image)
        {
            var ltrb = new long[4 * MaxFaces];
            int count = Math.Min(MaxFaces, Native.frontal_face_detector_operator(NativePtr, image.NativePtr, ltrb, MaxFaces));
            var faces = new Rectangle[count];
            for (int i = 0; i < count; i++)
                faces[i] = new Rectangle((int)ltrb[4 * i], (int)ltrb[4 * i + 1], (int)ltrb[4 * i + 2], (int)ltrb[4 * i + 3]);
            return faces;
        }
    }

    public class ShapePredictor : DlibObject
    {
        /// <summary>
        /// At most 512 parts are kept here, whereas DlibDotNet returns every part the predictor
        /// gives.
        /// </summary>
        private const int MaxParts = 512;
        private ShapePredictor(IntPtr ptr) : base(ptr) { }
        protected override void DisposeUnmanaged() => Native.shape_predictor_delete(NativePtr);

        public static ShapePredictor Deserialize(string path)
        {
            IntPtr ptr = Native.shape_predictor_deserialize(path);
            if (ptr == IntPtr.Zero) throw new ArgumentException($"{path} is not a shape predictor file");
            return new ShapePredictor(ptr);
        }

        /// <summary>The shape dlib's predictor finds inside the face rectangle.</summary>
        public FullObjectDetection Detect(Array2D<RgbPixel> image, Rectangle rect)
        {
            var xy = new long[2 * MaxParts];
            int count = Math.Min(MaxParts, Native.shape_predictor_detect(NativePtr, image.NativePtr, rect.Left, rect.Top, rect.Right, rect.Bottom, xy, MaxParts));
            var parts = new Point[count];
            for (int i = 0; i < count; i++) parts[i] = new Point((int)xy[2 * i], (int)xy[2 * i + 1]);
            return new FullObjectDetection(parts);
        }
    }

    public class FullObjectDetection : IDisposable
    {
        private readonly Point[] _parts;
        internal FullObjectDetection(Point[] parts) { _parts = parts; }
        public uint Parts => (uint)_parts.Length;
        public Point GetPart(uint index) => _parts[index];
        /// <summary>
        /// Dispose does nothing in this stub, where the parts are a managed array; DlibDotNet's
        /// FullObjectDetection frees a native object.
        /// </summary>
        public void Dispose() { }
    }
}
