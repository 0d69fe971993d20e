using System;
using System.Runtime.InteropServices;
using ObjCRuntime;

namespace Norvirex.IO
{
    /// <summary>
    /// USB device.
    /// </summary>
    public class BRUSBDevice
    {
        [DllImport("libBRIOKit.dylib")]
        static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

        /// <summary>
        /// Declared but not used by the methods shown here.
        /// </summary>
        [DllImport("libBRIOKit.dylib")]
        static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, bool shouldDeviceOpen);

        /// <summary>
        /// The NativeHandle selector picks the int-returning overload.
        /// </summary>
        [DllImport("libBRIOKit.dylib")]
        static extern int objc_msgSend(IntPtr receiver, NativeHandle selector, bool shouldDeviceOpen);

        [DllImport("libBRIOKit.dylib")]
        static extern IntPtr objc_getClass(string objc_className);

        /// <summary>
        /// Vendor Id.
        /// </summary>
        public ushort VendorId { get; init; }

        /// <summary>
        /// Product Id.
        /// </summary>
        public ushort ProductId { get; init; }

        /// <summary>
        /// Location Id.
        /// </summary>
        public UInt32 LocationId { get; init; }

        /// <summary>
        /// Vendor Name.
        /// </summary>
        public string VendorName { get; init; } = string.Empty;

        /// <summary>
        /// Product Name.
        /// </summary>
        public string ProductName { get; init; } = string.Empty;

        /// <summary>
        /// Serial Number.
        /// </summary>
        public string SerialNumber { get; init; } = string.Empty;

        /// <summary>
        /// Pointer.
        /// </summary>
        public IntPtr Handle { get; init; }

        /// <summary>
        /// Extra info.
        /// </summary>
        public BRUSBDeviceExtraInfo ExtraInfo { get; init; }

        /// <summary>
        /// Interfaces.
        /// </summary>
        public BRUSBInterface[] Interfaces { get; init; }

        /// <summary>
        /// Inits a BRUSBDevice instance.
        /// </summary>
        /// <param name="hwnd">Handle.</param>
        public BRUSBDevice(IntPtr hwnd)
        {
            // Only the handle is set; the identifiers, names and Interfaces are filled in through
            // init setters by the code that creates it.
            Handle = hwnd;
        }

        /// <summary>
        /// Read the extra info from the device.
        /// </summary>
        /// <returns>Whether successed to read extra info.</returns>
        /// <param name="shouldDeviceOpen">If set to <c>true</c> should device open.</param>
        public int readExtraInfoFromDevice(bool shouldDeviceOpen)
        {
            // Returns the raw native int code rather than a bool, so BRIOKitService.ErrorCode can
            // map it.
            return objc_msgSend(Handle, (NativeHandle)Selector.GetHandle("readExtraInfoFromDevice:"), shouldDeviceOpen);
        }

        /// <summary>
        /// Refresh this instance.
        /// </summary>
        /// <returns>true, if refresh was successed, false otherwise.</returns>
        public bool refresh()
        {
            // Any non-zero return counts as success; the managed properties are not reloaded
            // afterwards.
            return objc_msgSend(Handle, Selector.GetHandle("refresh")) != IntPtr.Zero;
        }
    }
}
