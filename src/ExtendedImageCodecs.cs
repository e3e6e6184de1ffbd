/*
 * WebP and AVIF output for the batch tools, which System.Drawing cannot encode. The picture goes to
 * Magick.NET losslessly as PNG and is written back in the chosen format at the chosen quality.
 */
using System.Drawing;
using System.IO;
using System.Threading;
using ImageMagick;

namespace BriveNix
{
    internal static class ExtendedImageCodecs
    {
        public static void Write(Bitmap bitmap, Stream stream, ImageOutput format, int quality, CancellationToken token)
        {
            using (var png = new MemoryStream())
            {
                LosslessPng.Write(bitmap, png, token);
                token.ThrowIfCancellationRequested();
                using (var image = new MagickImage(png.ToArray()))
                {
                    image.Quality = (uint)quality;
                    image.Write(stream, format == ImageOutput.Avif ? MagickFormat.Avif : MagickFormat.WebP);
                }
            }
        }
    }
}
