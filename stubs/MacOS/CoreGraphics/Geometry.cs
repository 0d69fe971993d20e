// Stand-in for the geometry types of CoreGraphics in the Apple bindings. Points map by row vector:
// x' = xx*x + xy*y + x0, y' = yx*x + yy*y + y0.
using System;

namespace CoreGraphics
{
    public struct CGSize
    {
        public CGSize(nfloat width, nfloat height)
        {
            Width = width;
            Height = height;
        }

        public nfloat Width { get; set; }
        public nfloat Height { get; set; }
    }

    public struct CGPoint
    {
        public CGPoint(nfloat x, nfloat y)
        {
            X = x;
            Y = y;
        }

        public nfloat X { get; set; }
        public nfloat Y { get; set; }
    }

    public struct CGRect
    {
        public CGRect(nfloat x, nfloat y, nfloat width, nfloat height)
        {
            Location = new CGPoint(x, y);
            Size = new CGSize(width, height);
        }

        public CGRect(CGPoint location, CGSize size)
        {
            Location = location;
            Size = size;
        }

        public CGPoint Location { get; set; }
        public CGSize Size { get; set; }
        /// <summary>
        /// X, Width and Height have no setter here, and only Y can be set, while the CGRect of the
        /// bindings lets all four be set.
        /// </summary>
        public nfloat X => Location.X;
        public nfloat Y
        {
            get => Location.Y;
            set => Location = new CGPoint(Location.X, value);
        }
        public nfloat Width => Size.Width;
        public nfloat Height => Size.Height;
    }

    public struct CGAffineTransform
    {
        public double xx, yx, xy, yy, x0, y0;

        public CGAffineTransform(double xx, double yx, double xy, double yy, double x0, double y0)
        {
            this.xx = xx;
            this.yx = yx;
            this.xy = xy;
            this.yy = yy;
            this.x0 = x0;
            this.y0 = y0;
        }

        public static CGAffineTransform MakeIdentity() => new CGAffineTransform(1, 0, 0, 1, 0, 0);

        /// <summary>
        /// a then b.
        /// </summary>
        public static CGAffineTransform Multiply(CGAffineTransform a, CGAffineTransform b)
        {
            return new CGAffineTransform(a.xx * b.xx + a.yx * b.xy, a.xx * b.yx + a.yx * b.yy,
                a.xy * b.xx + a.yy * b.xy, a.xy * b.yx + a.yy * b.yy,
                a.x0 * b.xx + a.y0 * b.xy + b.x0, a.x0 * b.yx + a.y0 * b.yy + b.y0);
        }

        /// <summary>
        /// Appends b: this transform, then b.
        /// </summary>
        public void Multiply(CGAffineTransform b) => this = Multiply(this, b);

        public void Scale(nfloat sx, nfloat sy) => Multiply(new CGAffineTransform((double)sx, 0, 0, (double)sy, 0, 0));

        public void Translate(nfloat tx, nfloat ty) => Multiply(new CGAffineTransform(1, 0, 0, 1, (double)tx, (double)ty));

        public CGAffineTransform Invert()
        {
            // With a determinant of 0 this gives infinities or NaN, whereas CoreGraphics returns a
            // transform that cannot be inverted unchanged.
            var det = xx * yy - yx * xy;
            return new CGAffineTransform(yy / det, -yx / det, -xy / det, xx / det, (xy * y0 - yy * x0) / det, (yx * x0 - xx * y0) / det);
        }

        public CGSize TransformSize(CGSize size) => new CGSize(xx * (double)size.Width + xy * (double)size.Height, yx * (double)size.Width + yy * (double)size.Height);

        public CGPoint TransformPoint(CGPoint point) => new CGPoint(xx * (double)point.X + xy * (double)point.Y + x0, yx * (double)point.X + yy * (double)point.Y + y0);
    }
}
