// Replaces DlibDotNet.Extensions (not served here): Bitmap to a dlib image.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DlibDotNet.Extensions
{
    public static class BitmapExtensions
    {
        public static Array2D<T> ToArray2D<T>(this Bitmap bitmap) where T : struct
        {
            int width = bitmap.Width, height = bitmap.Height;
            var argb = new int[width * height];
            BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, argb, y * width, width);
            }
            finally { bitmap.UnlockBits(data); }

            var rgb = new byte[3 * width * height];
            for (int i = 0; i < argb.Length; i++)
            {
                rgb[3 * i] = (byte)(argb[i] >> 16);
                rgb[3 * i + 1] = (byte)(argb[i] >> 8);
                rgb[3 * i + 2] = (byte)argb[i];
            }
            return new Array2D<T>(rgb, width, height);
        }
    }
}
