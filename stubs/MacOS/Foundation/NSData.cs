// Stand-in for Foundation.NSData and NSMutableData of the Apple bindings: bytes in memory.
using System.IO;

namespace Foundation
{
    public class NSData : NSObject
    {
        internal readonly MemoryStream Bytes = new MemoryStream();

        public nuint Length => (nuint)Bytes.Length;

        public static NSData FromArray(byte[] bytes)
        {
            var data = new NSData();
            data.Bytes.Write(bytes);
            return data;
        }

        public static NSData FromStream(Stream stream)
        {
            var data = new NSData();
            stream.CopyTo(data.Bytes);
            return data;
        }

        public byte[] ToArray() => Bytes.ToArray();

        public Stream AsStream() => new MemoryStream(ToArray(), false);
    }

    /// <summary>
    /// Adds no members here; the NSMutableData of the bindings can append bytes.
    /// </summary>
    public class NSMutableData : NSData
    {
    }
}
