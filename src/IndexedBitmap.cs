/*
 * Writes an opaque bitmap of at most 256 distinct colours as an uncompressed 8-bit BMP. The first
 * pass over the locked pixels builds a palette in first-seen order, together with a
 * colour-to-index map. The second pass writes rows bottom-up through that map. Every rejection
 * happens during the first pass, so a false result leaves the stream untouched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BriveNix
{
    internal static class IndexedBitmap
    {
        // Stream a paletted (<=256 colour) uncompressed BMP; false for translucent or busier bitmaps.
        public static bool TryWrite(Bitmap image, Stream stream, CancellationToken token)
        {
            var indexes = new Dictionary<int, byte>();
            var colours = new List<int>();
            var row = new int[image.Width];
            // Pixels are read as 32bpp ARGB ints whatever the source format. The finally unlocks
            // them on every exit, including false and cancellation.
            var data = image.LockBits(new Rectangle(Point.Empty, image.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (var y = 0; y < image.Height; y++)
                {
                    token.ThrowIfCancellationRequested();
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    foreach (var argb in row)
                    {
                        // Any alpha other than 255 rejects the image, because this format stores
                        // no transparency.
                        if ((uint)argb >> 24 != 255) return false;
                        if (!indexes.ContainsKey(argb))
                        {
                            if (colours.Count == 256) return false;
                            indexes.Add(argb, (byte)colours.Count);
                            colours.Add(argb);
                        }
                    }
                }
                // A 14-byte file header, a 40-byte info header and four bytes per palette entry
                // come before the raster.
                var headerSize = 14 + 40 + colours.Count * 4;
                // The + binds before the &, so the width rounds up to a multiple of four: 10
                // becomes 12.
                var rowSize = image.Width + 3 & -4;
                var rasterSize = image.Height * rowSize;
                // leaveOpen keeps the caller's stream usable after the writer is disposed.
                using (var writer = new BinaryWriter(stream, Encoding.ASCII, true))
                {
                    // 0x4D42 written little-endian yields the "BM" signature. The offset to the
                    // pixels equals the header size.
                    writer.Write((ushort)0x4D42); writer.Write(headerSize + rasterSize); writer.Write(0); writer.Write(headerSize);
                    writer.Write(40); writer.Write(image.Width); writer.Write(image.Height); writer.Write((ushort)1); writer.Write((ushort)8);
                    // Compression 0 means uncompressed rows. The used-colour count matches the
                    // palette actually written.
                    writer.Write(0); writer.Write(rasterSize); writer.Write(0); writer.Write(0); writer.Write(colours.Count); writer.Write(0);
                    // Masking off alpha leaves the bytes B, G, R, 0 in little-endian order, which
                    // is the BMP palette entry layout.
                    foreach (var colour in colours) writer.Write(colour & 0xFFFFFF);
                    // Only the first Width bytes are overwritten, so the padding bytes stay zero
                    // on every row.
                    var raster = new byte[rowSize];
                    // A positive height in the header means rows are stored from the bottom up.
                    for (var y = image.Height - 1; y >= 0; y--)
                    {
                        token.ThrowIfCancellationRequested();
                        Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                        for (var x = 0; x < row.Length; x++) raster[x] = indexes[row[x]];
                        writer.Write(raster);
                    }
                }
                return true;
            }
            finally { image.UnlockBits(data); }
        }
    }
}
