// Stand-in for Foundation.NSNumber of the Apple bindings: a boxed bool, integer or real.
using System;
using System.Globalization;

namespace Foundation
{
    public class NSNumber : NSObject
    {
        internal readonly object Value;

        internal NSNumber(object value)
        {
            Value = value;
        }

        public NSNumber(int value) : this((long)value)
        {
        }

        public bool BoolValue => Convert.ToBoolean(Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Convert rounds reals (2.5 gives 2) and throws outside the Int32 range, unlike
        /// Foundation, which truncates 2.7 to 2.
        /// </summary>
        public int Int32Value => Convert.ToInt32(Value, CultureInfo.InvariantCulture);

        public override string ToString()
        {
            return Value is bool b ? (b ? "1" : "0") : Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }
}
