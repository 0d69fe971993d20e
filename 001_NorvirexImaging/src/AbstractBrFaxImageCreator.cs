using System;

namespace Norvirex.Imaging
{
    /// <summary>
    /// Makes the images of a fax page: the page binarised and its header strip.
    /// </summary>
    public abstract class AbstractBrFaxImageCreator
    {
        protected abstract IBrImage CreateSimpleBinarizedFaxImage(IBrImage faxBaseImage, int bwThreshold);

        protected abstract Tuple<IBrImage, float> CreateCustomHeader(int width, BrFaxImageHeaderInfo headerInfo, float fontScaleY);

        /// <summary>
        /// The page in black and white at the threshold (0-255 lightness), the header strip as wide
        /// as the page, and the strip's height.
        /// </summary>
        public Tuple<IBrImage, IBrImage, float> CreateFaxImage(IBrImage faxBaseImage, int bwThreshold, BrFaxImageHeaderInfo headerInfo, float fontScaleY)
        {
            var page = CreateSimpleBinarizedFaxImage(faxBaseImage, bwThreshold);
            var header = CreateCustomHeader(page.Width, headerInfo, fontScaleY);
            return Tuple.Create(page, header.Item1, header.Item2);
        }
    }
}
