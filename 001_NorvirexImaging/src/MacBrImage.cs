/*
 * Wraps a CGImage as the Mac platform image. Width and height are cached whenever the image is
 * set, and the CGImage, CIImage and drawing contexts are supplied to the shared Apple base class.
 * Core Image results are brought back by rendering them through a bitmap-backed CIContext. Saving
 * encodes the image with ImageIO into memory and then copies the bytes to the file. The wrapper
 * disposes its CGImage in Replace and Dispose.
 */
using System;
using System.Drawing;
using System.IO;

using CoreGraphics;
using CoreImage;
using Foundation;
using ImageIO;
using MobileCoreServices;

namespace Norvirex.Imaging
{
    /// <summary>
    /// Wrapper class for CGImage
    /// </summary>
    /// <remarks>
    /// In this class, affine transformation is applied as an image operation.
    /// Thus, the input image is drawn to a new IAppleBrImageContext.
    /// </remarks>
    internal class MacBrImage : AbstractAppleBrImage
    {
        private CGImage _cgimage;

        /// <summary>
        /// The setter reads the new image's size to refresh _width, _height and _cgsize, so the
        /// value must not be null.
        /// </summary>
        private CGImage CgImage
        {
            get
            {
                return _cgimage;
            }
            set
            {
                _cgimage = value;

                _width = (int)value.Width;
                _height = (int)value.Height;
                _cgsize = new CGSize(_width, _height);
            }
        }

        private CGSize _cgsize;

        private int _width;
        private int _height;

        internal MacBrImage(CGImage image)
        {
            this.CgImage = image;
        }

        protected override CGImage GetCGImage()
        {
            return this.CgImage;
        }

        protected override CIImage GetCIImage()
        {
            return new CIImage(this.CgImage);
        }

        protected override CGSize GetCGSize()
        {
            return _cgsize;
        }

        protected override IAppleBrImageContext CreateImageContext()
        {
            return new MacBrImageContext(this._width, this._height);
        }

        /// <summary>
        /// Renders the CIImage's extent through a CIContext over a bitmap context in the
        /// CommonParams layout; both contexts are disposed once the CGImage has been created.
        /// </summary>
        protected override AbstractAppleBrImage ConvertImage(CIImage ciImage)
        {
            int width = (int)ciImage.Extent.Width;
            int height = (int)ciImage.Extent.Height;

            using (var context = new CGBitmapContext(IntPtr.Zero, width, height, CommonParams.BitsPerComponent, width * CommonParams.BytesPerPixel, CommonParams.ColorSpace, CommonParams.ImageBitmapFlags))
            using (CIContext ctx = CIContext.FromContext(context))
            {
                return new MacBrImage(ctx.CreateCGImage(ciImage, ciImage.Extent));
            }
        }

        protected override AbstractAppleBrImage ConvertImage(CGImage cgImage)
        {
            return new MacBrImage(cgImage);
        }

        /// <summary>
        /// Image width pixels
        /// </summary>
        public override int Width
        {
            get { return _width; }
        }

        /// <summary>
        /// Image height pixels
        /// </summary>
        public override int Height
        {
            get { return _height; }
        }

        /// <summary>
        /// Get native CGImage
        /// </summary>
        public override object GetNativeImageObject()
        {
            return this.CgImage;
        }

        public override void Replace(IBrImage newImage)
        {
            // The current CGImage is disposed first. The wrapper then holds newImage's own CGImage
            // reference, so both wrappers share one native image.
            if (this.CgImage != null)
            {
                this.CgImage.Dispose();
            }
            this.CgImage = (CGImage)newImage.GetNativeImageObject();
        }

        /// <summary>
        /// Save the image to "new" jpeg file. You need format consideration.
        /// </summary>
        /// <param name="file">New Image file</param>
        /// <param name="format">JPEG/PNG/BMP/TIFF</param>
        /// <param name="quality">Quality of jpeg. 0 to 100(HIGH)</param>
        public override void SaveTo(Norvirex.IO.IBrFileInfo file, BrImageFormat format, int quality = 80)
        {
            // The image is encoded into this in-memory buffer first and copied to the file after
            // the destination is closed.
            NSMutableData data = new NSMutableData();
            string imageType = null;
            switch (format)
            {
                case BrImageFormat.JPEG:
                    imageType = UTType.JPEG;
                    break;
                case BrImageFormat.PNG:
                    imageType = UTType.PNG;
                    break;
                case BrImageFormat.BMP:
                    imageType = UTType.BMP;
                    break;
                case BrImageFormat.TIFF:
                    imageType = UTType.TIFF;
                    break;
                default:
                    // Any format outside the four listed throws before anything is written.
                    throw new ArgumentException(String.Format("{0} is not supported.", format.ToString()));
            }

            CGImageDestinationOptions imageDestinationOptions = CreateImageDestinationOptions(format, quality);
            var destination = CGImageDestination.Create(data, imageType, 1, null);
            destination.AddImage(this.CgImage, imageDestinationOptions);
            // Close finishes the encoding; data is complete only after this call.
            destination.Close();

            using (data)
            using (var dataStream = data.AsStream())
            using (var fileStream = file.Open(Norvirex.IO.BrFileMode.OpenOrCreate))
            {
                dataStream.CopyTo(fileStream);
            }
        }

        /// <summary>
        /// For TIFF, quality 0 means no compression and any other value means PackBits. For every
        /// other format the quality is clamped to 0..100 and scaled to 0..1; e.g. 80 becomes 0.8,
        /// -5 becomes 0 and 150 becomes 1.
        /// </summary>
        private CGImageDestinationOptions CreateImageDestinationOptions(BrImageFormat format, int quality)
        {
            // create  CGImageDestinationOptions
            var imageDestinationOptions = new CGImageDestinationOptions();
            if (format == BrImageFormat.TIFF)
            {
                NSNumber compression;
                if (quality == 0)
                {
                    // tiff compression none.
                    compression = new NSNumber(1);
                }
                else
                {
                    compression = new NSNumber(32773); // TIFF_PACKBITS
                }
                imageDestinationOptions.TiffDictionary = new CGImagePropertiesTiff();
                imageDestinationOptions.TiffDictionary.Dictionary.SetValueForKey(compression, CGImageProperties.TIFFCompression);
            }
            else
            {
                float lossyQuality;
                if (quality < 0) lossyQuality = 0;
                else if (quality > 100) lossyQuality = 1;
                else lossyQuality = quality / 100.0f;
                imageDestinationOptions.LossyCompressionQuality = lossyQuality;
            }

            return imageDestinationOptions;
        }

        /// <summary>
        /// Releases the wrapped CGImage when one is held.
        /// </summary>
        public override void Dispose()
        {
            if (this.CgImage != null)
            {
                this.CgImage.Dispose();
            }
        }

        /// <summary>
        /// Shared 32-bit format: 8-bit components, alpha first and premultiplied, big-endian words,
        /// so bytes are stored as A, R, G, B. ColorSpace creates a new generic RGB color space on
        /// every read.
        /// </summary>
        internal static class CommonParams
        {

            public static CGColorSpace ColorSpace
            {
                get { return CGColorSpace.CreateGenericRgb(); }
            }

            public const CGBitmapFlags ImageBitmapFlags = CGBitmapFlags.PremultipliedFirst | CGBitmapFlags.ByteOrder32Big;

            public const int BitsPerComponent = 8;
            public const int BytesPerPixel = 4;
            public const int BitsPerPixel = 32;
        }

    }
}
