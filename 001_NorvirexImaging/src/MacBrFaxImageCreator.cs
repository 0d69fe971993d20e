/*
 * Mac versions of the fax creator's hooks. Images are MacBrImage wrappers, drawing goes through
 * MacBrImageContext, text is measured with the GetSize string extension, and the header font is a
 * fixed Arial face sized to the header height.
 */
using System;

using CoreGraphics;
using Foundation;
using CoreText;

namespace Norvirex.Imaging
{
    internal class MacBrFaxImageCreator : AbstractAppleBrFaxImageCreator
    {
        protected override CGImage GetCGImage(IBrImage image)
        {
            // The `as` cast gives null when the native object is not a CGImage.
            return image.GetNativeImageObject() as CGImage;
        }

        protected override IBrImage CreateBrImage(CGImage cgimage)
        {
            return new MacBrImage(cgimage);
        }

        protected override IAppleBrImageContext CreateImageContext(CGSize size)
        {
            return new MacBrImageContext((int)size.Width, (int)size.Height);
        }

        protected override CGSize GetSizeFromString(string str, IBrFont font)
        {
            return str.GetSize(font);
        }

        protected override IBrFont CreateFaxTextFont()
        {
            return new MacFaxTextFont();
        }

        /// <summary>
        /// Font used for header text: Arial, in black, at a size computed from the face's metrics.
        /// </summary>
        private class MacFaxTextFont : IBrFont
        {
            private readonly string _fontName = "Arial";
            private const float PixelsPerEm = 16.0f;
            private const float FontSizeOf1Em = 16.0f;

            public object GetNativeFont()
            {
                // Each call creates a new CGFont from the name.
                return CGFont.CreateWithFontName(_fontName);
            }

            public System.nfloat GetFontSize()
            {
                var cgFont = CGFont.CreateWithFontName(_fontName);
                // The returned size works out to 30 / h, where h is (ascent + descent) in ems. At
                // that size the text's ascent plus descent is 30 points, matching the header's
                // 30-unit height. For example, if h is 1.25, the size is 24.
                float fontHeight = ((float)(Math.Abs(cgFont.Descent) + Math.Abs(cgFont.Ascent)) / cgFont.UnitsPerEm) * FontSizeOf1Em;
                float fontSize = FontSizeOf1Em / fontHeight * PixelsPerEm;
                return (System.nfloat)(fontSize * 30 / PixelsPerEm);
            }

            public CGColor GetFontColor()
            {
                return new CGColor(0.0f, 0.0f, 0.0f);
            }
        }
    }
}
