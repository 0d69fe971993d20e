/*
 * Mac text and matrix helpers: measures a string with a CTFont built from the IBrFont's CGFont
 * name and size, and copies an affine transform.
 */
using CoreGraphics;
using CoreText;
using Foundation;
using AppKit;

namespace Norvirex.Imaging
{
    internal static class MacBrImageExtensions
    {
        internal const float PixelsPerEm = 16.0f;

        // CGSizeWithString
        internal static CGSize GetSize(this string str, IBrFont font)
        {
            var nsString = new NSString(str);
            // The CTFont uses the CGFont's full name and the IBrFont's size, the same values
            // DrawString selects, so the measured size matches the drawn text.
            var ctFont = new CTFont((font.GetNativeFont() as CGFont).FullName, font.GetFontSize());
            var nsDict = new NSDictionary(NSStringAttributeKey.Font, ctFont);
            return nsString.StringSize(nsDict);
        }

        internal static CGAffineTransform Copy(this CGAffineTransform src)
        {
            // Multiplying the identity by src gives a matrix equal to src.
            CGAffineTransform newMatrix = CGAffineTransform.MakeIdentity();
            newMatrix.Multiply(src);
            return newMatrix;
        }
    }
}
