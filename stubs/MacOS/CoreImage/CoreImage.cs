// Stand-in for CIImage and CIContext of CoreImage in the Apple bindings: an image is its CGImage.
using System;
using CoreGraphics;

namespace CoreImage
{
    public class CIImage
    {
        internal readonly CGImage Image;

        public CIImage(CGImage image)
        {
            Image = image;
        }

        public CGRect Extent => new CGRect(0, 0, (double)Image.Width, (double)Image.Height);
    }

    public class CIContext : IDisposable
    {
        public static CIContext FromContext(CGContext context) => new CIContext();

        /// <summary>
        /// The image drawn in a bitmap of the rect's size.
        /// </summary>
        public CGImage CreateCGImage(CIImage image, CGRect fromRect)
        {
            using (var context = new CGBitmapContext(IntPtr.Zero, (int)(double)fromRect.Width, (int)(double)fromRect.Height, 8, 0, null, CGBitmapFlags.PremultipliedFirst | CGBitmapFlags.ByteOrder32Big))
            {
                context.DrawImage(new CGRect(-(double)fromRect.X, -(double)fromRect.Y, (double)image.Image.Width, (double)image.Image.Height), image.Image);
                return context.ToImage();
            }
        }

        public void Dispose()
        {
        }
    }
}
