// Stand-in for Foundation.NSArray and NSMutableArray of the Apple bindings, read from and written
// to XML property lists.
using System;
using System.Collections.Generic;
using System.Linq;
using ObjCRuntime;

namespace Foundation
{
    public class NSArray : NSObject
    {
        internal readonly List<NSObject> Items = new List<NSObject>();

        public nuint Count => (nuint)Items.Count;

        public T GetItem<T>(nuint index) where T : NSObject
        {
            return Items[(int)index] as T;
        }

        public static NSArray FromNSObjects(params NSObject[] items)
        {
            // The result is an NSMutableArray here, where the bindings give an immutable NSArray.
            var array = new NSMutableArray();
            array.Items.AddRange(items);
            return array;
        }

        public static NSArray FromFile(string path)
        {
            return PropertyList.Read(path) as NSArray;
        }

        public static T[] ArrayFromHandle<T>(IntPtr handle, Func<IntPtr, T> creator)
        {
            var array = Runtime.GetNSObject(handle) as NSArray;
            return array?.Items.Select((item) => creator(item.Handle)).ToArray();
        }

        public bool WriteToFile(string path, bool atomically)
        {
            return PropertyList.Write(this, path, atomically);
        }
    }

    public class NSMutableArray : NSArray
    {
        public void Add(NSObject obj)
        {
            Items.Add(obj);
        }
    }
}
