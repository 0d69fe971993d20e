using System;
using System.Runtime.InteropServices;
using ObjCRuntime;

namespace Norvirex.IO
{
    /// <summary>
    /// USB scan service.
    /// </summary>
    public class BRUSBScanService
    {
        [DllImport("libBRIOKit.dylib")]
        private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

        /// <summary>
        /// Each overload binds objc_msgSend with a different signature, so the argument and return
        /// types must match the selector sent through it exactly.
        /// </summary>
        [DllImport("libBRIOKit.dylib")]
        private static extern int objc_msgSend(IntPtr receiver, NativeHandle selector);

        /// <summary>
        /// Used both for initWithDevice: and for the single-pointer alloc and init sends.
        /// </summary>
        [DllImport("libBRIOKit.dylib")]
        private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr device);

        [DllImport("libBRIOKit.dylib")]
        private static extern int objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr buffer, uint size);

        [DllImport("libBRIOKit.dylib")]
        private static extern int objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr buffer, ref uint size, uint retryCount, uint interval);

        [DllImport("libBRIOKit.dylib")]
        static extern IntPtr objc_getClass(string objc_className);

        const string class_name = "BRUSBScanService";

        /// <summary>
        /// Each instance keeps its own native object, bound to its own device.
        /// </summary>
        IntPtr usb_object;

        /// <summary>
        /// Inits a BRUSBScanService instance.
        /// </summary>
        /// <param name="device">The device.</param>
        public BRUSBScanService(BRUSBDevice device)
        {
            // Allocation and initWithDevice: are two separate sends; the initializer may return a
            // different object, so its result is the one kept.
            usb_object = objc_msgSend(objc_getClass(class_name), Selector.GetHandle("alloc"));
            usb_object = constructor(device);
        }

        /// <summary>
        /// Opens the scanner interface.
        /// </summary>
        /// <exception cref="BRUSBIOException">USBIO Exception.</exception>
        /// <exception cref="BRUSBIOExclusiveAccessException">Exclusive Access Exception.</exception>
        public void OpenInterface()
        {
            var rc = BRIOKitService.ErrorCode(open());
            if (rc != BRIOKitErrorCode.Success)
            {
                // Only the exclusive-access code maps to its own exception; all other non-success
                // codes raise BRUSBIOException.
                throw rc == BRIOKitErrorCode.ExclusiveAccess ? new BRUSBIOExclusiveAccessException() : new BRUSBIOException();
            }
        }

        /// <summary>
        /// Closes the scanner interface.
        /// </summary>
        /// <exception cref="BRUSBIOException">USBIO Exception.</exception>
        public void CloseInterface()
        {
            var rc = BRIOKitService.ErrorCode(close());

            if (rc != BRIOKitErrorCode.Success)
            {
                // Close failures are not split by code.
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
            // size goes in as the buffer capacity and comes back updated by the native read.
            return objc_msgSend(usb_object, Selector.GetHandle("read:size:retryCount:interval:"), buffer, ref size, retryCount, interval);
        }

        /// <summary>
        /// Write the specified buffer and size.
        /// </summary>
        public int write(IntPtr buffer, uint size)
        {
            // The caller owns buffer and must keep at least size bytes valid for the duration of
            // the call.
            return objc_msgSend(usb_object, Selector.GetHandle("write:size:"), buffer, size);
        }
    }
}
