// Stand-in for CGContext, CGBitmapContext and CGFont of CoreGraphics in the Apple bindings,
// drawing with SkiaSharp. User space has its origin at the bottom left with y up, as in
// CoreGraphics; the current transform (CTM) maps it to the bitmap.
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace CoreGraphics
{
    public enum CGTextEncoding
    {
        MacRoman
    }

    public enum CGTextDrawingMode
    {
        Fill
    }

    public class CGFont
    {
        internal readonly SKTypeface Typeface;

        private CGFont(SKTypeface typeface)
        {
            Typeface = typeface;
        }

        /// <summary>
        /// An unknown font name gives the default typeface in this stub, unlike CoreGraphics, which
        /// gives null.
        /// </summary>
        public static CGFont CreateWithFontName(string name) => new CGFont(SKTypeface.FromFamilyName(name) ?? SKTypeface.Default);

        public string FullName => Typeface.FamilyName;

        public int UnitsPerEm => Typeface.UnitsPerEm;

        private SKFontMetrics Metrics => new SKFont(Typeface, UnitsPerEm).Metrics;

        public int Ascent => (int)-Metrics.Ascent;

        public int Descent => (int)-Metrics.Descent;

        public int CapHeight => (int)Metrics.CapHeight;
    }

    public class CGContext : IDisposable
    {
        private class State
        {
            internal CGAffineTransform Ctm = CGAffineTransform.MakeIdentity();
            internal SKColor Fill = SKColors.Black;
            internal bool Antialias = true;
            internal SKTypeface Typeface = SKTypeface.Default;
            internal float FontSize = 12;

            internal State Copy() => (State)MemberwiseClone();
        }

        internal readonly SKBitmap Bitmap;
        private readonly SKCanvas canvas;
        private State state = new State();
        private readonly Stack<State> saved = new Stack<State>();

        internal CGContext(int width, int height)
        {
            Bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            canvas = new SKCanvas(Bitmap);
            canvas.Clear(SKColors.Transparent);
        }

        public nint Height => Bitmap.Height;

        /// <summary>
        /// pre, then the CTM, then the flip to the bitmap's top-left origin.
        /// </summary>
        private void SetMatrix(CGAffineTransform pre)
        {
            var t = CGAffineTransform.Multiply(CGAffineTransform.Multiply(pre, state.Ctm), new CGAffineTransform(1, 0, 0, -1, 0, Bitmap.Height));
            canvas.SetMatrix(new SKMatrix((float)t.xx, (float)t.xy, (float)t.x0, (float)t.yx, (float)t.yy, (float)t.y0, 0, 0, 1));
        }

        private SKPaint Paint() => new SKPaint() { Color = state.Fill, IsAntialias = state.Antialias, Style = SKPaintStyle.Fill };

        private static SKRect Rect(CGRect rect) => new SKRect((float)(double)rect.X, (float)(double)rect.Y, (float)(double)(rect.X + rect.Width), (float)(double)(rect.Y + rect.Height));

        public void SaveState()
        {
            saved.Push(state.Copy());
            canvas.Save();
        }

        public void RestoreState()
        {
            state = saved.Pop();
            canvas.Restore();
        }

        public CGAffineTransform GetCTM() => state.Ctm;

        public void ConcatCTM(CGAffineTransform transform) => state.Ctm = CGAffineTransform.Multiply(transform, state.Ctm);

        public void ScaleCTM(nfloat sx, nfloat sy) => ConcatCTM(new CGAffineTransform((double)sx, 0, 0, (double)sy, 0, 0));

        public void SetFillColor(CGColor color) => state.Fill = color.Color;

        public void SetShouldAntialias(bool shouldAntialias) => state.Antialias = shouldAntialias;

        /// <summary>
        /// Passing false here also clears the should-antialias flag of the current state, so a
        /// later true does not restore antialiasing. CoreGraphics keeps the two flags apart and
        /// antialiases whenever both are set.
        /// </summary>
        public void SetAllowsAntialiasing(bool allowsAntialiasing) => state.Antialias &= allowsAntialiasing;

        public void FillRect(CGRect rect)
        {
            SetMatrix(CGAffineTransform.MakeIdentity());
            using (var paint = Paint())
            {
                canvas.DrawRect(Rect(rect), paint);
            }
        }

        public void ClipToRect(CGRect rect)
        {
            SetMatrix(CGAffineTransform.MakeIdentity());
            canvas.ClipRect(Rect(rect));
        }

        /// <summary>
        /// The image's top row goes to the top of rect (its larger y).
        /// </summary>
        public void DrawImage(CGRect rect, CGImage image)
        {
            SetMatrix(new CGAffineTransform((double)rect.Width / (double)image.Width, 0, 0, -(double)rect.Height / (double)image.Height, (double)rect.X, (double)(rect.Y + rect.Height)));
            using (var bitmap = image.ToBitmap())
            using (var skImage = SKImage.FromBitmap(bitmap))
            using (var paint = new SKPaint() { IsAntialias = state.Antialias })
            {
                canvas.DrawImage(skImage, 0, 0, new SKSamplingOptions(SKFilterMode.Linear), paint);
            }
        }

        public void SelectFont(string name, nfloat size, CGTextEncoding textEncoding)
        {
            state.Typeface = SKTypeface.FromFamilyName(name) ?? SKTypeface.Default;
            state.FontSize = (float)(double)size;
        }

        /// <summary>
        /// The mode is ignored in this stub, so text is always filled, unlike CoreGraphics, which
        /// can also stroke, clip or hide it.
        /// </summary>
        public void SetTextDrawingMode(CGTextDrawingMode mode)
        {
        }

        /// <summary>
        /// The baseline starts at (x, y); glyphs stand upright in user space.
        /// </summary>
        public void ShowTextAtPoint(nfloat x, nfloat y, string text)
        {
            SetMatrix(new CGAffineTransform(1, 0, 0, -1, (double)x, (double)y));
            using (var font = new SKFont(state.Typeface, state.FontSize) { Edging = state.Antialias ? SKFontEdging.Antialias : SKFontEdging.Alias })
            using (var paint = Paint())
            {
                canvas.DrawText(text, 0, 0, SKTextAlign.Left, font, paint);
            }
        }

        public void Dispose()
        {
            canvas.Dispose();
            Bitmap.Dispose();
        }
    }

    public class CGBitmapContext : CGContext
    {
        private readonly CGBitmapFlags flags;

        /// <summary>
        /// This stub ignores data, bitsPerComponent, bytesPerRow and colorSpace and draws into its
        /// own RGBA bitmap, so a caller's buffer is never written, whereas CoreGraphics draws into
        /// the given buffer.
        /// </summary>
        public CGBitmapContext(IntPtr data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow, CGColorSpace colorSpace, CGBitmapFlags bitmapInfo) : base((int)width, (int)height)
        {
            flags = bitmapInfo;
        }

        public CGImage ToImage() => CGImage.FromBitmap(Bitmap, flags);
    }
}
