// Stand-in for Foundation.NSString of the Apple bindings: an immutable managed string.
namespace Foundation
{
    public class NSString : NSObject
    {
        private readonly string value;

        public NSString(string str)
        {
            // A null string is kept here; the constructor in the bindings throws
            // ArgumentNullException.
            value = str;
        }

        public static implicit operator string(NSString str)
        {
            return str?.value;
        }

        public static explicit operator NSString(string str)
        {
            return str == null ? null : new NSString(str);
        }

        public override string ToString()
        {
            return value;
        }

        public override bool Equals(object obj)
        {
            return obj is NSString other && value == other.value;
        }

        public override int GetHashCode()
        {
            return value?.GetHashCode() ?? 0;
        }
    }
}
