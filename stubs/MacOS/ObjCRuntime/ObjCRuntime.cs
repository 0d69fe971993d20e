// Stand-in for ObjCRuntime of the Apple bindings: selectors are names kept in a table, and object
// handles map to the managed objects of the Foundation stand-in.
using System;
using System.Collections.Generic;
using Foundation;

namespace ObjCRuntime
{
    public readonly struct NativeHandle
    {
        private readonly IntPtr handle;

        public NativeHandle(IntPtr handle)
        {
            this.handle = handle;
        }

        public static explicit operator NativeHandle(IntPtr handle)
        {
            return new NativeHandle(handle);
        }
    }

    public class Selector
    {
        private static readonly List<string> names = new List<string>();

        static Selector()
        {
            // Selectors are sent through the USB device library's native shim, which hands every
            // send back to the device stand-in.
            BRIOKitStandIn.Messenger.Attach();
        }

        public static IntPtr GetHandle(string name)
        {
            lock (names)
            {
                int index = names.IndexOf(name);
                if (index < 0)
                {
                    names.Add(name);
                    index = names.Count - 1;
                }
                return new IntPtr(index + 1);
            }
        }

        internal static string GetName(IntPtr handle)
        {
            lock (names)
            {
                int index = (int)handle - 1;
                return index >= 0 && index < names.Count ? names[index] : null;
            }
        }
    }

    public static class Runtime
    {
        public static NSObject GetNSObject(IntPtr handle)
        {
            return NSObject.FromHandle(handle);
        }
    }
}
