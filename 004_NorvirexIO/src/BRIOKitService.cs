using System;
using System.Runtime.InteropServices;
using CoreFoundation;
using Foundation;
using ObjCRuntime;

namespace Norvirex.IO
{
    /// <summary>
    /// BRIO kit service.
    /// </summary>
    public class BRIOKitService
    {
        [DllImport("libBRIOKit.dylib")]
        private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

        [DllImport("libBRIOKit.dylib")]
        private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr device);

        /// <summary>
        /// Bool-returning overload for the deviceHas… queries; the NativeHandle parameters keep its
        /// signature distinct from the int overload.
        /// </summary>
        [DllImport("libBRIOKit.dylib")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool objc_msgSend(IntPtr receiver, NativeHandle selector, NativeHandle device);

        /// <summary>
        /// Used by errorCode: and deviceHasButtonRegistration:, both of which return an int.
        /// </summary>
        [DllImport("libBRIOKit.dylib")]
        private static extern int objc_msgSend(IntPtr receiver, NativeHandle selector, IntPtr device);

        /// <summary>
        /// status is by reference so the native call can fill it in; the enum is UInt32 to match a
        /// 32-bit native value.
        /// </summary>
        [DllImport("libBRIOKit.dylib")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr arg, ref BRIOKitDeviceWorkflowStatus status);
        
        /// <summary>
        /// status is passed by value here because it is sent to the device, not read back.
        /// </summary>
        [DllImport("libBRIOKit.dylib")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr arg, BRIOKitWorkflowServiceStatus status);

        [DllImport("libBRIOKit.dylib", EntryPoint = "objc_getClass")]
        static extern IntPtr objc_getClass(string className);

        const string class_name = "BRIOKitService";

        /// <summary>
        /// Looked up once when the type is first used; every static call below sends to this class
        /// object.
        /// </summary>
        static readonly IntPtr class_handle = objc_getClass(class_name);

        /// <summary>
        /// Gets a BRIOKitErrorCode value from a raw error code.
        /// </summary>
        /// <returns>The BRIOKitErrorCode value.</returns>
        /// <param name="rawCode">BRIOKit raw Code.</param>
        public static BRIOKitErrorCode ErrorCode(Int32 rawCode)
        {
            // Sign-extends the raw Int32 into a pointer-sized argument, then reinterprets the int
            // result as UInt32. A value outside 0–4 gives an enum value with no name.
            return (BRIOKitErrorCode)(uint)objc_msgSend(class_handle, (NativeHandle)Selector.GetHandle("errorCode:"), new IntPtr(rawCode));
        }

        /// <summary>
        /// Gets a device has http over USB.
        /// </summary>
        /// <returns>A device has http over USB.</returns>
        /// <param name="device">USB device.</param>
        public static bool getDeviceHasHttpOverUSB(BRUSBDevice device)
        {
            return objc_msgSend(class_handle, (NativeHandle)Selector.GetHandle("deviceHasHttpOverUSB:"), (NativeHandle)device.Handle);
        }

        /// <summary>
        /// Gets a device has printer.
        /// </summary>
        /// <returns>The device has printer.</returns>
        /// <param name="device">Device.</param>
        public static bool getDeviceHasPrinter(BRUSBDevice device)
        {
            return objc_msgSend(class_handle, (NativeHandle)Selector.GetHandle("deviceHasPrinter:"), (NativeHandle)device.Handle);
        }

        /// <summary>
        /// Gets a device has scanner.
        /// </summary>
        /// <returns>A device has scanner.</returns>
        /// <param name="device">Device.</param>
        public static bool getDeviceHasScanner(BRUSBDevice device)
        {
            return objc_msgSend(class_handle, (NativeHandle)Selector.GetHandle("deviceHasScanner:"), (NativeHandle)device.Handle);
        }

        /// <summary>
        /// Gets a device has workflow.
        /// </summary>
        /// <returns>The device has workflow.</returns>
        /// <param name="device">Device.</param>
        public static bool getDeviceHasWorkflow(BRUSBDevice device)
        {
            return objc_msgSend(class_handle, (NativeHandle)Selector.GetHandle("deviceHasWorkflow:"), (NativeHandle)device.Handle);
        }

        /// <summary>
        /// Gets a device has button registration.
        /// </summary>
        /// <returns>A device has button registration.</returns>
        /// <param name="device">Device.</param>
        public static int getDeviceHasButtonRegistration(BRUSBDevice device)
        {
            // Returns an int, not a bool, unlike the other capability queries.
            return objc_msgSend(class_handle, (NativeHandle)Selector.GetHandle("deviceHasButtonRegistration:"), device.Handle);
        }

        /// <summary>
        /// Queries the device workflow status.
        /// </summary>
        /// <returns>true, if device workflow status was queryed, false otherwise.</returns>
        /// <param name="device">Device.</param>
        /// <param name="status">Status.</param>
        public static bool getDeviceWorkflowStatus(BRUSBDevice device, ref BRIOKitDeviceWorkflowStatus status)
        {
            // The return value reports whether the query succeeded; status is only meaningful when
            // it is true.
            return objc_msgSend(class_handle, Selector.GetHandle("getDeviceWorkflowStatus:status:"), device.Handle, ref status);
        }

        /// <summary>
        /// Puts the workflow service status.
        /// </summary>
        /// <returns>true, if workflow status was putted, false otherwise.</returns>
        /// <param name="device">Device.</param>
        /// <param name="status">Status.</param>
        public static bool getPutWorkflowServiceStatus(BRUSBDevice device, BRIOKitWorkflowServiceStatus status)
        {
            // Despite the get prefix, this sends a status to the device and returns whether that
            // succeeded.
            return objc_msgSend(class_handle, Selector.GetHandle("putWorkflowServiceStatus:status:"), device.Handle, status);
        }
    }
}
