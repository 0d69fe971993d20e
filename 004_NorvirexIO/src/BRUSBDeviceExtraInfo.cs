using System;
using System.Runtime.InteropServices;
using Foundation;

namespace Norvirex.IO
{
    /// <summary>
    /// USB device extra information.
    /// </summary>
    public class BRUSBDeviceExtraInfo
    {
        /// <summary>
        /// Declared but not called here; all values come from init setters.
        /// </summary>
        [DllImport("libBRIOKit.dylib")]
        static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

        [DllImport("libBRIOKit.dylib")]
        static extern IntPtr objc_getClass(string objc_className);

        /// <summary>
        /// Gets a MsVendor code.
        /// </summary>
        /// <value>TheMsVendor code.</value>
        public int MsVendorCode { get; init; }

        /// <summary>
        /// Gets a device identifier.
        /// </summary>
        /// <value>The device identifier.</value>
        public string DeviceId { get; init; } = string.Empty;

        /// <summary>
        /// Gets a device's identifier dictionary.
        /// </summary>
        /// <value>The device identifier dictionary.</value>
        public NSDictionary<NSString, NSString> DeviceIdDictionary { get; init; }

        /// <summary>
        /// Gets a pointer.
        /// </summary>
        /// <value>The handle.</value>
        public IntPtr Handle { get; init; }

        /// <summary>
        /// Inits a BRUSBDeviceExtraInfo instance.
        /// </summary>
        /// <param name="hwnd">Handle.</param>
        public BRUSBDeviceExtraInfo(IntPtr hwnd)
        {
            // Only the handle is set here; the other values come from the object initializer.
            Handle = hwnd;
        }
    };
}
