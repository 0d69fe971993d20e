using Norvirex.Imaging;

namespace Norvirex
{
    /// <summary>
    /// The platform's implementations: on Mac the image factory and the fax image creator.
    /// </summary>
    public class Environment
    {
        public static Environment Current { get; } = new Environment();

        public IBrImageFactory ImageFactory { get; } = new MacBrImageFactory();

        public AbstractBrFaxImageCreator FaxImageCreator { get; } = new MacBrFaxImageCreator();
    }
}
