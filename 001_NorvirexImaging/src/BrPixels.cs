namespace Norvirex.Imaging
{
    /// <summary>
    /// Raw pixels of an image in one of the BrColorFormat layouts.
    /// </summary>
    public class BrPixels
    {
        /// <summary>
        /// Names give the byte order in memory; R8_G8_B8 is planar (all R, then G, then B).
        /// </summary>
        public enum BrColorFormat
        {
            ARGB8888,
            ABGR8888,
            BGRA8888,
            RGBA8888,
            RGB888,
            BGR888,
            Gray8,
            BW1,
            R8_G8_B8
        }

        public BrPixels(BrColorFormat colorFormat, byte[] pixelsData, int width, int height, int bytesPerRow)
        {
            ColorFormat = colorFormat;
            PixelsData = pixelsData;
            Width = width;
            Height = height;
            BytesPerRow = bytesPerRow;
        }

        public BrColorFormat ColorFormat { get; set; }
        public byte[] PixelsData { get; set; }
        public int BytesPerRow { get; set; }
        public int Width { get; }
        public int Height { get; }
    }

    public enum BrImageFormat
    {
        JPEG,
        PNG,
        BMP,
        TIFF
    }

    /// <summary>
    /// Texts of the fax header strip.
    /// </summary>
    public class BrFaxImageHeaderInfo
    {
        public string SenderName { get; set; }
        public string Page { get; set; }
        public string Date { get; set; }
        public string SenderAddress { get; set; }
    }
}
