/*
 * Checks the platform image factory: converting each listed pixel format to 8-bit gray, refusing
 * bad buffers, white pages, gray conversion, saving and reloading files, JPEG quality and TIFF
 * compression, and turning a page into a binarised fax image with a header strip. Most checks
 * build an image with Solid or a raw BrPixels buffer and compare the bytes Gray returns, one per
 * pixel.
 */
using System;
using System.IO;
using System.Linq;
using Norvirex.Imaging;
using Norvirex.IO;
using Xunit;

namespace Tests
{
    public class ImagingTests
    {
        private static readonly IBrImageFactory Factory = Norvirex.Environment.Current.ImageFactory;

        /// <summary>
        /// One byte per pixel with no row padding, as the length checks rely on: an 8 × 1 image
        /// gives 8 bytes.
        /// </summary>
        private static byte[] Gray(IBrImage image) => image.CreateGray8Pixels().PixelsData;

        private static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);

        /// <summary>
        /// width x height pixels of one colour, as RGB888.
        /// </summary>
        private static IBrImage Solid(int width, int height, byte r, byte g, byte b)
        {
            // Repeats the r, g, b triple width × height times with packed rows; a 2 × 2 image is
            // 12 bytes.
            var data = Enumerable.Range(0, width * height).SelectMany((i) => new[] { r, g, b }).ToArray();
            return Factory.CreateImageObject(new BrPixels(BrPixels.BrColorFormat.RGB888, data, width, height, width * 3));
        }

        [Fact]
        public void EveryPixelFormatGivesTheSameColours()
        {
            // R 200, G 50, B 10 has luma 90; with red and blue swapped it would be 55.
            byte[] Repeat(params byte[] pixel) => Enumerable.Repeat(pixel, 8).SelectMany((p) => p).ToArray();
            // Each case is one row of 8 pixels, so BytesPerRow is 8 times the pixel size: 32 for
            // four bytes, 24 for three, 8 for Gray8 and 1 for the packed BW1 byte. Only pixel 7 is
            // compared; for BW1 its bit is clear and reads as white 255.
            var formats = new (BrPixels.BrColorFormat Format, byte[] Data, int BytesPerRow, byte Expected)[]
            {
                (BrPixels.BrColorFormat.ARGB8888, Repeat(255, 200, 50, 10), 32, 90),
                (BrPixels.BrColorFormat.ABGR8888, Repeat(255, 10, 50, 200), 32, 90),
                (BrPixels.BrColorFormat.BGRA8888, Repeat(10, 50, 200, 255), 32, 90),
                (BrPixels.BrColorFormat.RGBA8888, Repeat(200, 50, 10, 255), 32, 90),
                (BrPixels.BrColorFormat.RGB888, Repeat(200, 50, 10), 24, 90),
                (BrPixels.BrColorFormat.BGR888, Repeat(10, 50, 200), 24, 90),
                (BrPixels.BrColorFormat.R8_G8_B8, Repeat(200).Concat(Repeat(50)).Concat(Repeat(10)).ToArray(), 24, 90),
                (BrPixels.BrColorFormat.Gray8, Repeat(77), 8, 77),
                (BrPixels.BrColorFormat.BW1, new byte[] { 0b10000000 }, 1, 255),
            };
            foreach (var f in formats)
            {
                var gray = Gray(Factory.CreateImageObject(new BrPixels(f.Format, f.Data, 8, 1, f.BytesPerRow)));
                Assert.Equal(8, gray.Length);
                Assert.Equal(f.Expected, gray[7]);
            }
            // The same BW1 byte read at pixel 0, whose bit is set, gives 0, so set bits are black.
            Assert.Equal(0, Gray(Factory.CreateImageObject(new BrPixels(BrPixels.BrColorFormat.BW1, new byte[] { 0b10000000 }, 8, 1, 1)))[0]);
            // 10 x 10 pixels: a pixel count that is not a multiple of 8.
            Assert.All(Gray(Solid(10, 10, 200, 50, 10)), (g) => Assert.Equal(90, g));
            // Planar layout: all 100 red values, then 100 green, then 100 blue, with 10 bytes per
            // row.
            var planar = Enumerable.Repeat((byte)200, 100).Concat(Enumerable.Repeat((byte)50, 100)).Concat(Enumerable.Repeat((byte)10, 100)).ToArray();
            Assert.All(Gray(Factory.CreateImageObject(new BrPixels(BrPixels.BrColorFormat.R8_G8_B8, planar, 10, 10, 10))), (g) => Assert.Equal(90, g));
        }

        [Fact]
        public void BadLengthAndUnknownFormatAreRefused()
        {
            // RGB888 needs 7 × 3 = 21 bytes for this row but gets 20; the planar case below needs
            // 4 × 3 = 12 and gets 11.
            var bad = Assert.Throws<BadImageFormatException>(() => Factory.CreateImageObject(new BrPixels(BrPixels.BrColorFormat.RGB888, new byte[20], 7, 1, 20)));
            Assert.Equal("Bad Format", bad.Message);
            Assert.Throws<BadImageFormatException>(() => Factory.CreateImageObject(new BrPixels(BrPixels.BrColorFormat.R8_G8_B8, new byte[11], 4, 1, 4)));
            // 99 names no defined format and gets its own message; an object the factory cannot
            // take, and null, throw argument exceptions instead.
            var unknown = Assert.Throws<BadImageFormatException>(() => Factory.CreateImageObject(new BrPixels((BrPixels.BrColorFormat)99, new byte[24], 8, 1, 24)));
            Assert.Equal("Unknown Format", unknown.Message);
            Assert.Throws<ArgumentException>(() => Factory.CreateImageObject("not an image"));
            Assert.Throws<ArgumentNullException>(() => Factory.CreateImageObject((object)null));
        }

        [Fact]
        public void WhitePageGrayConversionAndNativeObject()
        {
            var white = Factory.CreateWhiteImageObject(3, 2);
            Assert.Equal(new byte[] { 255, 255, 255, 255, 255, 255 }, Gray(white));
            // The 200, 50, 10 colour gives gray 90, so all 16 pixels of the 8 × 2 image read 90.
            var gray = Factory.Convert8bitGray(Solid(8, 2, 200, 50, 10));
            Assert.Equal(Enumerable.Repeat((byte)90, 16), Gray(gray));
            var wrapped = Factory.CreateImageObject(gray.GetNativeImageObject());
            Assert.Equal((8, 2), (wrapped.Width, wrapped.Height));
        }

        [Fact]
        public void SavedFilesReadBackInEveryFormat()
        {
            var page = Solid(16, 8, 30, 30, 30);
            foreach (var (format, extension) in new[] { (BrImageFormat.PNG, ".png"), (BrImageFormat.JPEG, ".jpg"), (BrImageFormat.BMP, ".bmp"), (BrImageFormat.TIFF, ".tif") })
            {
                var file = new BrFileInfo(TempFile(extension));
                page.SaveTo(file, format);
                var read = Factory.CreateImageObject(file);
                Assert.Equal((16, 8), (read.Width, read.Height));
                // Gray 30 must come back within 4 either side, which leaves room for lossy JPEG.
                Assert.All(Gray(read), (g) => Assert.InRange(g, 26, 34));
            }
            var jpeg = TempFile(".jpg");
            page.SaveTo(new BrFileInfo(jpeg), BrImageFormat.JPEG);
            using (var stream = File.OpenRead(jpeg))
            {
                var fromStream = Factory.CreateImageObject(stream, 0, 0);
                Assert.Equal((16, 8), (fromStream.Width, fromStream.Height));
            }
        }

        [Fact]
        public void JpegQualityAndTiffCompressionAreHonoured()
        {
            // A fixed seed keeps the noise, and so the compared file sizes, the same on every run.
            var random = new Random(1);
            var noise = new byte[64 * 64 * 3];
            random.NextBytes(noise);
            var image = Factory.CreateImageObject(new BrPixels(BrPixels.BrColorFormat.RGB888, noise, 64, 64, 64 * 3));
            long Size(BrImageFormat format, int quality)
            {
                var path = TempFile(".img");
                image.SaveTo(new BrFileInfo(path), format, quality);
                return new FileInfo(path).Length;
            }
            Assert.True(Size(BrImageFormat.JPEG, 10) < Size(BrImageFormat.JPEG, 95));

            // Saves a white 64 × 4 TIFF at the given quality and returns the value of tag 259, the
            // TIFF Compression tag, or -1 if no entry has it.
            int Compression(int quality)
            {
                var path = TempFile(".tif");
                Solid(64, 4, 255, 255, 255).SaveTo(new BrFileInfo(path), BrImageFormat.TIFF, quality);
                var bytes = File.ReadAllBytes(path);
                // The first IFD offset is the 32-bit value at byte 4; the IFD starts with a 16-bit
                // entry count, then 12-byte entries with the tag in the first 2 bytes and a short
                // value 8 bytes in.
                int ifd = BitConverter.ToInt32(bytes, 4);
                for (int i = 0; i < BitConverter.ToUInt16(bytes, ifd); i++)
                {
                    if (BitConverter.ToUInt16(bytes, ifd + 2 + i * 12) == 259)
                    {
                        return BitConverter.ToUInt16(bytes, ifd + 2 + i * 12 + 8);
                    }
                }
                return -1;
            }
            // Quality 0 stores the strip uncompressed, code 1, while 80 selects PackBits, code
            // 32773.
            Assert.Equal(1, Compression(0));
            Assert.Equal(32773, Compression(80));
        }

        [Fact]
        public void FaxPageIsBinarisedAtThresholdWithHeaderStrip()
        {
            // Lightness is (max + min) / 2: 95 and 150 for these two pixels.
            var data = new byte[] { 100, 90, 90, 200, 100, 100 }.Concat(new byte[18]).ToArray();
            var page = Factory.CreateImageObject(new BrPixels(BrPixels.BrColorFormat.RGB888, data, 8, 1, 24));
            var info = new BrFaxImageHeaderInfo { Date = "2026-12-13", SenderAddress = "+1 555 0100", SenderName = "Office", Page = "P.1" };
            var creator = Norvirex.Environment.Current.FaxImageCreator;

            // At threshold 128, lightness 95 falls below and turns black while 150 stays white; at
            // 151 both fall below and both turn black.
            var at128 = creator.CreateFaxImage(page, 128, info, 1.0f);
            Assert.Equal(new byte[] { 0, 255 }, Gray(at128.Item1).Take(2));
            Assert.Equal(new byte[] { 0, 0 }, Gray(creator.CreateFaxImage(page, 151, info, 1.0f).Item1).Take(2));

            // A 400-pixel-wide white page at scale 2.0 gets a 400 × 60 header strip, with 60 also
            // returned as Item3.
            var header = creator.CreateFaxImage(Solid(400, 10, 255, 255, 255), 128, info, 2.0f);
            Assert.Equal(60f, header.Item3);
            Assert.Equal((400, 60), (header.Item2.Width, header.Item2.Height));
            var strip = Gray(header.Item2);
            // The strip must hold some dark marks while staying mostly white, so a blank or
            // inverted strip fails.
            Assert.Contains(strip, (g) => g < 64);
            Assert.True(strip.Count((g) => g == 255) > strip.Length / 2);
        }
    }
}
