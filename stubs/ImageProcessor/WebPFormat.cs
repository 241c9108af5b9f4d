// Stand-in for the ImageProcessor WebP plug-in (ImageProcessor and ImageProcessor.Plugins.WebP),
// which the package registry does not serve. It holds only what the program names, and hands the
// decoding on to SkiaSharp.
using System.Drawing;
using System.IO;
using SkiaSharp;

namespace ImageProcessor.Imaging.Formats
{
}

namespace ImageProcessor.Plugins.WebP.Imaging.Formats
{
    public class WebPFormat
    {
        /// <summary>
        /// Decodes the stream and returns a System.Drawing.Bitmap with the same pixels.
        /// </summary>
        public Image Load(Stream stream)
        {
            using (var decoded = SKBitmap.Decode(stream))
            using (var png = new MemoryStream())
            {
                decoded.Encode(png, SKEncodedImageFormat.Png, 100);
                png.Position = 0;
                return new Bitmap(new Bitmap(png));
            }
        }
    }
}
