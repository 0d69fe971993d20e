/*
 * Turns a fax base image into pure black and white pixels, and draws a one-line fax header, on
 * Apple platforms. Platform details are left to subclasses through the abstract hooks: reaching
 * and wrapping CGImages, making drawing contexts, measuring text and choosing the font.
 * Binarization copies the source image's pixel bytes, sets each 4-byte pixel to opaque black or
 * white, and builds a new CGImage with the source's geometry and format. The header is drawn into
 * a white context that is scaled vertically by fontScaleY, then wrapped again through the
 * environment's image factory.
 */
using System;

using CoreGraphics;
using Foundation;

namespace Norvirex.Imaging
{
    abstract class AbstractAppleBrFaxImageCreator : AbstractBrFaxImageCreator
    {
        /// <summary>
        /// Fill colors for the header: White paints the background, Black is set before the text is
        /// drawn.
        /// </summary>
        private readonly CGColor White = new CGColor(1.0f, 1.0f, 1.0f);
        private readonly CGColor Black = new CGColor(0.0f, 0.0f, 0.0f);

        protected abstract CGImage GetCGImage(IBrImage image);
        protected abstract IBrImage CreateBrImage(CGImage cgimage);
        protected abstract IAppleBrImageContext CreateImageContext(CGSize size);
        protected abstract CGSize GetSizeFromString(string str, IBrFont font);
        protected abstract IBrFont CreateFaxTextFont();
        /// <summary>
        /// A pixel turns black when max + min of its three color bytes is below 2 × bwThreshold,
        /// which compares the pixel's lightness (max + min) / 2 with the threshold. For example,
        /// with threshold 128 the limit is 256; color bytes (100, 150, 120) give 150 + 100 = 250,
        /// so the pixel becomes black. The source image is only read; the result is a new image.
        /// </summary>
        protected override IBrImage CreateSimpleBinarizedFaxImage(IBrImage faxBaseImage, int bwThreshold)
        {
            // The CGImage belongs to faxBaseImage, so it is read here and not disposed.
            var cgimage = GetCGImage(faxBaseImage);
            {
                int width = (int)cgimage.Width;
                int height = (int)cgimage.Height;
                int bitsPerComponent = (int)cgimage.BitsPerComponent;
                int bitsPerPixel = (int)cgimage.BitsPerPixel;
                int bytesPerRow = (int)cgimage.BytesPerRow;
                CGColorSpace colorSpace = cgimage.ColorSpace;
                CGBitmapFlags bitmapFlags = cgimage.BitmapInfo;
                bool shouldInterpolate = cgimage.ShouldInterpolate;
                CGColorRenderingIntent intent = cgimage.RenderingIntent;

                var innerFormat = AbstractAppleBrImage.BrColorAlphaType.Normal;
                bool isPremul = innerFormat == AbstractAppleBrImage.BrColorAlphaType.Premultiplied;
                // GetColorFormat works out the byte layout of the CGImage and may update
                // innerFormat through the ref argument; only the four 32-bit layouts below are
                // accepted.
                var inputFormat = AbstractAppleBrImage.GetColorFormat(cgimage, ref innerFormat);
                int pxByte;
                int rOffset;
                // rOffset is the alpha byte's place in the pixel and pxByte is the first of the
                // three color bytes. Alpha-first layouts use alpha 0 and colors 1..3; alpha-last
                // layouts use colors 0..2 and alpha 3. Only the max and min of the color bytes
                // matter, so RGB and BGR order can share a case.
                switch (inputFormat)
                {
                    case BrPixels.BrColorFormat.ARGB8888:
                    case BrPixels.BrColorFormat.ABGR8888:
                        pxByte = 1;
                        rOffset = 0;
                        break;
                    case BrPixels.BrColorFormat.BGRA8888:
                    case BrPixels.BrColorFormat.RGBA8888:
                        pxByte = 0;
                        rOffset = 3;
                        break;
                    default:
                        throw new ArgumentException("arg faxBaseImage has unsupported ColorFormat: " + inputFormat.ToString());
                }

                byte[] bitmap;
                // The bytes are copied into a managed array, so the edits below never touch the
                // source image's data; the provider and NSData are released once the copy is made.
                using (var dataProvider = cgimage.DataProvider)
                using (NSData data = dataProvider.CopyData())
                {
                    bitmap = data.ToArray();
                }

                double comp = (double)bwThreshold * 2;

                for (int y = 0; y < height; y++)
                {
                    // The inner loop walks the whole row stride in 4-byte steps, so any padding
                    // past width × 4 is rewritten as well; e.g. width 10 with bytesPerRow 48 gives
                    // 12 iterations.
                    for (int x = 0; x < bytesPerRow; x += 4)
                    {
                        int offset = y * bytesPerRow + x;
                        int rIndx = offset + rOffset;
                        int r1Indx = offset + pxByte;
                        int r2Indx = offset + pxByte + 1;
                        int r3Indx = offset + pxByte + 2;

                        byte r = bitmap[rIndx];
                        byte r1 = bitmap[r1Indx];
                        byte r2 = bitmap[r2Indx];
                        byte r3 = bitmap[r3Indx];

                        int max = r1 > r2 ? r1 : r2;
                        max = max > r3 ? max : r3;

                        int min = r1 < r2 ? r1 : r2;
                        min = min < r3 ? min : r3;

                        int lim;
                        if (isPremul) { lim = ((int)comp) * r; } else { lim = ((int)comp); }

                        if (max + min < lim)
                        {
                            // Both branches set the alpha byte to 0xFF, so every output pixel is
                            // opaque.
                            bitmap[rIndx] = 0xFF;
                            bitmap[r1Indx] = 0x00;
                            bitmap[r2Indx] = 0x00;
                            bitmap[r3Indx] = 0x00;
                        }
                        else
                        {
                            bitmap[rIndx] = 0xFF;
                            bitmap[r1Indx] = 0xFF;
                            bitmap[r2Indx] = 0xFF;
                            bitmap[r3Indx] = 0xFF;
                        }
                    }
                }
                // The new image reuses every size and format property of the source, so the
                // rewritten bytes are read in the same layout.
                var dataProvider2 = new CGDataProvider(bitmap, 0, bitmap.Length);
                var cgimage2 = new CGImage(width, height, bitsPerComponent, bitsPerPixel, bytesPerRow, colorSpace, bitmapFlags, dataProvider2, null, shouldInterpolate, intent);
                return CreateBrImage(cgimage2);
            }
        }

        /// <summary>
        /// The header is 30 × fontScaleY pixels high, cut to an int; e.g. fontScaleY 1.5 gives 45.
        /// The image and that height are returned together.
        /// </summary>
        protected override Tuple<IBrImage, float> CreateCustomHeader(int width, BrFaxImageHeaderInfo headerInfo, float fontScaleY)
        {
            int headerHeight = (int)(30f * fontScaleY);

            CGRect cgrect = new CGRect(0, 0, width, headerHeight);

            AbstractAppleBrImage headerImage;

            using (var context = this.CreateImageContext(cgrect.Size))
            {
                context.SetFillColor(White);
                context.FillRect(cgrect);

                // The scale is applied after the background fill, so the fill covers the full
                // unscaled rectangle while the text is stretched vertically by fontScaleY.
                if (fontScaleY != 1.0f) context.ScaleCTM(1f, fontScaleY);

                var font = CreateFaxTextFont();
                context.SetFillColor(Black);
                // With antialiasing off, text edges stay the fill color instead of being blended
                // into gray.
                context.SetShouldAntialias(false);
                context.SetAllowsAntialiasing(false);

                // hRemainder is the horizontal margin; at zero the left text starts at x = 0 and
                // the right text ends at the right edge.
                var hRemainder = 0f;
                var point = new CGPoint(0f, 0f);

                var left = CreateDateAndIdString(headerInfo);
                point.X = hRemainder;
                context.DrawString(left, point, font);

                var center = headerInfo.SenderName;
                var centerSize = GetSizeFromString(center, font);
                // Centers the sender name; e.g. width 1728 with a text width of 200 gives x = 764.
                point.X = (width - (float)centerSize.Width) / 2f;
                context.DrawString(center, point, font);

                var right = headerInfo.Page;
                var rightSize = GetSizeFromString(right, font);
                point.X = width - ((float)rightSize.Width + hRemainder);
                context.DrawString(right, point, font);

                // The image is taken while the context is still open, since the using block
                // disposes the context afterwards.
                headerImage = context.GetImage();
            }

            // The native CGImage is wrapped again by the environment's image factory; the height
            // is returned as a float.
            return new Tuple<IBrImage, float>(Norvirex.Environment.Current.ImageFactory.CreateImageObject(headerImage.GetNativeImageObject()), headerHeight);
        }

        private string CreateDateAndIdString(BrFaxImageHeaderInfo headerInfo)
        {
            // One leading space, then the date, eight spaces and the sender address.
            return " " + headerInfo.Date + "        " + headerInfo.SenderAddress;
        }
    }
}
