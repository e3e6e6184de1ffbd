/*
 * WebP and AVIF output for the batch tools, which System.Drawing cannot encode. The picture goes to
 * Magick.NET losslessly as PNG and is written back in the chosen format at the chosen quality.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using ImageMagick;

namespace BriveNix
{
    internal static class ExtendedImageCodecs
    {
        [DllImport("libdl.so.2")] static extern IntPtr dlopen(string file, int mode);

        /// <summary>
        /// Under Mono the native ImageMagick library carries its own GLib and cairo, which clash with
        /// the system's copies that GDI+ uses; loaded first, bound to itself (RTLD_NOW | RTLD_DEEPBIND),
        /// each side keeps its own. Windows loads it as it is.
        /// </summary>
        public static void Load()
        {
            if (Type.GetType("Mono.Runtime") == null || Environment.OSVersion.Platform != PlatformID.Unix) return;
            string arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            dlopen(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libMagick.Native-Q8-" + arch + ".dll.so"), 2 | 8);
        }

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
