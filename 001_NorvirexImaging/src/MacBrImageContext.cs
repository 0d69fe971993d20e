/*
 * Wraps a CGBitmapContext in the CommonParams format and presents a drawing API whose origin is at
 * the top left. Rectangle operations flip Y against the context height, image drawing changes the
 * CTM, and text is placed by font ascent. The caller owns the context and must dispose it;
 * GetImage takes a snapshot of what has been drawn so far.
 */
using System;

using CoreGraphics;
using CoreText;
using Foundation;

namespace Norvirex.Imaging
{
    internal class MacBrImageContext : IAppleBrImageContext, IDisposable
    {
        private CGBitmapContext _cgcontext;

        public MacBrImageContext(int width, int height)
        {
            // The IntPtr.Zero data pointer makes Core Graphics allocate the pixel buffer, with
            // rows of width × 4 bytes.
            _cgcontext = new CGBitmapContext(IntPtr.Zero, width, height, MacBrImage.CommonParams.BitsPerComponent, width * MacBrImage.CommonParams.BytesPerPixel, MacBrImage.CommonParams.ColorSpace, MacBrImage.CommonParams.ImageBitmapFlags);
        }

        public void Draw(AbstractAppleBrImage image, CGRect drawRectOnContext)
        {
            //
            // Help: Coordinate transformation can be expressed by products of multiple transformation matrixes.
            //       It can be simplified to the following two.
            //         (1) - transformation from the first local coordinate to the global coordinate
            //             - gloCoord = firstCtm * localCoordOfTarget
            //         (2) - transformation from the second local coordinate to the first local coordinate
            //             - firstCoord = secondMatrix * gloCoord
            //
            _cgcontext.SaveState();

            CGAffineTransform oriCtm = this._cgcontext.GetCTM().Copy();
            // Concatenating the inverse cancels the current CTM; the original matrix is folded
            // back in inside flipMatrix, between the image flip and the context flip.
            _cgcontext.ConcatCTM(oriCtm.Invert());   // Revert to base-CTM.

            CGAffineTransform flipMatrix = CGAffineTransform.MakeIdentity();
            flipMatrix.Scale(1f, -1f);
            flipMatrix.Translate(0f, image.Height); // switch Y-AXIS
            flipMatrix.Multiply(oriCtm);   // 1st: revert to base-CTM, 2nd: change the origin to LeftTop and vertical-flip
            flipMatrix.Scale(1f, -1f);
            flipMatrix.Translate(0f, this._cgcontext.Height); // revert to the base-CTM and Ctm.

            this._cgcontext.ConcatCTM(flipMatrix);

            this._cgcontext.DrawImage(drawRectOnContext, (CGImage)image.GetNativeImageObject());

            this._cgcontext.RestoreState();
        }

        public void SaveState()
        {
            this._cgcontext.SaveState();
        }

        public void RestoreState()
        {
            this._cgcontext.RestoreState();
        }

        public void ClipToRect(CGRect rect)
        {
            CGRect cgrect = new CGRect(rect.Location, rect.Size);
            // Converts a top-left rectangle to Core Graphics' bottom-left origin; e.g. height 100
            // with Y 10 and height 20 gives Y 70.
            cgrect.Y = this._cgcontext.Height - (rect.Y + rect.Height);
            this._cgcontext.ClipToRect(cgrect);
        }

        public void ConcatCTM(CGAffineTransform matrix)
        {
            this._cgcontext.ConcatCTM(matrix);
        }

        public void ScaleCTM(nfloat xScale, nfloat yScale)
        {
            this._cgcontext.ScaleCTM(xScale, yScale);
        }

        public AbstractAppleBrImage GetImage()
        {
            // ToImage takes a snapshot of the current pixels; the context can still be drawn on
            // afterwards.
            return new MacBrImage(this._cgcontext.ToImage());
        }

        public void Dispose()
        {
            this._cgcontext.Dispose();
        }

        public void SetFillColor(CGColor color)
        {
            this._cgcontext.SetFillColor(color);
        }

        public void FillRect(CGRect rect)
        {
            CGRect cgRect = new CGRect(rect.Location, rect.Size);
            // Same top-left to bottom-left Y conversion as ClipToRect.
            cgRect.Y = this._cgcontext.Height - (rect.Y + rect.Height);
            this._cgcontext.FillRect(cgRect);
        }

        public void SetShouldAntialias(bool shouldAntialias)
        {
            this._cgcontext.SetShouldAntialias(shouldAntialias);
        }
        public void SetAllowsAntialiasing(bool allowsAntialiasing)
        {
            this._cgcontext.SetAllowsAntialiasing(allowsAntialiasing);
        }

        /// <summary>
        /// point is the top-left of the text. Adding the ascent moves it to the baseline before the
        /// CTM is applied, and the final Y is flipped against the context height. The font is
        /// selected by its full name using MacRoman encoding.
        /// </summary>
        public void DrawString(string str, CGPoint point, IBrFont font)
        {
            var cgFont = font.GetNativeFont() as CGFont;
            this._cgcontext.SelectFont(cgFont.FullName, font.GetFontSize(), CGTextEncoding.MacRoman);
            this._cgcontext.SetFillColor(font.GetFontColor());
            this._cgcontext.SetTextDrawingMode(CGTextDrawingMode.Fill);

            CGAffineTransform ctm = this._cgcontext.GetCTM();
            var ascentSize = GetAscentSize(font);
            CGSize sizeOfPos = ctm.TransformSize(new CGSize(1.0f, 1.0f));
            var cpLen = ascentSize - GetCapHeightSize(font);
            // When the CTM scales, the position is shifted by (1 / scale − 1) × (ascent − cap
            // height). For example, a Y scale of 1.5 and a gap of 4 points give a shift of −1.33.
            sizeOfPos = new CGSize(((1.0f / sizeOfPos.Width) - 1.0f) * cpLen, ((1.0f / sizeOfPos.Height) - 1.0f) * cpLen);
            CGPoint originPt = ctm.TransformPoint(new CGPoint(point.X, point.Y + ascentSize));

            this._cgcontext.ShowTextAtPoint(originPt.X + sizeOfPos.Width, (this._cgcontext.Height - (int)originPt.Y) + sizeOfPos.Height, str);
        }

        private nfloat GetAscentSize(IBrFont font)
        {
            var cgFont = font.GetNativeFont() as CGFont;
            // Ascent in points: |ascent| divided by units per em, times the font size.
            return (nfloat)((float)Math.Abs(cgFont.Ascent) / cgFont.UnitsPerEm) * font.GetFontSize();
        }

        private nfloat GetCapHeightSize(IBrFont font)
        {
            var cgFont = font.GetNativeFont() as CGFont;
            return (nfloat)((float)Math.Abs(cgFont.CapHeight) / cgFont.UnitsPerEm) * font.GetFontSize();
        }
    }
}
