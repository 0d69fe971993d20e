/*
 * Fills an in-memory RGB buffer with a synthetic page and wraps it as a Norvirex image through the
 * current environment's image factory. That image goes to the environment's fax image creator. The
 * creator returns a tuple: the first item is the fax image, saved in four formats; the second is
 * the header image; the third value is printed as the header's height. Everything is written under
 * one folder.
 */
using System;
using System.IO;
using Norvirex.Imaging;
using Norvirex.IO;

namespace Examples
{
    /// <summary>
    /// Norvirex.Imaging (001): makes a page from pixels, binarises it, makes its fax header strip
    /// and saves them as PNG, JPEG, BMP and TIFF.
    /// </summary>
    internal static class ImagingExample
    {
        internal static void Run(string folder)
        {
            // CreateDirectory does nothing when the folder already exists, so the example can be
            // rerun into the same folder.
            Directory.CreateDirectory(folder);
            // A 1200x400 RGB page: a left-to-right gray ramp with a dark square in the middle.
            int width = 1200, height = 400;
            var rgb = new byte[width * height * 3];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Pixels within 99 of (900, 200) on both axes form a 199x199 square of value
                    // 40. Elsewhere x is scaled to 0..254, for example x = 600 gives 600 * 255 /
                    // 1200 = 127.
                    byte value = Math.Abs(x - 900) < 100 && Math.Abs(y - 200) < 100 ? (byte)40 : (byte)(x * 255 / width);
                    // Each pixel takes three consecutive equal bytes at (y * width + x) * 3, with
                    // rows packed without padding, which matches the row stride of width * 3 given
                    // to BrPixels.
                    rgb[(y * width + x) * 3] = value;
                    rgb[(y * width + x) * 3 + 1] = value;
                    rgb[(y * width + x) * 3 + 2] = value;
                }
            }
            var environment = Norvirex.Environment.Current;
            var page = environment.ImageFactory.CreateImageObject(new BrPixels(BrPixels.BrColorFormat.RGB888, rgb, width, height, width * 3));
            var fax = environment.FaxImageCreator.CreateFaxImage(page, 128, new BrFaxImageHeaderInfo { Date = "2026-12-13 10:00", SenderAddress = "+1 555 0100", SenderName = "Example Office", Page = "P.1/1" }, 1.0f);
            page.SaveTo(new BrFileInfo(Path.Combine(folder, "page.png")), BrImageFormat.PNG);
            fax.Item1.SaveTo(new BrFileInfo(Path.Combine(folder, "fax.png")), BrImageFormat.PNG);
            fax.Item1.SaveTo(new BrFileInfo(Path.Combine(folder, "fax.jpg")), BrImageFormat.JPEG, 90);
            fax.Item1.SaveTo(new BrFileInfo(Path.Combine(folder, "fax.bmp")), BrImageFormat.BMP);
            fax.Item1.SaveTo(new BrFileInfo(Path.Combine(folder, "fax.tif")), BrImageFormat.TIFF);
            fax.Item2.SaveTo(new BrFileInfo(Path.Combine(folder, "header.png")), BrImageFormat.PNG);
            Console.WriteLine($"page {page.Width}x{page.Height}, header {fax.Item2.Width}x{fax.Item2.Height} (height {fax.Item3}), saved in {folder}");
        }
    }
}
