/*
 * Writes and reads 32bpp ARGB bitmaps in a raw binary format. Encode writes a flag byte (0 plain,
 * 1 GZip) and then, through the matching stream, width, height, row length and every pixel row.
 * Decode reads the flag, wraps a GZip reader only when the flag is 1, and rebuilds the bitmap row
 * by row. Both leave the caller's stream open.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace fenneto
{
    /// <summary>
    /// Raw 32bpp ARGB bitmap serialization, optionally GZip compressed
    /// </summary>
    public static class BitmapEncoder
    {
        public static void Encode(Bitmap image, Stream outStream, bool bCompress = false)
        {
            Rectangle rect = new Rectangle(0, 0, image.Width, image.Height);
            // Locking with Format32bppArgb converts any source format, so each pixel is always 4
            // bytes.
            BitmapData data = image.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            if (bCompress)
            {
                outStream.WriteByte(1);
                // The flag byte stays uncompressed ahead of the GZip data. Disposing the GZip
                // stream at the end of this block writes its trailer, while leaveOpen keeps
                // outStream usable.
                using (GZipStream zipStream = new GZipStream(outStream, CompressionLevel.Optimal, true))
                {
                    WritePixels(zipStream, data);
                }
            }
            else
            {
                outStream.WriteByte(0);
                WritePixels(outStream, data);
            }
            image.UnlockBits(data);
        }

        public static Bitmap Decode(Stream inStream)
        {
            // Any flag value other than 1 is read as uncompressed.
            if (inStream.ReadByte() == 1)
            {
                using (GZipStream zipStream = new GZipStream(inStream, CompressionMode.Decompress, true))
                {
                    return ReadPixels(zipStream);
                }
            }
            return ReadPixels(inStream);
        }

        private static void WritePixels(Stream stream, BitmapData data)
        {
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(data.Width);
                writer.Write(data.Height);
                // Stride can be negative for bottom-up bitmaps. The absolute value gives the byte
                // count per row, for example 3 pixels × 4 bytes = 12.
                int rowLength = Math.Abs(data.Stride);
                writer.Write(rowLength);
                byte[] row = new byte[rowLength];
                for (int y = 0; y < data.Height; y++)
                {
                    // Adding y × Stride steps through rows in memory order, whatever the sign of
                    // the stride.
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, rowLength);
                    writer.Write(row);
                }
                writer.Flush();
            }
        }

        private static Bitmap ReadPixels(Stream stream)
        {
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                int width = reader.ReadInt32();
                int height = reader.ReadInt32();
                int rowLength = reader.ReadInt32();
                Bitmap image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                Rectangle rect = new Rectangle(0, 0, width, height);
                // The fresh bitmap's stride can differ from the stored row length.
                BitmapData data = image.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                int targetLength = Math.Abs(data.Stride);
                // Only the shorter of the stored row and the target row is copied. For example,
                // stored 12 and target 16 copies 12 bytes per row, and the rest of the row is not
                // written.
                int copyLength = Math.Min(rowLength, targetLength);
                for (int y = 0; y < height; y++)
                {
                    // The full stored row is always consumed so the next row starts aligned, even
                    // when fewer bytes are copied.
                    Marshal.Copy(reader.ReadBytes(rowLength), 0, data.Scan0 + data.Stride * y, copyLength);
                }
                image.UnlockBits(data);
                return image;
            }
        }
    }
}
