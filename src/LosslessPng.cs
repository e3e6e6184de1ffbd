/*
 * Encodes a bitmap as a PNG without changing any pixel value. A first pass picks the colour type:
 * a palette for up to 256 distinct ARGB values, with transparency entries if needed; otherwise
 * RGBA when any pixel is not fully opaque, or else RGB. A second pass converts each row, picks the
 * None, Sub or Up filter with the smallest signed-byte sum, and feeds it to a DeflateStream. That
 * stream gets a zlib header and an Adler-32 trailer written by hand. ImageData cuts the compressed
 * bytes into IDAT chunks of at most 64 KiB, and Chunk frames every chunk with its length and
 * CRC-32.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BriveNix
{
    internal static class LosslessPng
    {
        /// <summary>
        /// The CRC-32 lookup table is built once and shared by every chunk written.
        /// </summary>
        private static readonly uint[] CrcTable = MakeCrcTable();

        public static void Write(Bitmap image, Stream output, CancellationToken token)
        {
            var data = image.LockBits(new Rectangle(Point.Empty, image.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var indexes = new Dictionary<int, byte>();
                var colours = new List<int>();
                var row = new int[image.Width];
                var translucent = false;
                for (var y = 0; y < image.Height; y++)
                {
                    token.ThrowIfCancellationRequested();
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    foreach (var argb in row)
                    {
                        translucent |= (uint)argb >> 24 != 255;
                        // A null indexes means more than 256 colours were found, after which
                        // colours are no longer tracked.
                        if (indexes != null && !indexes.ContainsKey(argb))
                        {
                            if (colours.Count == 256) { indexes = null; }
                            else { indexes.Add(argb, (byte)colours.Count); colours.Add(argb); }
                        }
                    }
                    // Once the palette is ruled out and translucency has been seen, no further
                    // pixel can change the colour type, so the scan stops early.
                    if (indexes == null && translucent) break;
                }

                output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                var header = new byte[13];
                BigEndian(header, 0, (uint)image.Width); BigEndian(header, 4, (uint)image.Height);
                // Bit depth is 8. The compression, filter and interlace bytes stay zero. Colour
                // type 3 is paletted, 6 is RGBA and 2 is RGB.
                header[8] = 8; header[9] = indexes != null ? (byte)3 : translucent ? (byte)6 : (byte)2;
                Chunk(output, "IHDR", header, header.Length);
                if (indexes != null)
                {
                    var palette = new byte[colours.Count * 3]; var alpha = new byte[colours.Count]; var visible = 0;
                    for (var i = 0; i < colours.Count; i++)
                    {
                        var argb = colours[i];
                        palette[3 * i] = (byte)(argb >> 16); palette[3 * i + 1] = (byte)(argb >> 8); palette[3 * i + 2] = (byte)argb;
                        // visible ends just after the last entry that is not opaque, and missing
                        // tRNS entries count as opaque: alphas 255, 0, 255, 255 write only 2.
                        alpha[i] = (byte)(argb >> 24); if (alpha[i] != 255) visible = i + 1;
                    }
                    Chunk(output, "PLTE", palette, palette.Length);
                    if (visible > 0) Chunk(output, "tRNS", alpha, visible);
                }

                using (var pixels = new ImageData(output))
                {
                    // DeflateStream emits raw deflate only, so the two zlib header bytes go out
                    // first, directly to the chunker.
                    pixels.WriteByte(0x78); pixels.WriteByte(0x9C);
                    var adlerLow = 1u; var adlerHigh = 0u;
                    // Bytes per pixel: one palette index, RGBA or RGB.
                    var sample = indexes != null ? 1 : translucent ? 4 : 3;
                    var previous = new byte[row.Length * sample]; var current = new byte[previous.Length]; var sub = new byte[previous.Length]; var up = new byte[previous.Length];
                    using (var deflate = new DeflateStream(pixels, CompressionLevel.Optimal, true))
                    {
                        for (var y = 0; y < image.Height; y++)
                        {
                            token.ThrowIfCancellationRequested();
                            Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                            for (var x = 0; x < row.Length; x++)
                            {
                                var pixel = row[x]; var offset = x * sample;
                                if (indexes != null) current[x] = indexes[pixel];
                                else { current[offset] = (byte)(pixel >> 16); current[offset + 1] = (byte)(pixel >> 8); current[offset + 2] = (byte)pixel; if (translucent) current[offset + 3] = (byte)(pixel >> 24); }
                            }
                            int noneScore = 0, subScore = 0, upScore = 0;
                            for (var i = 0; i < current.Length; i++)
                            {
                                var x = current[i];
                                // Sub uses zero as the left neighbour for the first pixel. On the
                                // first row previous is all zeros, so Up equals None and the
                                // strict comparison below keeps None.
                                sub[i] = (byte)(x - (i >= sample ? current[i - sample] : 0)); up[i] = (byte)(x - previous[i]);
                                noneScore += Magnitude(x); subScore += Magnitude(sub[i]); upScore += Magnitude(up[i]);
                            }
                            // On ties, Up wins over Sub, and None wins over either.
                            var filter = upScore < noneScore && upScore <= subScore ? 2 : subScore < noneScore ? 1 : 0;
                            var result = filter == 2 ? up : filter == 1 ? sub : current;
                            // Adler-32 covers the filter byte and the filtered row, which is
                            // exactly the uncompressed data deflate receives.
                            deflate.WriteByte((byte)filter); adlerLow = (adlerLow + (uint)filter) % 65521; adlerHigh = (adlerHigh + adlerLow) % 65521;
                            foreach (var value in result) { adlerLow = (adlerLow + value) % 65521; adlerHigh = (adlerHigh + adlerLow) % 65521; }
                            deflate.Write(result, 0, result.Length);
                            // The swap makes the unfiltered row the next row's previous; the old
                            // buffer is fully overwritten next time.
                            var scratch = previous; previous = current; current = scratch;
                        }
                    }
                    // The trailer is written only after the deflate stream is disposed and its
                    // final block emitted. Disposing pixels then writes the remaining bytes as the
                    // last IDAT, before IEND.
                    var adler = new byte[4]; BigEndian(adler, 0, (adlerHigh << 16) + adlerLow); pixels.Write(adler, 0, adler.Length);
                }
                Chunk(output, "IEND", new byte[0], 0);
            }
            finally { image.UnlockBits(data); }
        }

        /// <summary>
        /// Treats the byte as a signed difference: 200 counts as 56 and 3 as 3.
        /// </summary>
        private static int Magnitude(byte value) { return value >= 128 ? 256 - value : value; }

        /// <summary>
        /// name must be four ASCII characters. The CRC covers the type and the data but not the
        /// length, and only the first size bytes of contents are used.
        /// </summary>
        internal static void Chunk(Stream output, string name, byte[] contents, int size)
        {
            var bytes = Encoding.ASCII.GetBytes(name);
            var number = new byte[4]; BigEndian(number, 0, (uint)size);
            output.Write(number, 0, 4); output.Write(bytes, 0, 4); output.Write(contents, 0, size);
            var crc = 0xFFFFFFFFu;
            // >> binds tighter than ^, so each step is the table entry XOR (crc >> 8).
            for (var i = 0; i < bytes.Length; i++) crc = CrcTable[(crc ^ bytes[i]) & 255] ^ crc >> 8;
            for (var i = 0; i < size; i++) crc = CrcTable[(crc ^ contents[i]) & 255] ^ crc >> 8;
            BigEndian(number, 0, crc ^ 0xFFFFFFFF); output.Write(number, 0, 4);
        }

        private static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < table.Length; n++)
            {
                // This is the reflected CRC-32 polynomial, processed one bit at a time to
                // precompute each byte's effect.
                var c = n; for (var k = 0; k < 8; k++) c = (c & 1) == 1 ? 0xEDB88320 ^ c >> 1 : c >> 1;
                table[n] = c;
            }
            return table;
        }

        /// <summary>
        /// Writes the most significant byte first, as PNG requires for lengths, sizes and
        /// checksums.
        /// </summary>
        private static void BigEndian(byte[] buffer, int index, uint number)
        {
            buffer[index] = (byte)(number >> 24); buffer[index + 1] = (byte)(number >> 16); buffer[index + 2] = (byte)(number >> 8); buffer[index + 3] = (byte)number;
        }

        /// <summary>
        /// Buffers everything written to it and emits each 65536 bytes, plus the remainder on Flush
        /// or dispose, as one IDAT chunk on the wrapped stream.
        /// </summary>
        private sealed class ImageData : Stream
        {
            private readonly Stream output;
            private readonly byte[] chunk = new byte[65536];
            private int used;
            public ImageData(Stream output) { this.output = output; }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override int Read(byte[] buffer, int position, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count)
            {
                while (count > 0)
                {
                    var amount = Math.Min(count, chunk.Length - used); Buffer.BlockCopy(buffer, offset, chunk, used, amount);
                    // Filling the buffer emits a full-size chunk immediately and starts again at
                    // zero.
                    offset += amount; used += amount; count -= amount; if (used == chunk.Length) Flush();
                }
            }
            public override void Flush() { if (used == 0) return; LosslessPng.Chunk(output, "IDAT", chunk, used); used = 0; }
            /// <summary>
            /// Disposing writes any buffered tail, which is why the Adler trailer is written before
            /// the using block ends.
            /// </summary>
            protected override void Dispose(bool disposing) { if (disposing) Flush(); base.Dispose(disposing); }
        }
    }
}
