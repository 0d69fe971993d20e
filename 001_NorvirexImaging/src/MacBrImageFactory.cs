/*
 * Creates MacBrImage objects from files, JPEG streams, raw pixel buffers, native CGImages or a
 * white fill. Raw buffers are converted to 32-bit layouts before a CGImage is built over them. The
 * conversion rewrites the given BrPixels object in place: data, row stride and, in most cases,
 * color format. Gray and 1-bit input end up as alpha-first ARGB with opaque alpha.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using CoreGraphics;
using Foundation;
using ImageIO;

namespace Norvirex.Imaging
{
    /// <summary>
    /// Factory class for Mac environment
    /// </summary>
    internal class MacBrImageFactory : IBrImageFactory
    {
        private const byte WhitePixelComponent = 255;

        /// <summary>
        /// To produce JpegImage with lazy-dispose-behavior.
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        public IBrImage CreateImageObject(Norvirex.IO.IBrFileInfo image)
        {
            // Only the first frame is ever created, because the iterator is lazy. First throws
            // when the file has no images, and ending the enumeration disposes the image source.
            return new MacBrImage(GetCGImage(image.GetAbsolutePath()).First());
        }

        private IEnumerable<CGImage> GetCGImage(string src)
        {
            var url = NSUrl.FromFilename(src);
            using (CGImageSource cis = CGImageSource.FromUrl(url))
            {
                for (int i = 0; i < cis.ImageCount; i++)
                {
                    yield return cis.CreateImage(i, new CGImageOptions());
                }
            }
        }


        /// <summary>
        /// Create an image object based on the specified Stream and size
        /// </summary>
        /// <param name="jpegStream">Stream for loading a Jpeg binary.</param>
        /// <param name="width">The width of the image</param>
        /// <param name="height">The height of the image</param>
        public IBrImage CreateImageObject(Stream jpegStream, int width, int height)
        {
            // width and height are not used; the size comes from the JPEG data. The provider is
            // disposed once the CGImage is made.
            using (var provider = new CGDataProvider(NSData.FromStream(jpegStream)))// don't provide width and height.
            {
                return new MacBrImage(CGImage.FromJPEG(provider, null, true, CGColorRenderingIntent.Default));
            }
        }

        /// <summary>
        /// To produce BrJpegImage by BrPixels
        /// </summary>
        /// <param name="pixels">A BrPixels object with a pixels array and a BrColorFormat enum value</param>
        public IBrImage CreateImageObject(BrPixels pixels)
        {
            // First or Last gives the alpha position, and ByteOrder32Little reverses the byte
            // order of the 32-bit word. So ARGB is stored as A,R,G,B; BGRA as B,G,R,A; RGBA as
            // R,G,B,A; and ABGR as A,B,G,R. Alpha is not premultiplied.
            CGBitmapFlags boundsInfo;
            bool checkBorder = false;

            switch (pixels.ColorFormat)
            {
                case BrPixels.BrColorFormat.ARGB8888:
                    boundsInfo = CGBitmapFlags.First | CGBitmapFlags.ByteOrder32Big;
                    break;
                case BrPixels.BrColorFormat.BGRA8888:
                    boundsInfo = CGBitmapFlags.First | CGBitmapFlags.ByteOrder32Little;
                    break;
                case BrPixels.BrColorFormat.RGBA8888:
                    boundsInfo = CGBitmapFlags.Last | CGBitmapFlags.ByteOrder32Big;
                    break;
                case BrPixels.BrColorFormat.ABGR8888:
                    boundsInfo = CGBitmapFlags.Last | CGBitmapFlags.ByteOrder32Little;
                    break;

                // 3-byte formats get an alpha byte inserted before each pixel in the checkBorder
                // step below. RGB888 therefore becomes A,R,G,B and BGR888 becomes A,B,G,R, which
                // the flags here describe.
                case BrPixels.BrColorFormat.RGB888:
                    boundsInfo = CGBitmapFlags.First | CGBitmapFlags.ByteOrder32Big;
                    checkBorder = true;
                    pixels.ColorFormat = BrPixels.BrColorFormat.ARGB8888;
                    break;
                case BrPixels.BrColorFormat.BGR888:
                    boundsInfo = CGBitmapFlags.Last | CGBitmapFlags.ByteOrder32Little;
                    checkBorder = true;
                    pixels.ColorFormat = BrPixels.BrColorFormat.ABGR8888;
                    break;

                // gray scale and monochrome line images are first convert to ARGB.
                case BrPixels.BrColorFormat.Gray8:
                    {
                        boundsInfo = CGBitmapFlags.First | CGBitmapFlags.ByteOrder32Big;

                        // Each gray byte becomes four: opaque alpha plus three copies of the
                        // value. For example, 0x80 becomes FF 80 80 80, and the row stride grows
                        // fourfold.
                        int newLength = pixels.PixelsData.Length * 4;
                        var newPixelsData = new byte[newLength];
                        for (int i = 0; i < pixels.PixelsData.Length; i++)
                        {
                            int index = i * 4;
                            var value = pixels.PixelsData[i];
                            newPixelsData[index] = WhitePixelComponent;
                            newPixelsData[index + 1] = value;
                            newPixelsData[index + 2] = value;
                            newPixelsData[index + 3] = value;
                        }

                        pixels.PixelsData = newPixelsData;
                        pixels.ColorFormat = BrPixels.BrColorFormat.ARGB8888;
                        pixels.BytesPerRow *= 4;
                        break;
                    }

                // Each byte holds 8 pixels, most significant bit first. A 0 bit becomes white; a 1
                // bit keeps the new array's zero color bytes and so becomes opaque black. For
                // example, 0x80 gives one black pixel followed by seven white ones, and the stride
                // grows 32-fold.
                case BrPixels.BrColorFormat.BW1:
                    {
                        boundsInfo = CGBitmapFlags.First | CGBitmapFlags.ByteOrder32Big;

                        int newLength = pixels.PixelsData.Length * 32;
                        var newPixelsData = new byte[newLength];
                        for (int i = 0; i < pixels.PixelsData.Length; i++)
                        {
                            int index = i * 32;
                            for (int j = 0; j < 8; j++)
                            {
                                var ptr = index + j * 4;
                                var value = ((pixels.PixelsData[i] >> (7 - j)) & 0x01);
                                newPixelsData[ptr] = WhitePixelComponent;
                                if (value == 0)
                                {
                                    newPixelsData[ptr + 1] = WhitePixelComponent;
                                    newPixelsData[ptr + 2] = WhitePixelComponent;
                                    newPixelsData[ptr + 3] = WhitePixelComponent;
                                }
                            }
                        }

                        pixels.PixelsData = newPixelsData;
                        pixels.ColorFormat = BrPixels.BrColorFormat.ARGB8888;
                        pixels.BytesPerRow *= 32;
                        break;
                    }

                // Planar input stores all red bytes, then all green, then all blue. For example,
                // R0 R1 G0 G1 B0 B1 becomes FF R0 G0 B0, FF R1 G1 B1. The stride becomes Width ×
                // 4.
                case BrPixels.BrColorFormat.R8_G8_B8:
                    if (pixels.PixelsData.Length % 3 != 0) { throw new System.BadImageFormatException("Bad Format"); }
                    boundsInfo = CGBitmapFlags.First | CGBitmapFlags.ByteOrder32Big;

                    int width = pixels.PixelsData.Length / 3;
                    var pixelsDataArray = new byte[width * 4];
                    for (int i = 0; i < width; i++)
                    {
                        pixelsDataArray[i * 4] = 0xff;
                        pixelsDataArray[i * 4 + 1] = pixels.PixelsData[i];
                        pixelsDataArray[i * 4 + 2] = pixels.PixelsData[i + width];
                        pixelsDataArray[i * 4 + 3] = pixels.PixelsData[i + width * 2];
                    }
                    pixels.PixelsData = pixelsDataArray;
                    pixels.BytesPerRow = pixels.Width * 4;
                    break;

                default:
                    throw new System.BadImageFormatException("Unknown Format");
            }

            if (checkBorder)
            {
                var dataLength = pixels.PixelsData.Length;
                // Data length must be whole 3-byte pixels; the length grows by 4/3, e.g. 30 bytes
                // (10 pixels) become 40.
                if (dataLength % 3 != 0) { throw new System.BadImageFormatException("Bad Format"); }
                // A white alpha byte is written before every third source byte, i.e. at the start
                // of each 3-byte pixel.
                var newLength = dataLength * 4 / 3;
                var newPixelsData = new byte[newLength];
                var position = 0;
                for (int i = 0; i < dataLength; i++)
                {
                    if (i % 3 == 0)
                    {
                        newPixelsData[position] = WhitePixelComponent;
                        position++;
                    }
                    newPixelsData[position] = pixels.PixelsData[i];
                    position++;
                }
                pixels.PixelsData = newPixelsData;
                // The stride grows by the same 4/3 factor; e.g. 30 becomes 40.
                pixels.BytesPerRow = (pixels.BytesPerRow * 4) / 3;
            }

            // The CGImage is built over the converted bytes in device RGB at 8 bits per component
            // and 32 bits per pixel; the provider is disposed after the image is created.
            using (var dataProvider = new CGDataProvider(pixels.PixelsData, 0, pixels.PixelsData.Length))
            {
                return new MacBrImage(new CGImage(
                    pixels.Width,
                    pixels.Height,
                    8, //bitsPerComponent
                    32, //bitsPerPixel
                    pixels.BytesPerRow,     // ARGB = 4 bytes per 1 pixel
                    CGColorSpace.CreateDeviceRGB(),
                    boundsInfo, //bitmapinfo
                    dataProvider,
                    null, //decode
                    false,//shouldInterpolate
                    CGColorRenderingIntent.Default));
            }
        }

        public IBrImage CreateImageObject(object nativeObject)
        {
            // Only a non-null CGImage is accepted; anything else throws before a wrapper is made.
            if (nativeObject == null) { throw new ArgumentNullException("Argument must not be null."); }
            if (!(nativeObject is CGImage)) { throw new ArgumentException("Argument's type must be CGImage"); }
            return new MacBrImage(nativeObject as CGImage);
        }

        /// <summary>
        /// To produce WhiteImage by native function
        /// <param name="width">pixel width</param>
        /// <param name="height">pixel height</param>
        /// </summary>
        /// <exception cref="System.OutOfMemoryException">Image is too large</exception>
        public IBrImage CreateWhiteImageObject(int width, int height)
        {
            try
            {
                // Every byte, alpha included, is 255, so in the premultiplied ARGB layout each
                // pixel is opaque white.
                byte[] whitePixbuf = Enumerable.Repeat<byte>(WhitePixelComponent, width * height * 4).ToArray<byte>();

                using (var dataProvider = new CGDataProvider(whitePixbuf, 0, whitePixbuf.Length))
                {
                    return new MacBrImage(new CGImage(
                        width,
                        height,
                        8, //bitsPerComponent
                        32, //bitsPerPixel
                        width * 4,     // 4 bytes per 1 pixel
                        MacBrImage.CommonParams.ColorSpace,
                        MacBrImage.CommonParams.ImageBitmapFlags,
                        dataProvider,
                        null, //decode
                        true,//shouldInterpolate
                        CGColorRenderingIntent.Default));
                }
            }
            catch (Exception e)
            {
                throw new OutOfMemoryException("Create CGImage is failed ", e);
            }
        }

        public IBrImage Convert8bitGray(IBrImage brImage)
        {
            // The gray pixels pass through the Gray8 branch above, so the result is stored as
            // 32-bit ARGB with equal color bytes.
            return this.CreateImageObject(brImage.CreateGray8Pixels());
        }
    }
}
