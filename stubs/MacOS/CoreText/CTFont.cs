// Stand-in for CoreText.CTFont of the Apple bindings.
using System;
using SkiaSharp;

namespace CoreText
{
    public class CTFont
    {
        internal readonly SKFont Font;

        public CTFont(string name, nfloat size)
        {
            Font = new SKFont(SKTypeface.FromFamilyName(name) ?? SKTypeface.Default, (float)(double)size);
        }
    }
}
