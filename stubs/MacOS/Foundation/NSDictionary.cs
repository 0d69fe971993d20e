// Stand-in for Foundation.NSDictionary and NSMutableDictionary of the Apple bindings: keys and
// values kept in insertion order, read from and written to XML property lists.
using System.Collections.Generic;
using System.Linq;

namespace Foundation
{
    public class NSDictionary : NSObject
    {
        internal readonly Dictionary<NSObject, NSObject> Entries = new Dictionary<NSObject, NSObject>();

        public NSDictionary()
        {
        }

        /// <summary>
        /// Keys and values in pairs; a value that is no NSObject is kept in an NSValueBox.
        /// </summary>
        public NSDictionary(object key, object value, params object[] keysAndValues)
        {
            var all = new[] { key, value }.Concat(keysAndValues).ToArray();
            for (int i = 0; i + 1 < all.Length; i += 2)
            {
                // A key that is no NSObject becomes an NSString of its ToString, and any other
                // value is kept in an NSValueBox, whereas the bindings turn strings and numbers
                // into NSString and NSNumber.
                Entries[all[i] as NSObject ?? new NSString(all[i].ToString())] = all[i + 1] as NSObject ?? new NSValueBox(all[i + 1]);
            }
        }

        public void SetValueForKey(NSObject value, NSString key)
        {
            Entries[key] = value;
        }

        public NSObject[] Keys => Entries.Keys.ToArray();

        public NSObject[] Values => Entries.Values.ToArray();

        public static NSDictionary FromFile(string path)
        {
            return PropertyList.Read(path) as NSDictionary;
        }

        public NSObject ObjectForKey(NSObject key)
        {
            NSObject value;
            return key != null && Entries.TryGetValue(key, out value) ? value : null;
        }

        public virtual NSObject this[string key]
        {
            get => ObjectForKey(new NSString(key));
            set => Entries[new NSString(key)] = value;
        }

        /// <summary>
        /// Walks nested dictionaries along the dotted path.
        /// </summary>
        public override NSObject ValueForKeyPath(NSString keyPath)
        {
            NSObject value = this;
            foreach (var key in keyPath.ToString().Split('.'))
            {
                value = (value as NSDictionary)?[key];
            }
            return value;
        }

        public bool WriteToFile(string path, bool useAuxiliaryFile)
        {
            return PropertyList.Write(this, path, useAuxiliaryFile);
        }
    }

    public class NSValueBox : NSObject
    {
        internal NSValueBox(object value)
        {
            Value = value;
        }

        internal object Value { get; }
    }

    public class NSMutableDictionary : NSDictionary
    {
        public NSMutableDictionary()
        {
        }
    }

    public class NSDictionary<TKey, TValue> : NSDictionary where TKey : NSObject where TValue : NSObject
    {
        public static NSDictionary<TKey, TValue> FromObjectsAndKeys(NSObject[] objects, NSObject[] keys)
        {
            var dictionary = new NSDictionary<TKey, TValue>();
            for (int i = 0; i < keys.Length; i++)
            {
                dictionary.Entries[keys[i]] = objects[i];
            }
            return dictionary;
        }
    }
}
