// Stand-in for MobileCoreServices.UTType of the Apple bindings: uniform type identifiers.
namespace MobileCoreServices
{
    public static class UTType
    {
        public const string JPEG = "public.jpeg";
        public const string PNG = "public.png";
        public const string BMP = "com.microsoft.bmp";
        public const string TIFF = "public.tiff";
    }
}
