/*
 * Declares the shared members of images held as Core Graphics images and turns their 32-bit pixel
 * data into one gray byte per pixel. Subclasses supply the native CGImage, CIImage, size, drawing
 * context and conversions. GetColorFormat reads the image's bitmap flags to find where each
 * channel sits in a pixel. CreateGray8Pixels uses that layout to choose the R, G, B and A byte
 * offsets, then weights the colour channels into gray.
 */
using System;

using CoreGraphics;
using CoreImage;

namespace Norvirex.Imaging
{
    /// <summary>
    /// Base of the images backed by a CGImage.
    /// </summary>
    public abstract class AbstractAppleBrImage : IBrImage
    {
        /// <summary>
        /// Premultiplied means the stored colour bytes are already multiplied by alpha, so they
        /// must be divided back before they give the true colour.
        /// </summary>
        public enum BrColorAlphaType
        {
            Normal,
            Premultiplied
        }

        public abstract int Width { get; }
        public abstract int Height { get; }
        public abstract object GetNativeImageObject();
        public abstract void Replace(IBrImage newImage);
        public abstract void SaveTo(Norvirex.IO.IBrFileInfo file, BrImageFormat format, int quality = 80);
        public abstract void Dispose();
        protected abstract CGImage GetCGImage();
        protected abstract CIImage GetCIImage();
        protected abstract CGSize GetCGSize();
        protected abstract IAppleBrImageContext CreateImageContext();
        protected abstract AbstractAppleBrImage ConvertImage(CIImage ciImage);
        protected abstract AbstractAppleBrImage ConvertImage(CGImage cgImage);

        /// <summary>
        /// The byte order of a 32-bit image's pixels from its bitmap flags; alphaType tells whether
        /// the colours are premultiplied.
        /// </summary>
        public static BrPixels.BrColorFormat GetColorFormat(CGImage image, ref BrColorAlphaType alphaType)
        {
            // The alpha flags say whether the alpha byte, or a skipped byte, comes first or last
            // in the 32-bit word; the byte-order flags say whether that word is stored reversed in
            // memory.
            var alpha = image.BitmapInfo & CGBitmapFlags.AlphaInfoMask;
            var little = (image.BitmapInfo & CGBitmapFlags.ByteOrderMask) == CGBitmapFlags.ByteOrder32Little;
            // Only the two premultiplied layouts give Premultiplied; straight-alpha and skip
            // layouts give Normal.
            alphaType = alpha == CGBitmapFlags.PremultipliedFirst || alpha == CGBitmapFlags.PremultipliedLast ? BrColorAlphaType.Premultiplied : BrColorAlphaType.Normal;
            switch (alpha)
            {
                case CGBitmapFlags.PremultipliedFirst:
                case CGBitmapFlags.First:
                case CGBitmapFlags.NoneSkipFirst:
                    // Example: PremultipliedFirst with 32-bit little-endian order is A,R,G,B
                    // stored reversed, so memory holds B,G,R,A.
                    return little ? BrPixels.BrColorFormat.BGRA8888 : BrPixels.BrColorFormat.ARGB8888;
                case CGBitmapFlags.PremultipliedLast:
                case CGBitmapFlags.Last:
                case CGBitmapFlags.NoneSkipLast:
                    return little ? BrPixels.BrColorFormat.ABGR8888 : BrPixels.BrColorFormat.RGBA8888;
                default:
                    // A layout with neither an alpha byte nor a skip byte at first or last place,
                    // such as no alpha or alpha only, throws here.
                    throw new ArgumentException("Unsupported bitmap layout: " + image.BitmapInfo);
            }
        }

        /// <summary>
        /// Luma (0.299 R + 0.587 G + 0.114 B) of each pixel, colours un-premultiplied first.
        /// </summary>
        public BrPixels CreateGray8Pixels()
        {
            var image = GetCGImage();
            var alphaType = BrColorAlphaType.Normal;
            int[] offsets; // R, G, B, A
            // Each array gives the byte index of R, G, B and A within one 4-byte pixel; the
            // default case is ABGR8888, where A is byte 0 and R is byte 3.
            switch (GetColorFormat(image, ref alphaType))
            {
                case BrPixels.BrColorFormat.ARGB8888:
                    offsets = new[] { 1, 2, 3, 0 };
                    break;
                case BrPixels.BrColorFormat.BGRA8888:
                    offsets = new[] { 2, 1, 0, 3 };
                    break;
                case BrPixels.BrColorFormat.RGBA8888:
                    offsets = new[] { 0, 1, 2, 3 };
                    break;
                default:
                    offsets = new[] { 3, 2, 1, 0 };
                    break;
            }
            // The copied bytes keep the source row stride, which may be longer than width × 4, so
            // rows are addressed by BytesPerRow below.
            var bytes = image.DataProvider.CopyData().ToArray();
            int width = (int)image.Width, height = (int)image.Height, bytesPerRow = (int)image.BytesPerRow;
            var gray = new byte[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int pixel = y * bytesPerRow + x * 4;
                    int alpha = bytes[pixel + offsets[3]];
                    double luma = 0.299 * bytes[pixel + offsets[0]] + 0.587 * bytes[pixel + offsets[1]] + 0.114 * bytes[pixel + offsets[2]];
                    if (alphaType == BrColorAlphaType.Premultiplied)
                    {
                        // Premultiplied colours are scaled back by 255 / alpha. Example: R=G=B=64
                        // at alpha 128 gives luma 64, restored to 64 × 255 / 128 = 127.5, rounded
                        // to 128; a fully transparent pixel gives 0.
                        luma = alpha == 0 ? 0 : luma * 255 / alpha;
                    }
                    // The clamp covers premultiplied colour bytes larger than their alpha, whose
                    // quotient would go past 255.
                    gray[y * width + x] = (byte)Math.Min(255, Math.Round(luma));
                }
            }
            // The gray buffer is packed, so its row stride equals the width.
            return new BrPixels(BrPixels.BrColorFormat.Gray8, gray, width, height, width);
        }
    }
}
