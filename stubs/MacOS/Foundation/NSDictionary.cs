// Stand-in for Foundation.NSDictionary and NSMutableDictionary of the Apple bindings: keys and
// values kept in insertion order.
using System.Collections.Generic;
using System.Linq;

namespace Foundation
{
    public class NSDictionary : NSObject
    {
        protected readonly Dictionary<NSObject, NSObject> entries = new Dictionary<NSObject, NSObject>();

        public NSDictionary()
        {
        }

        public NSObject[] Keys => entries.Keys.ToArray();

        public NSObject[] Values => entries.Values.ToArray();

        public NSObject ObjectForKey(NSObject key)
        {
            NSObject value;
            return key != null && entries.TryGetValue(key, out value) ? value : null;
        }

        public virtual NSObject this[string key]
        {
            get => ObjectForKey(new NSString(key));
            set => entries[new NSString(key)] = value;
        }
    }

    public class NSMutableDictionary : NSDictionary
    {
        public NSMutableDictionary()
        {
        }
    }
}
