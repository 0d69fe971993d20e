// Stand-in for Foundation.NSObject of the Apple bindings: a managed object whose Handle maps back
// to it through ObjCRuntime.Runtime.GetNSObject.
using System;
using System.Collections.Generic;

namespace Foundation
{
    public class NSObject : IDisposable
    {
        private static readonly Dictionary<IntPtr, NSObject> objects = new Dictionary<IntPtr, NSObject>();

        private static long lastHandle;

        private IntPtr handle;

        public IntPtr Handle
        {
            get
            {
                lock (objects)
                {
                    if (handle == IntPtr.Zero)
                    {
                        handle = new IntPtr(++lastHandle << 4);
                        objects[handle] = this;
                    }
                    return handle;
                }
            }
        }

        internal static NSObject FromHandle(IntPtr handle)
        {
            lock (objects)
            {
                NSObject obj;
                return objects.TryGetValue(handle, out obj) ? obj : null;
            }
        }

        /// <summary>
        /// Null for a key the object does not have.
        /// </summary>
        public virtual NSObject ValueForKeyPath(NSString keyPath)
        {
            return null;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (objects)
            {
                objects.Remove(handle);
            }
        }
    }
}
