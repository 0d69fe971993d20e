// Stand-in for CGImage and its companions in CoreGraphics of the Apple bindings. An image keeps its
// bytes, row length and CoreGraphics bitmap flags (32 bits per pixel); drawing and encoding hand
// on to SkiaSharp.
using System;
using Foundation;
using SkiaSharp;

namespace CoreGraphics
{
    [Flags]
    public enum CGBitmapFlags : uint
    {
        None = 0,
        PremultipliedLast = 1,
        PremultipliedFirst = 2,
        Last = 3,
        First = 4,
        NoneSkipLast = 5,
        NoneSkipFirst = 6,
        Only = 7,
        AlphaInfoMask = 0x1f,
        ByteOrder32Little = 0x2000,
        ByteOrder32Big = 0x4000,
        ByteOrderMask = 0x7000
    }

    public enum CGColorRenderingIntent
    {
        Default
    }

    public class CGColorSpace : IDisposable
    {
        public static CGColorSpace CreateDeviceRGB() => new CGColorSpace();

        public static CGColorSpace CreateGenericRgb() => new CGColorSpace();

        public void Dispose()
        {
        }
    }

    public class CGColor
    {
        internal readonly SKColor Color;

        public CGColor(nfloat red, nfloat green, nfloat blue)
        {
            // Each component is truncated to a byte here (0.5 gives 127), whereas CoreGraphics
            // keeps the floating-point components.
            Color = new SKColor((byte)((double)red * 255), (byte)((double)green * 255), (byte)((double)blue * 255));
        }
    }

    public class CGDataProvider : IDisposable
    {
        internal readonly byte[] Bytes;

        public CGDataProvider(byte[] buffer, int offset, int count)
        {
            Bytes = new byte[count];
            Array.Copy(buffer, offset, Bytes, 0, count);
        }

        public CGDataProvider(NSData data) : this(data.ToArray(), 0, (int)data.Length)
        {
        }

        public NSData CopyData() => NSData.FromArray(Bytes);

        public void Dispose()
        {
        }
    }

    public class CGImage : IDisposable
    {
        /// <summary>
        /// The decode array is ignored, and pixels are later read as four bytes each whatever
        /// bitsPerComponent and bitsPerPixel say; CoreGraphics honours both.
        /// </summary>
        public CGImage(int width, int height, int bitsPerComponent, int bitsPerPixel, int bytesPerRow, CGColorSpace colorSpace, CGBitmapFlags bitmapFlags, CGDataProvider provider, nfloat[] decode, bool shouldInterpolate, CGColorRenderingIntent intent)
        {
            Width = width;
            Height = height;
            BitsPerComponent = bitsPerComponent;
            BitsPerPixel = bitsPerPixel;
            BytesPerRow = bytesPerRow;
            ColorSpace = colorSpace;
            BitmapInfo = bitmapFlags;
            DataProvider = provider;
            ShouldInterpolate = shouldInterpolate;
            RenderingIntent = intent;
        }

        public nint Width { get; }
        public nint Height { get; }
        public nint BitsPerComponent { get; }
        public nint BitsPerPixel { get; }
        public nint BytesPerRow { get; }
        public CGColorSpace ColorSpace { get; }
        public CGBitmapFlags BitmapInfo { get; }
        public bool ShouldInterpolate { get; }
        public CGColorRenderingIntent RenderingIntent { get; }
        public CGDataProvider DataProvider { get; }

        /// <summary>
        /// Any format SkiaSharp can decode is accepted here, not only JPEG as in CoreGraphics, and
        /// decode, shouldInterpolate and intent are ignored.
        /// </summary>
        public static CGImage FromJPEG(CGDataProvider provider, nfloat[] decode, bool shouldInterpolate, CGColorRenderingIntent intent)
        {
            using (var bitmap = SKBitmap.Decode(provider.Bytes))
            {
                return bitmap == null ? null : FromBitmap(bitmap, CGBitmapFlags.PremultipliedLast | CGBitmapFlags.ByteOrder32Big);
            }
        }

        /// <summary>
        /// Memory offsets of red, green, blue and alpha within a pixel for these flags.
        /// </summary>
        private static int[] Offsets(CGBitmapFlags flags)
        {
            var alpha = flags & CGBitmapFlags.AlphaInfoMask;
            var first = alpha == CGBitmapFlags.PremultipliedFirst || alpha == CGBitmapFlags.First || alpha == CGBitmapFlags.NoneSkipFirst;
            var offsets = first ? new[] { 1, 2, 3, 0 } : new[] { 0, 1, 2, 3 };
            if ((flags & CGBitmapFlags.ByteOrderMask) == CGBitmapFlags.ByteOrder32Little)
            {
                for (int i = 0; i < 4; i++)
                {
                    offsets[i] = 3 - offsets[i];
                }
            }
            return offsets;
        }

        private static SKAlphaType AlphaType(CGBitmapFlags flags)
        {
            var alpha = flags & CGBitmapFlags.AlphaInfoMask;
            return alpha == CGBitmapFlags.PremultipliedFirst || alpha == CGBitmapFlags.PremultipliedLast ? SKAlphaType.Premul
                : alpha == CGBitmapFlags.First || alpha == CGBitmapFlags.Last ? SKAlphaType.Unpremul : SKAlphaType.Opaque;
        }

        internal SKBitmap ToBitmap()
        {
            var offsets = Offsets(BitmapInfo);
            var alphaType = AlphaType(BitmapInfo);
            var bytes = DataProvider.Bytes;
            var rgba = new byte[Width * Height * 4];
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    int source = (int)(y * BytesPerRow + x * 4);
                    int target = (int)(y * Width + x) * 4;
                    for (int c = 0; c < 3; c++)
                    {
                        rgba[target + c] = bytes[source + offsets[c]];
                    }
                    rgba[target + 3] = alphaType == SKAlphaType.Opaque ? (byte)255 : bytes[source + offsets[3]];
                }
            }
            var bitmap = new SKBitmap(new SKImageInfo((int)Width, (int)Height, SKColorType.Rgba8888, alphaType));
            System.Runtime.InteropServices.Marshal.Copy(rgba, 0, bitmap.GetPixels(), rgba.Length);
            return bitmap;
        }

        internal static CGImage FromBitmap(SKBitmap bitmap, CGBitmapFlags flags)
        {
            var info = new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, AlphaType(flags) == SKAlphaType.Opaque ? SKAlphaType.Premul : AlphaType(flags));
            var rgba = new byte[info.BytesSize];
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(rgba, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                bitmap.PeekPixels().ReadPixels(info, handle.AddrOfPinnedObject(), info.RowBytes);
            }
            finally
            {
                handle.Free();
            }
            var offsets = Offsets(flags);
            var bytes = new byte[rgba.Length];
            for (int i = 0; i < rgba.Length; i += 4)
            {
                for (int c = 0; c < 4; c++)
                {
                    bytes[i + offsets[c]] = rgba[i + c];
                }
            }
            return new CGImage(bitmap.Width, bitmap.Height, 8, 32, bitmap.Width * 4, CGColorSpace.CreateDeviceRGB(), flags, new CGDataProvider(bytes, 0, bytes.Length), null, true, CGColorRenderingIntent.Default);
        }

        public void Dispose()
        {
        }
    }
}
