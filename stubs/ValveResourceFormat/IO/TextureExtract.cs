// Stand-in for ValveResourceFormat.IO.TextureExtract: only ToPngImage, which the extractor calls (PNG encoding by SkiaSharp).
using SkiaSharp;

namespace ValveResourceFormat.IO
{
    public static class TextureExtract
    {
        /// <summary>The bitmap encoded as PNG bytes.</summary>
        public static byte[] ToPngImage(SKBitmap bitmap)
        {
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
    }
}
