using System;
using System.Runtime.InteropServices;
using ObjCRuntime;

namespace Norvirex.IO
{
    /// <summary>
    /// USB workflow service.
    /// </summary>
    public class BRUSBWorkflowService
    {
        [DllImport("libBRIOKit.dylib")]
        private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

        /// <summary>
        /// The NativeHandle selector type separates this int-returning overload from the
        /// IntPtr-returning one with the same arity.
        /// </summary>
        [DllImport("libBRIOKit.dylib")]
        private static extern int objc_msgSend(IntPtr receiver, NativeHandle selector);

        [DllImport("libBRIOKit.dylib")]
        private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr device);

        [DllImport("libBRIOKit.dylib")]
        private static extern int objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr buffer, uint size);

        /// <summary>
        /// size is by reference so the native read can write back the byte count.
        /// </summary>
        [DllImport("libBRIOKit.dylib")]
        private static extern int objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr buffer, ref uint size, uint retryCount, uint interval);

        [DllImport("libBRIOKit.dylib")]
        static extern IntPtr objc_getClass(string objc_className);

        const string class_name = "BRUSBWorkflowService";

        /// <summary>
        /// Each instance keeps its own native object, bound to its own device.
        /// </summary>
        IntPtr usb_object;

        /// <summary>
        /// Inits a BRUSBWorkflowService instance.
        /// </summary>
        /// <param name="device">The device.</param>
        public BRUSBWorkflowService(BRUSBDevice device)
        {
            // The pointer initWithDevice: returns is the one kept.
            usb_object = objc_msgSend(objc_getClass(class_name), Selector.GetHandle("alloc"));
            usb_object = constructor(device);
        }

        /// <summary>
        /// Opens the workflow interface.
        /// </summary>
        /// <exception cref="BRUSBIOException">USBIO Exception.</exception>
        /// <exception cref="BRUSBIOExclusiveAccessException">Exclusive Access Exception.</exception>
        public void OpenInterface()
        {
            var rc = BRIOKitService.ErrorCode(open());
            if (rc != BRIOKitErrorCode.Success)
            {
                // Exclusive access gets its own exception type; any other non-success code raises
                // the base exception.
                throw rc == BRIOKitErrorCode.ExclusiveAccess ? new BRUSBIOExclusiveAccessException() : new BRUSBIOException();
            }
        }

        /// <summary>
        /// Closes the workflow interface.
        /// </summary>
        /// <exception cref="BRUSBIOException">USBIO Exception.</exception>
        public void CloseInterface()
        {
            var rc = BRIOKitService.ErrorCode(close());

            if (rc != BRIOKitErrorCode.Success)
            {
                // Close failures all raise the base exception.
                throw new BRUSBIOException();
            }
        }

        /// <summary>
        /// Constructor the specified device.
        /// </summary>
        public IntPtr constructor(BRUSBDevice device)
        {
            return objc_msgSend(usb_object, Selector.GetHandle("initWithDevice:"), device.Handle);
        }

        /// <summary>
        /// Close this instance.
        /// </summary>
        public int close()
        {
            return objc_msgSend(usb_object, (NativeHandle)Selector.GetHandle("close"));
        }

        /// <summary>
        /// Open this instance.
        /// </summary>
        public int open()
        {
            return objc_msgSend(usb_object, (NativeHandle)Selector.GetHandle("open"));
        }

        /// <summary>
        /// Read the specified buffer, size, retryCount and interval.
        /// </summary>
        public int read(IntPtr buffer, ref uint size, uint retryCount, uint interval)
        {
            // size is updated in place by the native side.
            return objc_msgSend(usb_object, Selector.GetHandle("read:size:retryCount:interval:"), buffer, ref size, retryCount, interval);
        }

        /// <summary>
        /// Write the specified buffer and size.
        /// </summary>
        public int write(IntPtr buffer, uint size)
        {
            // buffer must stay valid for size bytes during the call.
            return objc_msgSend(usb_object, Selector.GetHandle("write:size:"), buffer, size);
        }
    }
}
