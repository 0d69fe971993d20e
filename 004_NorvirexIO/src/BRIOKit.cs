using System;
using System.Runtime.InteropServices;
using CoreFoundation;
using Foundation;
using ObjCRuntime;

namespace Norvirex.IO
{
    /// <summary>
    /// BRIO class wrapper.
    /// </summary>
    public class BRIOKit
    {
        [DllImport("libBRIOKit.dylib")]
        private static extern nint objc_msgSend(nint receiver, nint selector);

        /// <summary>
        /// Both bools go through as separate arguments in the order the selector names them.
        /// </summary>
        [DllImport("libBRIOKit.dylib")]
        private static extern nint objc_msgSend(nint receiver, nint selector, bool needsPipes, bool shouldDeviceOpen);

        [DllImport("libBRIOKit.dylib")]
        private static extern nint objc_msgSend(nint receiver, nint selector, nint vendors, bool needsPipes, bool shouldDeviceOpen);

        [DllImport("libBRIOKit.dylib")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool objc_msgSend(nint receiver, nint selector, ushort vendorId, ushort productId, nint serialNumber);

        [DllImport("libBRIOKit.dylib")]
        private static extern nint objc_msgSend(nint receiver, nint selector, ushort vendorId, ushort productId, bool needsPipes, bool shouldDeviceOpen);

        [DllImport("libBRIOKit.dylib", EntryPoint = "objc_getClass")]
        static extern IntPtr objc_getClass(string className);

        const string class_name = "BRIOKit";

        /// <summary>
        /// Resolved once when the type is first used; a missing native class leaves a zero handle
        /// that every static call then sends to.
        /// </summary>
        static readonly IntPtr class_handle = objc_getClass(class_name);

        /// <summary>
        /// Enumerates the specified device.
        /// </summary>
        /// <returns>BRUSBDevice instances.</returns>
        /// <param name="needsPipes">true, if pipes were needed, false otherwise.</param>
        /// <param name="shouldDeviceOpen">If set to <c>true</c> should device open.</param>
        public static BRUSBDevice[] EnumerateDevices(bool needsPipes = true, bool shouldDeviceOpen = true)
        {
            // Conversion throws ArgumentException if any returned element or nested interface or
            // pipe does not resolve to an object.
            return PointerHelper.PointerToUsbDeviceArray(objc_msgSend(class_handle, Selector.GetHandle("enumerateDevicesWithNeedsPipes:shouldDeviceOpen:"), needsPipes, shouldDeviceOpen));
        }

        /// <summary>
        /// Enumerates the devices with vendors.
        /// </summary>
        /// <returns>BRUSBDevice instances.</returns>
        /// <param name="vendors">Vendors.</param>
        /// <param name="needsPipes">If set to <c>true</c> needs pipes.</param>
        /// <param name="shouldDeviceOpen">If set to <c>true</c> should device open.</param>
        public static BRUSBDevice[] EnumerateDevicesWithVendors(NSNumber[] vendors, bool needsPipes = true, bool shouldDeviceOpen = true)
        {
            // Handle of a managed NSArray wrapper; the wrapper is not explicitly disposed after
            // the call.
            nint vendorsRef = NSArray.FromNSObjects(vendors).Handle;
            return PointerHelper.PointerToUsbDeviceArray(objc_msgSend(
                class_handle, Selector.GetHandle("enumerateDevicesWithVendors:needsPipes:shouldDeviceOpen:"),
                vendorsRef, needsPipes, shouldDeviceOpen));
        }

        /// <summary>
        /// Gets the devices with vendor identifier.
        /// </summary>
        /// <returns>BRUSBDevice instances.</returns>
        /// <param name="vendorId">Vendor identifier.</param>
        /// <param name="productId">Product identifier.</param>
        /// <param name="needsPipes">If set to <c>true</c> needs pipes.</param>
        /// <param name="shouldDeviceOpen">If set to <c>true</c> should device open.</param>
        public static BRUSBDevice[] DeviceWithVendorId(ushort vendorId, ushort productId, bool needsPipes = true, bool shouldDeviceOpen = true)
        {
            // The selector names a single device, but the result is still read as an array.
            return PointerHelper.PointerToUsbDeviceArray(objc_msgSend(
                class_handle,
                Selector.GetHandle("deviceWithVendorId:productId:needsPipes:shouldDeviceOpen:"),
                vendorId, productId, needsPipes, shouldDeviceOpen));
        }

        /// <summary>
        /// Return if device in deviceId exists, process look more specifically with appropriate serial number
        /// instead of just searching with vid pid.  This was added so that we could share the PC with another BRIO
        /// without them conflicting.
        /// </summary>
        /// <param name="vendorId"></param>
        /// <param name="productId"></param>
        /// <param name="serialNumber"></param>
        /// <returns>true - device exists, false otherwise.</returns>
        public static bool DeviceExistsWithVendorId(ushort vendorId, ushort productId, string serialNumber)
        {
            // A native CFString is created here and must be released after the call; the release
            // happens only if the send returns without throwing.
            var native_serial_number = CFString.CreateNative(serialNumber);
            var selector = Selector.GetHandle("deviceExistsWithVendorId:productId:serialNumber:");
            var exists = objc_msgSend(class_handle, selector, vendorId, productId, native_serial_number);
            // Released right after the send, so the native side must not hold on to the pointer it
            // was given without retaining it.
            CFString.ReleaseNative(native_serial_number);
            return exists;
        }
    }
}
