// Part of the Foundation stand-in: converts between its objects and the property lists that the
// plist-cil package reads and writes (XML on writing).
using System;
using System.IO;
using System.Linq;
using Plist = Claunia.PropertyList;

namespace Foundation
{
    internal static class PropertyList
    {
        internal static NSObject Read(string path)
        {
            try
            {
                return FromPlist(Plist.PropertyListParser.Parse(path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static bool Write(NSObject obj, string path, bool atomically)
        {
            try
            {
                var target = atomically ? path + ".tmp" : path;
                Plist.PropertyListParser.SaveAsXml(ToPlist(obj), new FileInfo(target));
                if (atomically)
                {
                    File.Move(target, path, true);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static NSObject FromPlist(Plist.NSObject obj)
        {
            switch (obj)
            {
                case Plist.NSDictionary dict:
                    var dictionary = new NSMutableDictionary();
                    foreach (var pair in dict)
                    {
                        dictionary[pair.Key] = FromPlist(pair.Value);
                    }
                    return dictionary;
                case Plist.NSArray list:
                    return NSArray.FromNSObjects(list.Select(FromPlist).ToArray());
                case Plist.NSNumber number:
                    return new NSNumber(number.isBoolean() ? number.ToBool() : number.isInteger() ? number.ToLong() : (object)number.ToDouble());
                case Plist.NSString str:
                    return new NSString(str.Content);
                // Dates and data in a property list become null here, where Foundation reads them
                // as NSDate and NSData.
                default:
                    return null;
            }
        }

        private static Plist.NSObject ToPlist(NSObject obj)
        {
            switch (obj)
            {
                case NSDictionary dictionary:
                    var dict = new Plist.NSDictionary();
                    foreach (var pair in dictionary.Entries)
                    {
                        dict.Add(pair.Key.ToString(), ToPlist(pair.Value));
                    }
                    return dict;
                case NSArray array:
                    return new Plist.NSArray(array.Items.Select(ToPlist).ToArray());
                case NSNumber number:
                    return Plist.NSObject.Wrap(number.Value);
                default:
                    // Any other object, NSValueBox included, is written as its ToString text,
                    // where Foundation refuses to write objects that are not property-list types.
                    return new Plist.NSString(obj?.ToString() ?? "");
            }
        }
    }
}
