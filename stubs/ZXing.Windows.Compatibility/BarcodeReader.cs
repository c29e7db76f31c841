// Stand-in for ZXing.Windows.Compatibility (not served here): ZXing.Net's reader for
// System.Drawing bitmaps. The bitmap's pixels are copied as 32-bit BGRA and handed to ZXing.Net,
// which does the decoding.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ZXing;

namespace ZXing.Windows.Compatibility
{
    public class BarcodeReader : BarcodeReader<Bitmap>
    {
        public BarcodeReader() : base(ToLuminance) { }

        private static LuminanceSource ToLuminance(Bitmap bitmap)
        {
            var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var pixels = new byte[bitmap.Width * bitmap.Height * 4];
                for (int y = 0; y < bitmap.Height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * bitmap.Width * 4, bitmap.Width * 4);
                return new RGBLuminanceSource(pixels, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
            }
            finally { bitmap.UnlockBits(data); }
        }
    }
}
