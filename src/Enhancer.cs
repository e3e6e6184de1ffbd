/*
 * Enlarges a bitmap by a capped factor, optionally softens it, and wraps the result as a Raster.
 * Softening works on a premultiplied copy. It applies a separable 1-2-1 blur whose taps sit a
 * scale-dependent step apart, then blends the blur back in by a percentage. A final resample
 * returns straight ARGB. Cancellation is checked between stages and once per row.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

namespace BriveNix {
    internal static class Enhancer {
        /// <summary>
        /// Upper limits on the enlarged image's total pixel count and on its longer side.
        /// </summary>
        private const int MaxPixels = 5000000, MaxSide = 16000;

        public static Raster Prepare(Bitmap snapshot, Size original, int factor, int softness, CancellationToken token) {
        // Example: a 1000×800 snapshot with factor 4 is limited by sqrt(5,000,000 / 800,000) =
        // 2.5, giving 2500×2000. The Max with 1 means an image already past the limits is never
        // shrunk.
        var scale = Math.Min(factor, Math.Sqrt(MaxPixels / ((double)snapshot.Width * snapshot.Height)));
        scale = Math.Max(1, Math.Min(scale, MaxSide / (double)Math.Max(snapshot.Width, snapshot.Height)));
        var size = new Size((int)Math.Floor(snapshot.Width * scale), (int)Math.Floor(snapshot.Height * scale));
        token.ThrowIfCancellationRequested();
        Bitmap enlarged;
        if (softness == 0) {
            enlarged = Raster.Resample(snapshot, size, PixelFormat.Format32bppArgb);
        } else {
            using (var premultiplied = Raster.Resample(snapshot, size, PixelFormat.Format32bppPArgb)) {
                // The blur reach grows with the enlargement: scale 2.5 gives 1, and scale 6 gives
                // 2.
                int step = Math.Max(1, (int)Math.Round(scale * 0.35));
                Soften(premultiplied, step, softness, token);
                enlarged = Raster.Resample(premultiplied, size, PixelFormat.Format32bppArgb);
            }
        }
        // If cancellation hits here or the Raster constructor throws, the enlarged bitmap is
        // released before rethrowing.
        try { token.ThrowIfCancellationRequested(); return new Raster(enlarged, original); }
        catch { enlarged.Dispose(); throw; }
    }

    private static unsafe void Soften(Bitmap bitmap, int step, int strength, CancellationToken token) {
        int width = bitmap.Width, height = bitmap.Height, stride = 4 * width;
        // Holds the horizontal pass, with rows packed at 4 bytes per pixel regardless of the
        // bitmap's own stride.
        var horizontal = new byte[stride * height];
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
        try {
            fixed (byte* blurred = horizontal) {
                for (int y = 0; y < height; y++) {
                    token.ThrowIfCancellationRequested();
                    byte* row = (byte*)data.Scan0 + (long)y * data.Stride;
                    byte* destination = blurred + (long)y * stride;
                    for (int x = 0; x < width; x++) {
                        // Neighbour positions clamp to the edge pixel, so borders repeat instead
                        // of reading outside the row.
                        byte* left = row + 4 * Math.Max(0, x - step);
                        byte* center = row + 4 * x;
                        byte* right = row + 4 * Math.Min(width - 1, x + step);
                        for (int channel = 0; channel < 4; channel++)
                            destination[4 * x + channel] = (byte)((left[channel] + 2 * center[channel] + right[channel] + 2) >> 2);
                    }
                }
                for (int y = 0; y < height; y++) {
                    token.ThrowIfCancellationRequested();
                    byte* row = (byte*)data.Scan0 + (long)y * data.Stride;
                    byte* up = blurred + (long)stride * Math.Max(0, y - step);
                    byte* center = blurred + (long)stride * y;
                    byte* down = blurred + (long)stride * Math.Min(height - 1, y + step);
                    for (int channel = 0; channel < stride; channel++) {
                        int average = up[channel] + 2 * center[channel] + down[channel] + 2 >> 2;
                        // Strength works as a percentage mix. With 40, an original of 100 and a
                        // blurred 200 give (6000 + 8000 + 50) / 100 = 140.
                        row[channel] = (byte)(((100 - strength) * row[channel] + strength * average + 50) / 100);
                    }
                }
            }
        } finally { bitmap.UnlockBits(data); }
    }
}
}
