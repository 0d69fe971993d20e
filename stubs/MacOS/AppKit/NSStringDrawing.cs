// Stand-in for AppKit's string drawing of the Apple bindings: a string's size in a CTFont.
using CoreGraphics;
using CoreText;
using Foundation;

namespace AppKit
{
    public static class NSStringAttributeKey
    {
        public static readonly NSString Font = new NSString("NSFont");
    }

    public static class NSStringDrawing
    {
        public static CGSize StringSize(this NSString str, NSDictionary attributes)
        {
            var font = (attributes.ObjectForKey(NSStringAttributeKey.Font) as NSValueBox)?.Value as CTFont;
            return new CGSize(font.Font.MeasureText(str.ToString()), font.Font.Spacing);
        }
    }
}
