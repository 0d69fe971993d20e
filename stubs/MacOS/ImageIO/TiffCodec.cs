// Part of the ImageIO stand-in: writes baseline TIFF (one strip of 8-bit RGBA, compression none
// or PackBits) and reads baseline TIFF with 8-bit gray, RGB or RGBA strips, none or PackBits;
// and writes 32-bit BMP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CoreGraphics;

namespace ImageIO
{
    internal static class TiffCodec
    {
        internal const int None = 1;
        internal const int PackBits = 32773;

        internal static bool IsTiff(byte[] bytes) => bytes.Length > 8 && ((bytes[0] == 'I' && bytes[1] == 'I') || (bytes[0] == 'M' && bytes[1] == 'M'));

        /// <summary>
        /// Unpremultiplied RGBA rows, each row packed on its own with PackBits when asked.
        /// </summary>
        internal static void Write(CGImage image, int compression, Stream output)
        {
            int width = (int)image.Width, height = (int)image.Height;
            var rgba = CGImage.FromBitmap(image.ToBitmap(), CGBitmapFlags.Last | CGBitmapFlags.ByteOrder32Big).DataProvider.Bytes;
            var strip = compression == PackBits ? Enumerable.Range(0, height).SelectMany((y) => Pack(rgba, y * width * 4, width * 4)).ToArray() : rgba;
            var entries = new List<(ushort Tag, ushort Type, uint Count, uint Value)>
            {
                (256, 4, 1, (uint)width), (257, 4, 1, (uint)height), (258, 3, 4, 0), (259, 3, 1, compression == PackBits ? (uint)PackBits : None),
                (262, 3, 1, 2), (273, 4, 1, 0), (277, 3, 1, 4), (278, 4, 1, (uint)height), (279, 4, 1, (uint)strip.Length), (284, 3, 1, 1), (338, 3, 1, 2)
            };
            // Header, IFD, the four BitsPerSample values, then the strip.
            uint ifd = 8, bitsPerSample = ifd + 2 + (uint)entries.Count * 12 + 4, data = bitsPerSample + 8;
            var writer = new BinaryWriter(output);
            writer.Write(new byte[] { (byte)'I', (byte)'I', 42, 0 });
            writer.Write(ifd);
            writer.Write((ushort)entries.Count);
            foreach (var entry in entries)
            {
                writer.Write(entry.Tag);
                writer.Write(entry.Type);
                writer.Write(entry.Count);
                var value = entry.Tag == 258 ? bitsPerSample : entry.Tag == 273 ? data : entry.Value;
                if (entry.Type == 3 && entry.Count == 1)
                {
                    writer.Write((ushort)value);
                    writer.Write((ushort)0);
                }
                else
                {
                    writer.Write(value);
                }
            }
            writer.Write(0u);
            writer.Write(new ushort[] { 8, 8, 8, 8 }.SelectMany(BitConverter.GetBytes).ToArray());
            writer.Write(strip);
            writer.Flush();
        }

        private static IEnumerable<byte> Pack(byte[] bytes, int start, int count)
        {
            for (int i = start, end = start + count; i < end;)
            {
                int run = 1;
                while (i + run < end && run < 128 && bytes[i + run] == bytes[i])
                {
                    run++;
                }
                if (run > 1)
                {
                    yield return (byte)(1 - run);
                    yield return bytes[i];
                    i += run;
                    continue;
                }
                int literal = 1;
                while (i + literal < end && literal < 128 && (i + literal + 1 >= end || bytes[i + literal] != bytes[i + literal + 1]))
                {
                    literal++;
                }
                yield return (byte)(literal - 1);
                for (int j = 0; j < literal; j++)
                {
                    yield return bytes[i + j];
                }
                i += literal;
            }
        }

        private static byte[] Unpack(byte[] bytes, int expected)
        {
            var output = new List<byte>(expected);
            for (int i = 0; i < bytes.Length && output.Count < expected;)
            {
                var n = (sbyte)bytes[i++];
                if (n >= 0)
                {
                    output.AddRange(bytes.Skip(i).Take(n + 1));
                    i += n + 1;
                }
                else if (n != -128)
                {
                    output.AddRange(Enumerable.Repeat(bytes[i++], 1 - n));
                }
            }
            return output.ToArray();
        }

        internal static List<CGImage> Read(byte[] bytes)
        {
            bool little = bytes[0] == 'I';
            uint U16(long at) => little ? (uint)(bytes[at] | bytes[at + 1] << 8) : (uint)(bytes[at] << 8 | bytes[at + 1]);
            uint U32(long at) => little ? U16(at) | U16(at + 2) << 16 : U16(at) << 16 | U16(at + 2);
            var pages = new List<CGImage>();
            for (uint ifd = U32(4); ifd != 0; ifd = U32(ifd + 2 + U16(ifd) * 12))
            {
                var tags = new Dictionary<uint, uint[]>();
                for (uint i = 0; i < U16(ifd); i++)
                {
                    long entry = ifd + 2 + i * 12;
                    uint type = U16(entry + 2), count = U32(entry + 4);
                    uint size = type == 3 ? 2u : 4u;
                    long at = count * size <= 4 ? entry + 8 : U32(entry + 8);
                    tags[U16(entry)] = Enumerable.Range(0, (int)count).Select((k) => size == 2 ? U16(at + k * 2) : U32(at + k * 4)).ToArray();
                }
                int width = (int)tags[256][0], height = (int)tags[257][0];
                int samples = tags.ContainsKey(277) ? (int)tags[277][0] : 1;
                // A compression value other than PackBits makes the strips pass through undecoded,
                // whereas ImageIO decodes LZW strips.
                int compression = tags.ContainsKey(259) ? (int)tags[259][0] : None;
                int rowsPerStrip = tags.ContainsKey(278) ? (int)tags[278][0] : height;
                var pixels = new List<byte>();
                for (int s = 0; s < tags[273].Length; s++)
                {
                    var strip = bytes.Skip((int)tags[273][s]).Take((int)tags[279][s]).ToArray();
                    pixels.AddRange(compression == PackBits ? Unpack(strip, Math.Min(rowsPerStrip, height - s * rowsPerStrip) * width * samples) : strip);
                }
                // Neither BitsPerSample nor PhotometricInterpretation is read here: each sample is
                // taken as one byte, and a gray value is copied to R, G and B as stored, even for
                // WhiteIsZero, whereas ImageIO decodes 16-bit samples and inverts WhiteIsZero.
                var rgba = new byte[width * height * 4];
                for (int p = 0; p < width * height; p++)
                {
                    for (int c = 0; c < 4; c++)
                    {
                        rgba[p * 4 + c] = c == 3 ? (samples == 4 ? pixels[p * 4 + 3] : (byte)255) : pixels[p * samples + (samples >= 3 ? c : 0)];
                    }
                }
                pages.Add(new CGImage(width, height, 8, 32, width * 4, CGColorSpace.CreateDeviceRGB(), CGBitmapFlags.Last | CGBitmapFlags.ByteOrder32Big, new CGDataProvider(rgba, 0, rgba.Length), null, true, CGColorRenderingIntent.Default));
            }
            return pages;
        }
    }

    internal static class BmpWriter
    {
        /// <summary>
        /// 32 bits per pixel, BGRA, rows bottom-up.
        /// </summary>
        internal static void Write(CGImage image, Stream output)
        {
            int width = (int)image.Width, height = (int)image.Height;
            var bgra = CGImage.FromBitmap(image.ToBitmap(), CGBitmapFlags.First | CGBitmapFlags.ByteOrder32Little).DataProvider.Bytes;
            var writer = new BinaryWriter(output);
            writer.Write(new byte[] { (byte)'B', (byte)'M' });
            writer.Write(54 + bgra.Length);
            writer.Write(0);
            writer.Write(54);
            writer.Write(40);
            writer.Write(width);
            writer.Write(height);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(0);
            writer.Write(bgra.Length);
            writer.Write(2835);
            writer.Write(2835);
            writer.Write(0);
            writer.Write(0);
            for (int y = height - 1; y >= 0; y--)
            {
                writer.Write(bgra, y * width * 4, width * 4);
            }
            writer.Flush();
        }
    }
}
