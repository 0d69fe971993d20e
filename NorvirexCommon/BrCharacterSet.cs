using System.Text;

namespace Norvirex.Common
{
    /// <summary>
    /// Character set of a string MIB value.
    /// </summary>
    public enum BrCharacterSet
    {
        E_CHARACTERSET_7BITMS_ISO
    }

    public static class BrCharacterSetExtension
    {
        public static Encoding GetEncoding(this BrCharacterSet characterSet)
        {
            return Encoding.ASCII;
        }
    }
}
