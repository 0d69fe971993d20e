// Stand-in for ImageIO of the Apple bindings: sources decode through SkiaSharp (TIFF through
// TiffCodec), and destinations write JPEG and PNG through SkiaSharp and BMP and TIFF through the
// small writers of TiffCodec and BmpWriter.
using System;
using System.Collections.Generic;
using System.IO;
using CoreGraphics;
using Foundation;
using SkiaSharp;

namespace ImageIO
{
    public class CGImageOptions
    {
    }

    public static class CGImageProperties
    {
        public static readonly NSString TIFFCompression = new NSString("Compression");
    }

    public class CGImagePropertiesTiff
    {
        public NSMutableDictionary Dictionary { get; } = new NSMutableDictionary();
    }

    public class CGImageDestinationOptions
    {
        public CGImagePropertiesTiff TiffDictionary { get; set; }

        public float? LossyCompressionQuality { get; set; }
    }

    public class CGImageSource : IDisposable
    {
        private readonly List<Func<CGImage>> frames = new List<Func<CGImage>>();

        public static CGImageSource FromUrl(NSUrl url)
        {
            // A missing or unreadable file throws here, where the bindings return null.
            var bytes = File.ReadAllBytes(url.Path);
            var source = new CGImageSource();
            if (TiffCodec.IsTiff(bytes))
            {
                foreach (var page in TiffCodec.Read(bytes))
                {
                    source.frames.Add(() => page);
                }
                return source;
            }
            using (var codec = SKCodec.Create(new MemoryStream(bytes)))
            {
                // Data SkiaSharp cannot decode still counts as one image whose CreateImage throws,
                // whereas ImageIO reports no images.
                for (int i = 0; i < Math.Max(1, codec?.FrameCount ?? 0); i++)
                {
                    int frame = i;
                    source.frames.Add(() =>
                    {
                        using (var decoder = SKCodec.Create(new MemoryStream(bytes)))
                        using (var bitmap = new SKBitmap(new SKImageInfo(decoder.Info.Width, decoder.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul)))
                        {
                            decoder.GetPixels(bitmap.Info, bitmap.GetPixels(), new SKCodecOptions(frame));
                            return CGImage.FromBitmap(bitmap, CGBitmapFlags.PremultipliedLast | CGBitmapFlags.ByteOrder32Big);
                        }
                    });
                }
            }
            return source;
        }

        public nint ImageCount => frames.Count;

        public CGImage CreateImage(int index, CGImageOptions options) => frames[index]();

        public void Dispose()
        {
        }
    }

    public class CGImageDestination
    {
        private readonly NSMutableData data;
        private readonly string type;
        private readonly List<(CGImage Image, CGImageDestinationOptions Options)> images = new List<(CGImage, CGImageDestinationOptions)>();

        private CGImageDestination(NSMutableData data, string type)
        {
            this.data = data;
            this.type = type;
        }

        public static CGImageDestination Create(NSMutableData data, string typeIdentifier, int imageCount, CGImageDestinationOptions options)
        {
            // imageCount and options are ignored, and an unknown type identifier is accepted and
            // later written as JPEG, whereas ImageIO returns null for a type it cannot write.
            return new CGImageDestination(data, typeIdentifier);
        }

        public void AddImage(CGImage image, CGImageDestinationOptions options)
        {
            images.Add((image, options));
        }

        /// <summary>
        /// Writes the first image added.
        /// </summary>
        public bool Close()
        {
            var (image, options) = images[0];
            switch (type)
            {
                case "com.microsoft.bmp":
                    BmpWriter.Write(image, data.Bytes);
                    break;
                case "public.tiff":
                    var compression = options?.TiffDictionary?.Dictionary.ObjectForKey(CGImageProperties.TIFFCompression) as NSNumber;
                    TiffCodec.Write(image, compression?.Int32Value ?? 1, data.Bytes);
                    break;
                default:
                    var format = type == "public.png" ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
                    using (var bitmap = image.ToBitmap())
                    {
                        bitmap.Encode(data.Bytes, format, (int)Math.Round((options?.LossyCompressionQuality ?? 0.8f) * 100));
                    }
                    break;
            }
            return true;
        }
    }
}
