using System;
using System.IO;

using CoreGraphics;

namespace Norvirex.Imaging
{
    /// <summary>
    /// An image of the platform, wrapping its native image object.
    /// </summary>
    public interface IBrImage : IDisposable
    {
        int Width { get; }
        int Height { get; }
        object GetNativeImageObject();
        void Replace(IBrImage newImage);
        void SaveTo(Norvirex.IO.IBrFileInfo file, BrImageFormat format, int quality = 80);

        /// <summary>
        /// The image as 8-bit gray pixels, one byte per pixel.
        /// </summary>
        BrPixels CreateGray8Pixels();
    }

    /// <summary>
    /// Creates IBrImage objects.
    /// </summary>
    public interface IBrImageFactory
    {
        IBrImage CreateImageObject(Norvirex.IO.IBrFileInfo image);
        IBrImage CreateImageObject(Stream jpegStream, int width, int height);
        IBrImage CreateImageObject(BrPixels pixels);
        IBrImage CreateImageObject(object nativeObject);
        IBrImage CreateWhiteImageObject(int width, int height);
        IBrImage Convert8bitGray(IBrImage brImage);
    }

    public interface IBrFont
    {
        object GetNativeFont();
        System.nfloat GetFontSize();
        CGColor GetFontColor();
    }

    /// <summary>
    /// A drawing context whose rectangles and points have a top-left origin.
    /// </summary>
    public interface IAppleBrImageContext : IDisposable
    {
        void SetFillColor(CGColor color);
        void FillRect(CGRect rect);
        void ScaleCTM(nfloat xScale, nfloat yScale);
        void SetShouldAntialias(bool shouldAntialias);
        void SetAllowsAntialiasing(bool allowsAntialiasing);
        void DrawString(string str, CGPoint point, IBrFont font);
        AbstractAppleBrImage GetImage();
    }
}
