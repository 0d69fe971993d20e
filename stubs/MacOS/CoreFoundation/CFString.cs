// Stand-in for CoreFoundation.CFString of the Apple bindings: a native string is a UTF-8 copy.
using System;
using System.Runtime.InteropServices;

namespace CoreFoundation
{
    public static class CFString
    {
        public static IntPtr CreateNative(string value)
        {
            return value == null ? IntPtr.Zero : Marshal.StringToCoTaskMemUTF8(value);
        }

        public static void ReleaseNative(IntPtr handle)
        {
            Marshal.FreeCoTaskMem(handle);
        }
    }
}
